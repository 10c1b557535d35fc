/*
 * Lets the user drag a panel with the left mouse button. Each drag step moves Target by the
 * pointer delta in canvas units, clamped so part of the panel stays inside its parent. When the
 * drag ends, the final position is passed to OnMoved.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace CyvaNix.ModSettings
{
    internal sealed class DragMove : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public RectTransform Target;
        public System.Action<Vector2> OnMoved;

        private Canvas m_canvas;

        public void OnBeginDrag(PointerEventData eventData)
        {
            m_canvas = GetComponentInParent<Canvas>()?.rootCanvas;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (Target == null || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            // Pointer deltas are in screen pixels, and dividing by the root canvas scale factor
            // converts them to anchored-position units. The factor falls back to 1 when no canvas
            // was found at drag start.
            float scale = m_canvas != null ? m_canvas.scaleFactor : 1f;
            Target.anchoredPosition = Clamp(Target.anchoredPosition + eventData.delta / scale);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (Target != null)
            {
                OnMoved?.Invoke(Target.anchoredPosition);
            }
        }

        public Vector2 Clamp(Vector2 position)
        {
            RectTransform parent = Target.parent as RectTransform;
            if (parent == null)
            {
                return position;
            }

            Vector2 half  = parent.rect.size / 2f;
            Vector2 size  = Target.rect.size;
            // For example, a 1920x1080 parent and a 400x300 target give x within -1080 to 1080 and
            // y within -610 to 390. All but 80 units may leave either side, but the top edge never
            // leaves the parent.
            position.x = Mathf.Clamp(position.x, -half.x - size.x / 2f + 80f, half.x + size.x / 2f - 80f);
            // At least 80 units stay on screen at the bottom as well.
            position.y = Mathf.Clamp(position.y, -half.y - size.y / 2f + 80f, half.y - size.y / 2f);
            return position;
        }
    }
}
