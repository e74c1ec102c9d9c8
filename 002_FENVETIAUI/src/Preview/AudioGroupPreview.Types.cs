using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FENVETIA.Core.Models;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Dialogs;

namespace FENVETIA.UI.Preview;

public partial class AudioGroupPreview
{
	private static string _stickyClass = "";
	private static string _dualEarLeftId  = "";
	private static string _dualEarRightId = "";
	private static string _dualEarLeftName  = "";
	private static string _dualEarRightName = "";
	/// <summary>
	/// Static fields, so these preferences are shared by every instance; mono-sum is read once when
	/// the type initialises.
	/// </summary>
	private static bool _monoSumPref = LoadMonoSumPref();

	// Playback trail colours.
	private static readonly Brush _trailRed = Brushes.Red;
	private static readonly Brush _trailGrey = new SolidColorBrush(Color.FromRgb(68, 68, 68));
	// Grey default tile border - what a tile clears back to when its class changes.
	private static readonly Brush _tileDefaultBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD));

	// Metadata for the sheet at a path, defaulting PageNumber to the sheet's ordinal
	// position within the session.
	private (int PageNumber, string Category, string Summary) ResolveSheetInfo(string sheetPath)
	{
		// A blank path or no metadata callback yields page 0 with empty strings.
		if (string.IsNullOrWhiteSpace(sheetPath) || GetSheetInfo is null)
			return (0, "", "");
		(int PageNumber, string Category, string Summary) info = GetSheetInfo(sheetPath);
		// Only a non-positive page number falls back to the sheet's position.
		if (info.PageNumber <= 0 && GetSessionSheetPaths != null)
		{
			// Any exception from the callback or path normalisation leaves PageNumber at its
			// original value.
			try
			{
				var paths = GetSessionSheetPaths(sheetPath) ?? new List<string>();
				// Paths are normalised with GetFullPath and compared case-insensitively, so
				// relative or differently cased entries still match; the third listed path gives
				// page 3.
				int ordinal = paths.FindIndex(p => string.Equals(
					Path.GetFullPath(p), Path.GetFullPath(sheetPath), StringComparison.OrdinalIgnoreCase));
				if (ordinal >= 0) info.PageNumber = ordinal + 1;
			}
			catch { /* stay 0 */ }
		}
		return info;
	}

	/// <summary>Any assigned tile on the sheet?</summary>
	private static bool SheetHasAnyTile(SessionSheet s) =>
		(s.Sheet.Tiles ?? new List<AudioTileState>()).Any(t => !string.IsNullOrWhiteSpace(t.Path));

	// Dual-ear prefs.
	private sealed class DualEarPrefs { public bool MonoSum { get; set; } = true; }

	// AutoRig settings.
	private sealed class AutoRigState
	{
		public double MvStep { get; set; } = 0.15; public int MvIntervalMs { get; set; } = 2500;
		public double HrStep { get; set; } = 0.05; public int HrIntervalMs { get; set; } = 1750;
		public bool Armed { get; set; } public bool Reverse { get; set; } public bool Exposed { get; set; }
	}

	// One sheet of the session with its page number and file path.
	private sealed class SessionSheet
	{
		public int PageNumber;
		public AudioSheet Sheet = null!;
		public bool ZeroBased;
		public string Path = "";
	}

	/// <summary>Seal result - counts reported by the summary line.</summary>
	public sealed class SealResult
	{
		public int TilesTotal;
		public int GapsClosed;
		public int PagesRemoved;
		public int SheetsRewritten;
		public bool Relanded;
		/// <summary>
		/// Relanded alone counts as work; SheetsRewritten never affects the summary.
		/// </summary>
		public bool DidWork => GapsClosed > 0 || PagesRemoved > 0 || Relanded;
		public string Summary => DidWork
			? $"Sealed {GapsClosed} gap(s)"
			  + (PagesRemoved > 0 ? $", removed {PagesRemoved} blank page(s)" : "")
			  + (Relanded ? ", moved to the page with room" : "")
			  + $"; {TilesTotal} sound(s) now contiguous."
			: "No gaps - pages already dense.";
	}
}
