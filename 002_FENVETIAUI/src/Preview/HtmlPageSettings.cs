// Per-preview cache of dialog options for the HTML Notepad toolbar.

namespace FENVETIA.UI.Preview;

/// <summary>
/// Per-preview (per-notepad) cache of the HTML Notepad search dialog options and measurement unit.
/// </summary>
internal sealed class HtmlPageSettings
{
    /// <summary>
    /// Defaults match a fresh Find dialog: every option off except wrap-around.
    /// </summary>
    public bool MatchCase { get; set; }
    public bool WholeWord { get; set; }
    public bool WrapAround { get; set; } = true;   // default on
    public bool InterpretEsc { get; set; }
    public string Unit { get; set; } = "mm";       // "mm" | "cm" | "in"
}
