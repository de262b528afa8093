// Stand-in for TextMesh Pro's input field: text, focus and its events; typing comes from the host (UiHost.Type).
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, ISelectHandler, IDeselectHandler
    {
        public enum ContentType { Standard, IntegerNumber, Custom, Password }
        public enum InputType { Standard }
        public enum CharacterValidation { None, Integer }
        public enum LineType { SingleLine, MultiLineNewline }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        string _text = "";
        ContentType _contentType;
        TMP_Text _textComponent;
        Graphic _placeholder;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public string text { get => _text; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) => Set(input, false);
        public TMP_Text textComponent { get => _textComponent; set { _textComponent = value; Show(); } }
        public Graphic placeholder { get => _placeholder; set { _placeholder = value; Show(); } }
        public RectTransform textViewport { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType
        {
            get => _contentType;
            // Only characterValidation follows the content type here. TMP's field also sets the
            // line type, input type and keyboard type to match, for example a single line with a
            // number pad for IntegerNumber.
            set { _contentType = value; if (value == ContentType.IntegerNumber) characterValidation = CharacterValidation.Integer; else if (value != ContentType.Custom) characterValidation = CharacterValidation.None; }
        }
        public CharacterValidation characterValidation { get; set; }
        public InputType inputType { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public LineType lineType { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public int caretWidth { get; set; } = 1;
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public bool shouldHideMobileInput { get; set; }
        public bool isFocused { get; private set; }

        void Set(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (_text == value) return;
            _text = value;
            Show();
            if (notify) onValueChanged.Invoke(value);
        }
        void Show()
        {
            if (_textComponent != null) _textComponent.text = _contentType == ContentType.Password ? new string('*', _text.Length) : _text;
            if (_placeholder != null) _placeholder.enabled = _text.Length == 0;
        }

        /// <summary>
        /// Does nothing in this stub; TMP's field moves the caret to the end of the text and
        /// extends the selection when shift is true.
        /// </summary>
        public void MoveTextEnd(bool shift) { }
        public void ActivateInputField() { if (IsActive() && IsInteractable()) isFocused = true; }
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }
        public virtual void OnSelect(BaseEventData eventData) => ActivateInputField();
        public virtual void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        // A tap selects the field (and so focuses it) whatever its navigation.
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            var es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject, eventData); else ActivateInputField();
        }

        // Keys typed into the field: characters pass the validation and the limit; submit is Enter on a single line.
        internal void Type(string keys, bool submit)
        {
            if (!isFocused) { Select(); ActivateInputField(); }
            if (!isFocused) return;
            var sb = new StringBuilder(_text);
            foreach (char c in keys)
            {
                if (characterLimit > 0 && sb.Length >= characterLimit) break;
                if (c == '\n' && lineType == LineType.SingleLine) continue;
                if (characterValidation == CharacterValidation.Integer && !(char.IsDigit(c) || (c == '-' && sb.Length == 0))) continue;
                sb.Append(c);
            }
            text = sb.ToString();
            if (!submit) return;
            onSubmit.Invoke(_text);
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject == gameObject) es.SetSelectedGameObject(null);
            DeactivateInputField();
        }
    }
}
