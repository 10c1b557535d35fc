// Stand-in for Unity UI (UnityEngine.UI) and its EventSystems, not the library: the components keep
// the values they are given. Nothing is laid out, drawn or hit-tested; whoever plays the game's part
// reads the values and sends the pointer events.
namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's CanvasScaler, which works out the canvas scaleFactor from the screen size and
    /// these settings, this stub never changes scaleFactor: it stays at whatever the Canvas holds
    /// or a caller sets.
    /// </summary>
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : MonoBehaviour { }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight = -1f, preferredHeight = -1f, flexibleHeight = -1f, flexibleWidth = -1f;
        public int layoutPriority = 1;
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        public enum Corner { UpperLeft }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing;
        public Corner startCorner;
        public Axis startAxis;
        public TextAnchor childAlignment;
        public Constraint constraint;
        public int constraintCount = 2;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public InputButton button;
        public Vector2 delta;
    }

    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}
