namespace FENVETIA.UI.Preview
{
    /// <summary>
    /// RTF-page settings: the search options (match case, whole word, wrap around,
    /// escape interpretation), spell check and the measurement unit.
    /// </summary>
    internal sealed class RtfPageSettings
    {
        public bool MatchCase { get; set; } = false;
        public bool WholeWord { get; set; } = false;
        public bool InterpretEsc { get; set; } = false;
        public bool SpellCheck { get; set; } = false;
        /// <summary>
        /// WrapAround defaults to true, matching the dialog checkbox, which starts checked before
        /// the owner's values are applied.
        /// </summary>
        public string Unit { get; set; } = "mm";
        public bool WrapAround { get; set; } = true;
    }
}
