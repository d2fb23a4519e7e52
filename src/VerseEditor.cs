/*
 * A modal panel for editing one sign's verse, built once from the game's TextInput on the first
 * Open and then reused. Build copies the prompt's canvas, font and sprites, or makes its own
 * overlay canvas, then adds one single-line field per VerseText.MaxLines, a character count, a
 * note and Save and Cancel buttons. Open loads the sign's stored verse into the fields. Tick must
 * run every frame while the panel is open: it applies pending focus changes, handles Escape and
 * Tab, and closes the panel when the player leaves. Close(true) normalizes the lines and sends
 * them through Net.Submit only when they differ from what is stored. All state lives in static
 * fields, and Destroy resets it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PeldeBex.Core;

namespace PeldeBex.Skald
{
    /// <summary>
    /// A second TextInput for a VerseSign: the game's prompt has a topic line, one body and
    /// one button, so the eight lines and the Save and Cancel buttons are built here.
    /// </summary>
    internal static class VerseEditor
    {
        /// <summary>
        /// Layout units: Place uses Width and Pad for every row, and rows are spaced 38 apart,
        /// which is LineHeight plus a 4 gap.
        /// </summary>
        public const float Width = 720f;
        public const float LineHeight = 34f;
        public const float Pad = 16f;

        private static readonly Color TitleColor = new Color(1f, 0.75f, 0.35f);
        private static readonly Color TextColor = new Color(1f, 0.95f, 0.85f);
        private static readonly Color NoteColor = new Color(0.85f, 0.8f, 0.7f, 0.85f);

        /// <summary>
        /// The panel itself. Open builds it only while it is null, and because of Unity's
        /// overloaded null check, a panel Unity has destroyed also counts as null.
        /// </summary>
        private static GameObject _root;
        /// <summary>The canvas OwnCanvas made; null while the editor sits on one of the game's.</summary>
        private static GameObject _canvas;
        private static TMP_InputField[] _fields;
        private static TextMeshProUGUI _count;
        private static TMP_FontAsset _font;
        private static Sign _sign;
        /// <summary>
        /// _focus is the line last focused. _focusNext is a pending focus request, -1 when there is
        /// none, and it is applied by the next Tick.
        /// </summary>
        private static int _focus;
        private static int _focusNext = -1;

        /// <summary>
        /// Close sets this to the closing frame plus 2. For example, closing on frame 100 makes
        /// BlocksInput stay true through frame 102.
        /// </summary>
        private static int _blockUntilFrame = -1;

        public static bool IsOpen { get; private set; }

        /// <summary>A click that closed the editor must not also "click through" to the world.</summary>
        public static bool BlocksInput => IsOpen || Time.frameCount <= _blockUntilFrame;

        /// <summary>The sign being edited, while the editor is open.</summary>
        internal static Sign OpenFor => IsOpen ? _sign : null;

        /// <summary>The focused line.</summary>
        internal static int Focused => _focus;

        /// <summary>True while one of the lines is where keystrokes go.</summary>
        internal static bool FieldFocused => IsOpen && _fields != null
            && _focusNext < 0 && _fields[_focus] != null && _fields[_focus].isFocused;

        /// <summary>
        /// Every field gets the same limit, MaxLineChars, so the first field stands for all of
        /// them. The value is 0 before Build.
        /// </summary>
        internal static int CharacterLimit => _fields == null || _fields.Length == 0 ? 0 : _fields[0].characterLimit;
        internal static int LineCount => _fields == null ? 0 : _fields.Length;
        internal static string[] Lines
        {
            get
            {
                // Returns a fresh array on each call. Before Build it is empty, and a missing
                // field reads as "".
                if (_fields == null) return new string[0];
                var result = new string[_fields.Length];
                for (int i = 0; i < result.Length; i++) result[i] = _fields[i] != null ? _fields[i].text : "";
                return result;
            }
        }

        /// <summary>
        /// Returns false without a sign, or when the game's TextInput does not exist yet, because
        /// Build needs it as a template.
        /// </summary>
        public static bool Open(Sign sign)
        {
            try
            {
                if (sign == null || TextInput.instance == null) return false;
                if (_root == null) Build(TextInput.instance);
                if (_root == null) return false;

                _sign = sign;
                var verse = SignVerses.Read(sign);
                // Lines past the stored verse are cleared, so no text from a previously edited
                // sign is left behind. A null verse leaves every field empty.
                for (int i = 0; i < _fields.Length; i++)
                    _fields[i].text = verse != null && i < verse.Lines.Length ? verse.Lines[i] : "";

                _root.SetActive(true);
                IsOpen = true;
                _focus = 0;
                _focusNext = 0;
                UpdateCount();
                Log.Debug("Verse editor opened.");
                return true;
            }
            catch (Exception e)
            {
                // A failure tears down any half-built panel, so the next Open builds it again from
                // scratch.
                Log.Warning($"The verse editor could not open: {e.Message}");
                Destroy();
                return false;
            }
        }

        public static void Close(bool save)
        {
            if (!IsOpen) return;
            // The sign and the lines are read before the state is cleared. IsOpen goes false
            // first, so a nested Close caused by the deselect below returns at the guard.
            var sign = _sign;
            var lines = Lines;
            IsOpen = false;
            _sign = null;
            _blockUntilFrame = Time.frameCount + 2;

            try
            {
                // Moves keyboard focus off the hidden field. Errors here are swallowed so they
                // cannot stop the save that follows.
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
                if (_root != null) _root.SetActive(false);
            }
            catch (Exception) { }

            if (!save || sign == null) return;
            try
            {
                var old = SignVerses.Read(sign);
                var normalized = VerseText.Normalize(lines);
                // No submit when the normalized lines equal the stored ones. For example, stored
                // ["A","B"] and fields "A ", "B", then six empty lines normalize to ["A","B"], so
                // nothing is sent. The raw lines, not the normalized ones, go to Net.Submit.
                if (old != null && string.Join("\n", old.Lines) == string.Join("\n", normalized)) return;
                if (old == null && normalized.Length == 0) return;
                Net.Submit(sign, lines, out var _);
            }
            catch (Exception e) { Log.Warning($"The verse could not be saved: {e.Message}"); }
        }

        /// <summary>
        /// Does nothing before Build or for an index out of range, and null becomes "".
        /// </summary>
        internal static void SetLine(int index, string text)
        {
            if (_fields == null || index < 0 || index >= _fields.Length) return;
            _fields[index].text = text ?? "";
            UpdateCount();
        }

        /// <summary>Escape, Tab, Shift-Tab, and closing by walking away.</summary>
        public static void Tick()
        {
            if (!IsOpen) return;
            try
            {
                var player = Player.m_localPlayer;
                // Closes without saving when the sign or its ZDO is gone, the player is missing or
                // dead, the player is more than 10 units from the sign, or Skald is switched off.
                if (_sign == null || SignVerses.ZdoOf(_sign) == null || player == null || player.IsDead()
                    || Vector3.Distance(player.transform.position, _sign.transform.position) > 10f
                    || !Plugin.SkaldOn)
                {
                    Close(false);
                    return;
                }

                if (ZInput.GetKeyDown(KeyCode.Escape))
                {
                    Close(false);
                    return;
                }
                if (ZInput.GetKeyDown(KeyCode.Tab))
                {
                    bool back = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
                    _focusNext = (_focus + (back ? _fields.Length - 1 : 1)) % _fields.Length;
                }
                if (_focusNext >= 0)
                {
                    int next = _focusNext;
                    // The request is cleared before the field is activated, so FieldFocused
                    // reports false only until this point. MoveTextEnd(false) puts the caret at
                    // the end without selecting anything.
                    _focusNext = -1;
                    _focus = next;
                    _fields[next].ActivateInputField();
                    _fields[next].MoveTextEnd(false);
                }
                // Runs every frame, so the maximum shown follows the current MaxVerseLength
                // setting.
                UpdateCount();
            }
            catch (Exception e)
            {
                Log.Warning($"The verse editor stumbled and closed: {e.Message}");
                Close(false);
            }
        }

        /// <summary>
        /// Enter on any line but the last moves to the next line. With 8 lines, index 6 focuses 7,
        /// and Enter on index 7 saves.
        /// </summary>
        private static void OnSubmit(int index)
        {
            if (!IsOpen) return;
            if (index < _fields.Length - 1) { _focusNext = index + 1; return; }
            Close(true);
        }

        private static void UpdateCount()
        {
            if (_count == null) return;
            // The limit is clamped to the range 60 to 480, so a setting of 1000 shows 480 and a
            // setting of 20 shows 60. The total counts the cleaned, trimmed lines. Going over only
            // turns the count red and does not stop a save.
            int max = VerseText.ClampMaxTotal(Plugin.Cfg.MaxVerseLength.Value);
            int total = VerseText.TotalChars(VerseText.Normalize(Lines));
            _count.text = $"{total} / {max}";
            _count.color = total > max ? new Color(1f, 0.45f, 0.35f) : NoteColor;
        }

        public static void Destroy()
        {
            // Resets state without saving. _font is kept.
            IsOpen = false;
            _sign = null;
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            // The editor's own canvas goes with it, so a rebuild does not leave one behind.
            if (_canvas != null) UnityEngine.Object.Destroy(_canvas);
            _canvas = null;
            _fields = null;
            _count = null;
        }

        // - Construction.

        private static void Build(TextInput input)
        {
            // The old panel, and any canvas of its own, is removed first, so building again never
            // leaves a second panel behind.
            Destroy();

            var canvas = input.GetComponentInParent<Canvas>();
            if (canvas == null && input.m_panel != null) canvas = input.m_panel.GetComponentInParent<Canvas>(true);
            if (canvas == null && Hud.instance != null) canvas = Hud.instance.GetComponentInParent<Canvas>();
            // The canvas is searched in this order: the prompt's parents, the prompt panel's
            // parents including inactive ones, and the HUD's parents. The panel is placed on the
            // top-level canvas, and OwnCanvas is the fallback.
            var root = canvas != null ? canvas.rootCanvas.transform : OwnCanvas();

            // This must be set before the Text and Field calls below, because both read _font.
            _font = input.m_topic != null ? input.m_topic.font : null;
            if (_font == null) _font = TMP_Settings.defaultFontAsset;

            // The height is fixed while the row count comes from MaxLines. The note sits at
            // 50+8*38+4=358, and the buttons span 388 to 422, which leaves 18 below them.
            float height = 440f;

            _root = new GameObject("SkaldVerseEditor", typeof(RectTransform));
            // The panel is created inactive, so it stays hidden until Open shows it.
            _root.SetActive(false);
            var panel = (RectTransform)_root.transform;
            panel.SetParent(root, false);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(Width, height);
            panel.anchoredPosition = Vector2.zero;
            panel.SetAsLastSibling();

            // The game's panel sprite, so this looks like the rest of it.
            var image = _root.AddComponent<Image>();
            // Includes inactive children. The image found may be the panel's own or a
            // descendant's. Without a sprite, a plain dark colour is used.
            var source = input.m_panel != null ? input.m_panel.GetComponentInChildren<Image>(true) : null;
            if (source != null && source.sprite != null)
            {
                image.sprite = source.sprite;
                image.type = source.type;
                image.color = source.color;
                image.material = source.material;
                image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            }
            else image.color = new Color(0.1f, 0.08f, 0.06f, 0.95f);

            var title = Text(panel, "Title", 22f, TitleColor, TextAlignmentOptions.TopLeft);
            Place(title.rectTransform, Pad, Pad, Width - 2 * Pad, 30f);
            title.text = "Write a verse";

            _count = Text(panel, "Count", 16f, NoteColor, TextAlignmentOptions.TopRight);
            // The count shares the title's band, aligned right.
            Place(_count.rectTransform, Pad, 20f, Width - 2 * Pad, 24f);

            // The game's line background, so the eight lines look like one text area.
            var lineBg = input.m_inputField != null ? input.m_inputField.GetComponent<Image>() : null;
            _fields = new TMP_InputField[VerseText.MaxLines];
            for (int i = 0; i < _fields.Length; i++)
            {
                float y = 50f + i * 38f;
                _fields[i] = Field(panel, i, y, lineBg);
            }

            float buttonY = 50f + VerseText.MaxLines * 38f + 4f;
            var note = Text(panel, "Note", 15f, NoteColor, TextAlignmentOptions.TopLeft);
            Place(note.rectTransform, Pad, buttonY, Width - 2 * Pad, 26f);
            note.text = $"Up to {VerseText.MaxLines} lines of {VerseText.MaxLineChars} characters. " +
                        "Enter for the next line, Escape to cancel.";

            // Each button is 120 wide. Save ends at Pad from the right edge, and Cancel starts 130
            // further left, leaving a 10 gap between them.
            Button(panel, "Save", Width - Pad - 120f, buttonY + 30f, () => Close(true));
            Button(panel, "Cancel", Width - Pad - 250f, buttonY + 30f, () => Close(false));

            Log.Debug("Verse editor built.");
        }

        private static Transform OwnCanvas()
        {
            var go = new GameObject("SkaldCanvas", typeof(RectTransform));
            // Recorded so Destroy removes this canvas too. It survives scene loads, draws as an
            // overlay at sorting order 100, and scales against 1920x1080, weighing width and
            // height equally.
            _canvas = go;
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            Log.Warning("The game's text prompt canvas was not found; the verse editor uses its own.");
            return go.transform;
        }

        /// <summary>
        /// Each line is a box with the game's line background, a masked viewport, placeholder text,
        /// the text itself, and a TMP_InputField that ties them together.
        /// </summary>
        private static TMP_InputField Field(RectTransform parent, int index, float y, Image look)
        {
            var box = new GameObject($"Line{index + 1}", typeof(RectTransform));
            var rect = (RectTransform)box.transform;
            rect.SetParent(parent, false);
            Place(rect, Pad, y, Width - 2 * Pad, LineHeight);

            var image = box.AddComponent<Image>();
            if (look != null && look.sprite != null)
            {
                image.sprite = look.sprite;
                image.type = look.type;
                image.color = look.color;
                image.pixelsPerUnitMultiplier = look.pixelsPerUnitMultiplier;
            }
            else image.color = new Color(0f, 0f, 0f, 0.45f);

            // The viewport: the field scrolls inside this, so a long line
            // never overflows past the line band.
            var viewportGo = new GameObject("Text Area", typeof(RectTransform));
            var viewport = (RectTransform)viewportGo.transform;
            viewport.SetParent(rect, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            // The text is inset 10 from the sides and 4 from the top and bottom of the band.
            viewport.offsetMin = new Vector2(10f, 4f);
            viewport.offsetMax = new Vector2(-10f, -4f);
            viewportGo.AddComponent<RectMask2D>();

            var placeholder = Text(viewport, "Placeholder", 18f, new Color(1f, 1f, 1f, 0.25f), TextAlignmentOptions.CaplineLeft);
            Stretch(placeholder.rectTransform);
            placeholder.text = $"Line {index + 1}";
            placeholder.fontStyle = FontStyles.Italic;

            var content = Text(viewport, "Text", 18f, TextColor, TextAlignmentOptions.CaplineLeft);
            Stretch(content.rectTransform);
            // Rich text is off here and on the field, so typed tags show as written.
            content.richText = false;

            var field = box.AddComponent<TMP_InputField>();
            field.textViewport = viewport;
            field.textComponent = content;
            field.placeholder = placeholder;
            field.fontAsset = _font;
            field.pointSize = 18f;
            field.characterLimit = VerseText.MaxLineChars;
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.contentType = TMP_InputField.ContentType.Standard;
            field.richText = false;
            field.caretColor = TextColor;
            field.customCaretColor = true;
            field.selectionColor = new Color(1f, 0.8f, 0.4f, 0.35f);
            // Focus completes after Tick has put the caret at the end, so selecting all on focus
            // would select the line and typing would replace it.
            field.onFocusSelectAll = false;
            field.targetGraphic = image;

            int captured = index;
            field.onSubmit.AddListener(_ => OnSubmit(captured));
            // A mouse click also updates _focus, so Tab continues from the clicked line.
            field.onSelect.AddListener(_ => _focus = captured);
            field.onValueChanged.AddListener(_ => UpdateCount());
            // Only a cancelled edit, such as Escape inside the field, closes the panel without
            // saving. Ordinary loss of focus does not.
            field.onEndEdit.AddListener(_ => { if (field.wasCanceled) Close(false); });
            return field;
        }

        private static void Button(RectTransform parent, string label, float x, float y, Action onClick)
        {
            var go = new GameObject(label + "Button", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            Place(rect, x, y, 120f, LineHeight);

            var image = go.AddComponent<Image>();
            // A flat brown fill with no game sprite, so every button looks the same on any canvas.
            image.color = new Color(0.35f, 0.25f, 0.15f, 0.95f);

            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            // Wrapped in a lambda because onClick takes a UnityAction, not an Action.
            button.onClick.AddListener(() => onClick());

            var text = Text(rect, "Label", 18f, TextColor, TextAlignmentOptions.Center);
            Stretch(text.rectTransform);
            text.text = label;
        }

        private static TextMeshProUGUI Text(Transform parent, string name, float size, Color color, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<TextMeshProUGUI>();
            if (_font != null) text.font = _font;
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            // Text does not catch clicks, so they reach the fields and buttons underneath.
            // Overflow ends in an ellipsis instead of wrapping.
            text.raycastTarget = false;
            return text;
        }

        private static void Place(RectTransform rect, float x, float y, float w, float h)
        {
            // The anchor and pivot sit at the parent's top-left, so x and y are offsets right and
            // down from that corner. y is negated because Unity's y axis points up. For example,
            // Place(rect, 16, 50, 688, 34) puts the top-left corner 16 right and 50 down.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
        }

        private static void Stretch(RectTransform rect)
        {
            // Fills the parent exactly, with no inset.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
