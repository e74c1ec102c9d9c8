/*
 * Holds the Notepad editor's font, delimiter, line-number, page layout and spell-check choices as
 * plain settable properties with starting defaults.
 */
namespace FENVETIA.UI.Preview
{
    /// <summary>Settings page state for the Notepad editor.</summary>
    internal sealed class NotepadPageSettings
    {
        public string Font { get; set; } = "Consolas";
        public double Size { get; set; } = 12;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public string Delimiter { get; set; } = ",";
        public string DelimMode { get; set; } = "Col";
        /// <summary>
        /// Starts equal to the default Delimiter, so both hold a comma until one of them is
        /// changed.
        /// </summary>
        public string LastDelim { get; set; } = ",";
        public bool LineNumbers { get; set; }
        public bool DelimApplied { get; set; }
        public bool Landscape { get; set; }
        public bool Wrap { get; set; } = true;
        public double MarginMm { get; set; } = 20;
        public string MarginUnit { get; set; } = "mm";
        public bool SpellCheck { get; set; }
    }
}
