using System.IO;
using System.Linq;
using System.Text.Json;
using FENVETIA.Core.Config;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Services
{
    /// <summary>
    /// Studio card-layout model + persistence. A LAYOUT (not a preset — no
    /// numbers) is a flow-wrap: left→right rows of Base (6) units. Two widths
    /// only: Full = 6 units, Half = 3, so two Half cards sit 3+3 on one row.
    /// </summary>
    public static class StudioLayoutService
    {
        /// <summary>6 units per row: any mix adding to 6 (Full, or 3+3 — whatever
        /// order) packs on one row.</summary>
        public const int Base = 6;

        public sealed class BlockDef
        {
            public string Id = "", Title = "";
            /// <summary>Floor width in units. Most cards go down to 1; the
            /// waveform stays Full (6).</summary>
            public int MinThirds = 1;
            public bool IsViz;        // visual card
            public bool HalfCapable;  // has a natural narrow form (B6/B13)
            public double MinPx = 200; // effective-width floor in px
        }

        /// <summary>Authoritative block registry — ids stable for persistence.
        /// Order = default reading order.</summary>
        public static readonly BlockDef[] Registry = new[]
        {
            new BlockDef { Id = "B1",  Title = "Output meters · goniometer",        IsViz = true,  MinThirds = 1,  MinPx = 300 },
            new BlockDef { Id = "B2",  Title = "Presets · mode · points",           IsViz = false, MinThirds = 1,  MinPx = 340 },
            new BlockDef { Id = "B3",  Title = "Waveform & transport",              IsViz = true,  MinThirds = 6,  MinPx = 420 },
            new BlockDef { Id = "B4",  Title = "Level & placement",                 IsViz = false, MinThirds = 1,  MinPx = 320 },
            new BlockDef { Id = "B5",  Title = "Dynamics (limiter / normalize)",    IsViz = false, MinThirds = 1,  MinPx = 320 },
            new BlockDef { Id = "B6",  Title = "Limiter curve",                     IsViz = true,  MinThirds = 1,  HalfCapable = true, MinPx = 160 },
            new BlockDef { Id = "B7",  Title = "Time shaping (offset/fades/trim)",  IsViz = false, MinThirds = 1,  MinPx = 320 },
            new BlockDef { Id = "B8",  Title = "EQ curve + analyzer",               IsViz = true,  MinThirds = 1,  MinPx = 280 },
            new BlockDef { Id = "B9",  Title = "Parametric EQ controls",            IsViz = false, MinThirds = 1,  MinPx = 340 },
            new BlockDef { Id = "B10", Title = "Comp curve + envelope",             IsViz = true,  MinThirds = 1,  MinPx = 280 },
            new BlockDef { Id = "B11", Title = "Compressor controls",               IsViz = false, MinThirds = 1,  MinPx = 320 },
            new BlockDef { Id = "B12", Title = "Phase alignment",                   IsViz = false, MinThirds = 1,  MinPx = 240 },
            new BlockDef { Id = "B13", Title = "Phase scope",                       IsViz = true,  MinThirds = 1,  HalfCapable = true, MinPx = 160 },
            new BlockDef { Id = "B14", Title = "Routing (mute / solo)",             IsViz = false, MinThirds = 1,  MinPx = 180 }
        };

        /// <summary>
        /// Returns null for an unknown id. Validate relies on this to drop such ids.
        /// </summary>
        public static BlockDef Def(string id) => Registry.FirstOrDefault(d => d.Id == id);

        /// <summary>One flow cell: 1-2 blocks + its own width share of a row.
        /// Half marks a half-width cell of Half-capable blocks.</summary>
        public sealed class LayoutCell
        {
            public System.Collections.Generic.List<string> Blocks { get; set; } = new();
            /// <summary>
            /// Width in units of Base, so 6 is a full row.
            /// </summary>
            public int Thirds { get; set; } = 6;
            public bool Half { get; set; }
        }

        public sealed class LayoutModel
        {
            public int Version { get; set; } = 1;
            public System.Collections.Generic.List<LayoutCell> Cells { get; set; } = new();
        }

        /// <summary>
        /// Every card is Full and alone, one per row.
        /// </summary>
        public static LayoutModel Default() => new()
        {
            // every card Full and alone, one per row
            Cells = Registry.Select(d => new LayoutCell { Blocks = { d.Id }, Thirds = Base }).ToList()
        };

        /// <summary>B1 · B2 · Full B3 · B6Half|B13Half · then the 3+3 rows
        /// B8|B10 · B4|B5 · B9|B7 · B11|B12 · Full B14.</summary>
        public static LayoutModel PresetCompactVisuals()
        {
            var cells = new System.Collections.Generic.List<LayoutCell>
            {
                new() { Blocks = { "B1" }, Thirds = 6 },
                new() { Blocks = { "B2" }, Thirds = 6 },
                new() { Blocks = { "B3" }, Thirds = 6 },
                new() { Blocks = { "B6" }, Thirds = 3, Half = true },
                new() { Blocks = { "B13" }, Thirds = 3, Half = true },
                new() { Blocks = { "B8"  }, Thirds = 3 },
                new() { Blocks = { "B10" }, Thirds = 3 },
                new() { Blocks = { "B4" }, Thirds = 3 },
                new() { Blocks = { "B5" }, Thirds = 3 },
                new() { Blocks = { "B9" }, Thirds = 3 },
                new() { Blocks = { "B7" }, Thirds = 3 },
                new() { Blocks = { "B11" }, Thirds = 3 },
                new() { Blocks = { "B12" }, Thirds = 3 },
                new() { Blocks = { "B14" }, Thirds = 6 },
            };
            // Validate also appends any registry block a preset leaves out.
            return Validate(new LayoutModel { Cells = cells });
        }

        /// <summary>Visuals-first: B2, then B3 Full, then the viz cards side by side
        /// (B8|B10 · B1 | B6+B13 half), then the controls 3+3 and Full B14.</summary>
        public static LayoutModel PresetVisualsFirst()
        {
            var cells = new System.Collections.Generic.List<LayoutCell>
            {
                new() { Blocks = { "B2" }, Thirds = 6 },
                new() { Blocks = { "B3" }, Thirds = 6 },
                new() { Blocks = { "B8"  }, Thirds = 3 },
                new() { Blocks = { "B10" }, Thirds = 3 },
                new() { Blocks = { "B1" }, Thirds = 3 },
                new() { Blocks = { "B6", "B13" }, Thirds = 3, Half = true },
                new() { Blocks = { "B4" }, Thirds = 3 },
                new() { Blocks = { "B5" }, Thirds = 3 },
                new() { Blocks = { "B9" }, Thirds = 3 },
                new() { Blocks = { "B7" }, Thirds = 3 },
                new() { Blocks = { "B11" }, Thirds = 3 },
                new() { Blocks = { "B12" }, Thirds = 3 },
                new() { Blocks = { "B14" }, Thirds = 6 },
            };
            return Validate(new LayoutModel { Cells = cells });
        }

        /// <summary>Two 3+3 columns — each visual card left of its controls —
        /// under the full-width waveform, with Full B14 at the end.</summary>
        public static LayoutModel PresetTwoColumn()
        {
            var cells = new System.Collections.Generic.List<LayoutCell>
            {
                new() { Blocks = { "B1" }, Thirds = 3 },
                new() { Blocks = { "B2" }, Thirds = 3 },
                new() { Blocks = { "B3" }, Thirds = 6 },
                new() { Blocks = { "B8"  }, Thirds = 3 },   // EQ
                new() { Blocks = { "B9" }, Thirds = 3 },
                new() { Blocks = { "B10" }, Thirds = 3 },   // comp
                new() { Blocks = { "B11" }, Thirds = 3 },
                new() { Blocks = { "B6" }, Thirds = 3, Half = true },
                new() { Blocks = { "B5" }, Thirds = 3 },
                new() { Blocks = { "B13" }, Thirds = 3, Half = true },
                new() { Blocks = { "B12" }, Thirds = 3 },
                new() { Blocks = { "B4" }, Thirds = 3 },
                new() { Blocks = { "B7" }, Thirds = 3 },
                new() { Blocks = { "B14" }, Thirds = 6 },
            };
            return Validate(new LayoutModel { Cells = cells });
        }

        static string StorePath
        {
            get
            {
                return Path.Combine(AppPaths.AppData, "CIMAdb", "studio_blocks_layout.json");
            }
        }

        public static LayoutModel Load()
        {
            try
            {
                var p = StorePath;
                if (File.Exists(p))
                {
                    var m = JsonSerializer.Deserialize<LayoutModel>(File.ReadAllText(p));
                    // Migrate must see the stored widths before Validate runs. Validate appends
                    // missing blocks at Full 6 and raises floors, and either change would stop the
                    // 1..3 test from matching.
                    if (m != null) return Validate(Migrate(m));
                }
            }
            catch (System.Exception ex) { Logger.Log("[StudioLayout] load failed → default: " + ex.Message); }
            // A missing file, a null result or any exception all fall back to Default.
            return Default();
        }

        public static void Save(LayoutModel m)
        {
            try
            {
                var p = StorePath;
                // Writing to a .tmp file first means the existing layout is swapped only after the
                // full text is on disk.
                var tmp = p + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Validate(m), new JsonSerializerOptions { WriteIndented = true }));
                // File.Replace needs an existing destination, so a first save moves the file
                // instead.
                if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p);
                Logger.Log("[StudioLayout] layout saved.");
            }
            catch (System.Exception ex) { Logger.Log("[StudioLayout] save failed: " + ex.Message); }
        }

        /// <summary>Older layouts stored thirds (widths 1..3). A layout whose widths
        /// all lie in 1..3 is read as thirds and its widths are doubled to sixths.
        /// Runs on load; the next save persists the sixths form.</summary>
        public static LayoutModel Migrate(LayoutModel m)
        {
            var cells = m.Cells ?? new System.Collections.Generic.List<LayoutCell>();
            // Any non-empty layout whose widths all lie in 1..3 is doubled, so 2,1,3 becomes
            // 4,2,6. A list of all Half cells (3 each) also matches this test. An empty list is
            // left as is.
            if (cells.Count > 0 && cells.All(c => c.Thirds >= 1 && c.Thirds <= 3))
            {
                foreach (var c in cells) c.Thirds *= 2;
                Logger.Log("[StudioLayout] migrated a thirds layout to sixths (doubled widths).");
            }
            return m;
        }

        /// <summary>Dedupes blocks (the first cell holding a block keeps it, at most
        /// two per cell), clamps widths to 1..Base and the blocks' floor, keeps Half
        /// only for Half-capable blocks, appends missing blocks Full and moves the
        /// presets card (B2) to the second place.</summary>
        public static LayoutModel Validate(LayoutModel m)
        {
            var seen = new System.Collections.Generic.HashSet<string>();
            var fresh = new System.Collections.Generic.List<LayoutCell>();
            foreach (var c in m.Cells ?? new System.Collections.Generic.List<LayoutCell>())
            {
                // Take(2) stops the enumeration early, so seen.Add never runs for a third id. For
                // a cell {B6, B13, B14}, B14 stays unclaimed and is either kept by a later cell or
                // appended Full.
                var blocks = (c.Blocks ?? new System.Collections.Generic.List<string>()).Where(id => Def(id) != null && seen.Add(id)).Take(2).ToList();
                // A cell with no known, not-yet-seen block is dropped.
                if (blocks.Count == 0) continue;
                // The cell's floor is the largest floor of its blocks, so any cell holding B3 ends
                // up 6 wide.
                int min = blocks.Max(id => Def(id)!.MinThirds);
                // Clamp to 1..Base: 0 becomes 1 and 9 becomes 6. The floor is applied afterwards,
                // so B3 stored at 3 becomes 6.
                int th = c.Thirds < 1 ? 1 : (c.Thirds > Base ? Base : c.Thirds);
                if (th < min) th = min;
                // Half survives only when every block in the cell is Half-capable. It does not
                // change the width.
                bool half = c.Half && blocks.All(id => Def(id)!.HalfCapable);
                fresh.Add(new LayoutCell { Blocks = blocks, Thirds = th, Half = half });
            }
            // Registry blocks found in no cell are appended Full, in registry order.
            foreach (var d in Registry) if (!seen.Contains(d.Id)) fresh.Add(new LayoutCell { Blocks = { d.Id }, Thirds = Base });

            // B2's whole cell, partner included, moves to index 1. At index 0 or 1 it stays put,
            // and bi > 1 keeps Insert(1) in range.
            int bi = fresh.FindIndex(c => c.Blocks.Contains("B2"));
            if (bi > 1)
            {
                var moved = fresh[bi]; fresh.RemoveAt(bi); fresh.Insert(1, moved);
            }
            // Always a new model with new cells at Version 1.
            return new LayoutModel { Version = 1, Cells = fresh };
        }

        /// <summary>Pack cells LEFT→RIGHT into rows of Base (6) units.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.List<LayoutCell>> Pack(LayoutModel m)
        {
            var rows = new System.Collections.Generic.List<System.Collections.Generic.List<LayoutCell>>();
            var cur = new System.Collections.Generic.List<LayoutCell>();
            int used = 0;
            foreach (var c in m.Cells)
            {
                // A new row starts only when the cell overflows a non-empty row, and cells are
                // never reordered. Widths 3,3,6,4,3 give rows [3,3], [6], [4], [3]. A lone cell
                // wider than Base still gets a row of its own.
                if (used + c.Thirds > Base && cur.Count > 0) { rows.Add(cur); cur = new System.Collections.Generic.List<LayoutCell>(); used = 0; }
                cur.Add(c); used += c.Thirds;
            }
            if (cur.Count > 0) rows.Add(cur);
            return rows;
        }

        /// <summary>
        /// Serialized as given, without Validate.
        /// </summary>
        public static string ToJson(LayoutModel m) => JsonSerializer.Serialize(m);
        /// <summary>
        /// Unlike Load, this skips Migrate and lets parse errors propagate. A JSON null yields
        /// Default.
        /// </summary>
        public static LayoutModel FromJson(string s) => Validate(JsonSerializer.Deserialize<LayoutModel>(s) ?? Default());
    }
}
