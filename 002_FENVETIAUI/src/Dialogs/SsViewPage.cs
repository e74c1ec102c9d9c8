using System.Collections.Generic;
using FENVETIA.Core.Models;

namespace FENVETIA.UI.Dialogs;

/// <summary>One audio page in the Sound Studio View: its number, title, sheet file and filled tiles.</summary>
public sealed class SsViewPage
{
    public int PageNumber { get; set; }
    public string Title { get; set; } = "";
    public string SheetPath { get; set; } = "";
    public List<SsViewTileRow> Rows { get; } = new();
}

/// <summary>One filled tile of an SsViewPage: its slot on the page, its label and its settings.</summary>
public sealed class SsViewTileRow
{
    public int Slot { get; set; }
    public string Label { get; set; } = "";
    public AudioTileSettings Settings { get; set; }
}
