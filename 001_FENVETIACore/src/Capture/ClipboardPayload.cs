namespace FENVETIA.Core.Capture
{
    /// <summary>
    /// One captured or recalled clip: its bytes, file extension and format tag, with optional
    /// metadata. FilePath is the stored file it came from (empty when not yet saved); OriginPath is
    /// an outside file the clip was loaded from, if any.
    /// </summary>
    public sealed record ClipboardPayload(
        byte[] Bytes,
        string Extension,
        string FormatTag,
        string Title = "",
        string Summary = "",
        string FilePath = "",
        string OriginPath = "");
}
