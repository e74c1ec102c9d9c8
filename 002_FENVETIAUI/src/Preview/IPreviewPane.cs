namespace FENVETIA.UI.Preview
{
    /// <summary>
    /// Contract every dockable preview viewer (image/PDF/text/audio) implements.
    /// One pane per instance; the <see cref="PreviewService"/> owns pane creation,
    /// container registration and focus management.
    /// </summary>
    public interface IPreviewPane
    {
        /// <summary>Tab header/tooltip, usually the file name.</summary>
        string Title { get; }

        /// <summary>Display already-extracted bytes (own copy, no temp file).</summary>
        void LoadBytes(byte[] bytes, string fileName);

        /// <summary>
        /// Bytes reflecting the user's edits (text edits / vector annotations),
        /// or null when the content is unchanged or not editable.
        /// </summary>
        byte[] EditedBytes { get; }
    }
}
