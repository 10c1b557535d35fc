// Stand-in for TextMeshPro (TMPro), not the library: texts keep what they are given and are not
// drawn. GetPreferredValues measures a width that grows with the visible text and the font size.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public sealed class TMP_FontAsset : Object
    {
        public Material material;
    }

    public enum FontStyles { Normal = 0, Italic = 2 }
    public enum TextAlignmentOptions { Center, MidlineLeft }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { NoWrap, Normal }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool enableAutoSizing;
        public Vector4 margin;

        // Rich-text tags take no room; each visible character is half the font size wide.
        public Vector2 GetPreferredValues(string text)
        {
            int visible = Regex.Replace(text ?? string.Empty, "<[^>]*>", string.Empty).Length;
            return new Vector2(visible * fontSize * 0.5f + margin.x + margin.z, fontSize + margin.y + margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        public class SubmitEvent : UnityEvent<string> { }

        private string m_text = string.Empty;

        public RectTransform textViewport;
        public TMP_Text textComponent;
        public SubmitEvent onEndEdit = new SubmitEvent();

        // The field shows its text through its text component.
        public string text
        {
            get => m_text;
            set
            {
                m_text = value;
                if (textComponent != null)
                    textComponent.text = value;
            }
        }
    }
}
