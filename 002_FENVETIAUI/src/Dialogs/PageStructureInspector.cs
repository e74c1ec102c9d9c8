/*
 * Declares plain data holders for a page-structure inspector: a page with a number, title and tile
 * list, tiles with slot, label and media flags, a reference naming one page and slot, and a cell
 * style of optional brushes and flags.
 */
using System.Collections.Generic;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.Core;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPoint = System.Windows.Point;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace FENVETIA.UI.Dialogs
{
  public sealed class InspectorTileModel
  {
    public int Slot { get; set; }
    /// <summary>
    /// String properties start empty rather than null.
    /// </summary>
    public string Label { get; set; } = "";
    public bool HasContent { get; set; }
    public string MediaPath { get; set; } = "";
    public bool MediaMissing { get; set; }
    public string Skin { get; set; } = "";
  }

  public sealed class InspectorPageModel
  {
    public int PageNumber { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so tiles can be added straight away unless it is replaced with
    /// null.
    /// </summary>
    public List<InspectorTileModel> Tiles { get; set; } = new();
  }

  public sealed class InspectorTileRef
  {
    public int PageNumber { get; set; }
    public int Slot { get; set; }
    /// <summary>
    /// Builds its text from both numbers, e.g. page 3, slot 7 gives "Page 3 Slot 7".
    /// </summary>
    public override string ToString() => $"Page {PageNumber} Slot {Slot}";
  }

  internal sealed class CellStyle
  {
    /// <summary>
    /// Each brush may be null when no colour has been assigned.
    /// </summary>
    public System.Windows.Media.Brush? Fore;
    public System.Windows.Media.Brush? Back;
    public System.Windows.Media.Brush? Border;
    /// <summary>
    /// Border thickness defaults to 1.
    /// </summary>
    public double BorderPx = 1;
    public bool Hidden;
    public bool Big;
  }
}
