// Stand-in for the engine's UI (UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro (TMPro):
// components that keep the values they are given. Nothing is drawn; the host plays a player's
// typing, Enter and clicks by setting a field's text and invoking its events.
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    /// <summary>Keeps which object has the keyboard.</summary>
    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// This stub sets current in Awake; Unity's EventSystem sets it in OnEnable.
        /// </summary>
        private void Awake() { current = this; }
        private void OnDestroy() { if (current == this) current = null; }

        /// <summary>
        /// This only records the object. Unity's EventSystem also sends deselect and select events
        /// to the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        public Color color = new Color(1f, 1f, 1f);
        public Material material;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public Graphic targetGraphic;
    }

    public sealed class Button : Selectable
    {
        public readonly UnityEvent onClick = new UnityEvent();
    }

    public sealed class RectMask2D : EventSystems.UIBehaviour { }

    public sealed class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public sealed class GraphicRaycaster : EventSystems.UIBehaviour { }
}

namespace TMPro
{
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public sealed class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public enum TextAlignmentOptions { TopLeft, TopRight, CaplineLeft, Center }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public bool richText = true;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
    }

    public sealed class TextMeshProUGUI : TMP_Text { }

    /// <summary>
    /// One line of input. Setting the text keeps it within the character limit and tells the
    /// value-changed listeners, as typing does; the field is focused while it is the selected object.
    /// </summary>
    public sealed class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name }

        private string _text = "";

        public readonly UnityEvent<string> onSubmit = new UnityEvent<string>();
        public readonly UnityEvent<string> onSelect = new UnityEvent<string>();
        public readonly UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public readonly UnityEvent<string> onEndEdit = new UnityEvent<string>();

        public int characterLimit;
        public bool wasCanceled;
        public int caretPosition;
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public TMP_FontAsset fontAsset;
        public float pointSize;
        public LineType lineType;
        public ContentType contentType;
        public bool richText = true;
        public Color caretColor;
        public bool customCaretColor;
        public Color selectionColor;
        public bool onFocusSelectAll = true;

        public string text
        {
            get { return _text; }
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == _text) return;
                _text = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }

        public bool isFocused
        {
            get { return EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject; }
        }

        public void ActivateInputField()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
            onSelect.Invoke(_text);
        }

        /// <summary>
        /// The shift flag is ignored here. In TextMesh Pro a true value extends the selection to
        /// the end instead of only moving the caret.
        /// </summary>
        public void MoveTextEnd(bool shift) { caretPosition = _text.Length; }
    }
}
