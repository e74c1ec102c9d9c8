namespace FENVETIA.UI.Dialogs
{
    /// <summary>Where a per-container PNG export should go.</summary>
    public enum PngDestination { NewEntry, File, Clipboard }
}
