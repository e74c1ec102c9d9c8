namespace FENVETIA.Core
{
    /// <summary>
    /// UrlGroup holds the copied text and FileCollection holds a JSON array of paths, not file
    /// contents.
    /// </summary>
    public enum ClipboardFormat
    {
        Txt,
        Rtf,
        Html,
        Png,
        Bmp,
        Jpeg,
        Wav,
        Pdf,
        Svg,
        Gif,
        UrlGroup,  // Internal: collection of hyperlinks
        FileCollection,  // Internal: collection of file paths with metadata
        Midi,
        // Other names callers use for the same formats
        Url = UrlGroup, URL = UrlGroup, Text = Txt, TXT = Txt, HTML = Html, MIDI = Midi
    }
}
