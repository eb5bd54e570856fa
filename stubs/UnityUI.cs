// Stand-in for UnityEngine.UI: the text label and input field the add-on's panels use, as
// plain components that hold their values.
namespace UnityEngine.UI
{
    public class Font : Object { }

    public class Text : Behaviour
    {
        public string text { get; set; } = "";
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
    }

    public class InputField : Behaviour
    {
        public enum ContentType { Standard, Password }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        string value = "";
        public string text { get => value; set => this.value = value == null ? "" : characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public ContentType contentType { get; set; }
        public bool isFocused { get; private set; }
        public void ActivateInputField() { isFocused = true; }
        /// <summary>
        /// isFocused is set here and never cleared, while Unity drops focus when the field is
        /// deselected.
        /// </summary>
        public void Select() { isFocused = true; }
    }
}
