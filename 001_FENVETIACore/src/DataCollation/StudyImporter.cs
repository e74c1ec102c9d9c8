/*
 * Turns a log file or already parsed data into a Dataset. The rows are read into a LabSeries and
 * notes are gathered; Make then tidies the name, creates one ChannelSetup per channel and picks a
 * lab profile. That profile is first suggested from the data and replaced by one guessed from the
 * name when the name points to an instrument, and ApplyProfile copies its limits onto the
 * channels. Name guesses also supply instrument text, a room and, for freezers, a temperature
 * set-point.
 */
using System.IO;
using System.Text.RegularExpressions;
using FENVETIA.Core.DataPlotter;

namespace FENVETIA.Core.DataCollation
{
    /// <summary>Imports Mi70 and generic CSV/TSV logs into a common <see cref="LabSeries"/>.</summary>
    public static class StudyImporter
    {
        /// <summary>
        /// FromFile does not check these extensions; it picks a reader with
        /// Mi70Reader.LooksLikeMi70.
        /// </summary>
        public static readonly string[] FileExtensions = { ".csv", ".txt", ".tsv", ".m70", ".dat", ".log" };

        public static Dataset FromFile(string path)
        {
            // A missing file fails early, with the path attached, before any reader opens it.
            if (!File.Exists(path)) throw new FileNotFoundException("The file was not found.", path);
            LabSeries s;
            var notes = new List<string>();
            // Only the generic path adds metadata lines (the first 20 non-blank), the
            // repeated-time-stamp count and the first 10 parser warnings. All Mi70 summary lines
            // are kept.
            if (Mi70Reader.LooksLikeMi70(path))
            {
                var (series, summary) = Mi70Reader.Read(path);
                s = series; notes.AddRange(summary);
            }
            else
            {
                var p = UniversalDataParser.ParseFile(path);
                s = LabSeries.FromParsed(p);
                notes.AddRange(p.MetadataLines.Where(l => l.Trim().Length > 0).Take(20));
                if (p.DuplicateTimestamps > 0) notes.Add($"{p.DuplicateTimestamps} repeated time stamp(s) in the file");
                notes.AddRange(p.Warnings.Take(10));
            }
            // The file name without its extension becomes the raw name, which Make tidies; the
            // kind is recorded as "file".
            var d = Make(s, Path.GetFileNameWithoutExtension(path), "file", notes);
            d.SourcePath = path;
            return d;
        }

        public static Dataset FromParsed(ParsedData p, string name, string kind)
        {
            var s = LabSeries.FromParsed(p);
            // Only the first 20 non-blank metadata lines become notes here; no repeated-time-stamp
            // count or warnings are added.
            var notes = p.MetadataLines.Where(l => l.Trim().Length > 0).Take(20).ToList();
            var d = Make(s, name, kind, notes);
            d.SourcePath = p.Path;
            return d;
        }

        /// <summary>Wraps a <see cref="LabSeries"/> into a dataset with defaults, channel setup and profile.</summary>
        public static Dataset Make(LabSeries s, string name, string kind, List<string> notes = null)
        {
            // A series with fewer than 10 rows is rejected before anything is built.
            if (s.Count < 10) throw new InvalidDataException("A log needs at least 10 rows.");
            var d = new Dataset { Name = Pretty(name), SourceKind = kind, Series = s, SourceNotes = notes ?? new List<string>() };
            // The series takes the tidied name, so it matches the dataset.
            s.Source = d.Name;
            // Key and Name start out equal; exports show Name, while exclusions and raw lookups go
            // by Key.
            foreach (var c in s.Channels)
                d.Channels.Add(new ChannelSetup
                {
                    Key = c.Name, Name = c.Name, Unit = c.Unit, Quantity = c.Quantity,
                    Position = GuessPosition(c.Name),
                });
            var profile = LabProfiles.Suggest(s).p;

            // serial naming like "Freezer_Minus20" tells more than the instrument type
            var guess = GuessFromName(name);
            if (guess.profile != null) profile = guess.profile;
            d.ProfileId = profile.Id;
            // Instrument text comes from the name first, then from the profile, and is left empty
            // for the general profile.
            d.Instrument = guess.instrument.Length > 0 ? guess.instrument : (profile.Kind == ProfileKind.General ? "" : InstrumentWord(profile));
            d.Location = guess.location;
            // Without a room, the group falls back to the dataset name, so such a log forms its
            // own group.
            d.Group = d.Location.Length > 0 ? d.Location : d.Name;
            // ApplyProfile resets every set-point, so the set-point read from the name must be
            // applied after it, and only temperature channels receive it.
            ApplyProfile(d, profile);
            if (guess.setPoint.HasValue)
                foreach (var ch in d.Channels.Where(c => c.Quantity == Quantity.Temperature))
                    ch.SetPoint = guess.setPoint;
            return d;
        }

        public static void ApplyProfile(Dataset d, LabProfile p)
        {
            d.ProfileId = p.Id;
            foreach (var ch in d.Channels)
            {
                var lim = p.LimitsFor(ch.Quantity);
                // Humidity channels keep the profile's low and high limits but get no set-point.
                ch.SetPoint = ch.Quantity == Quantity.Humidity ? null : lim.Target;
                ch.Low = lim.Low; ch.High = lim.High;
            }
        }

        /// <summary>
        /// Profile ids not listed here, the general profile among them, give an empty string.
        /// </summary>
        public static string InstrumentWord(LabProfile p) => p.Id switch
        {
            "pcr" => "Thermal cycler",
            "incubator" => "Incubator",
            "fridge" => "Fridge",
            "freezer" => "Freezer (-20 °C)",
            "ult" => "Ultra-low freezer (-80 °C)",
            "centrifuge" => "Centrifuge",
            "light" => "Light source",
            "pump" => "Pump",
            _ => "",
        };

        /// <summary>Turns "Freezer_Minus20 - H3" into "Freezer Minus20 - H3".</summary>
        public static string Pretty(string name)
        {
            var s = (name ?? "").Replace('_', ' ').Trim();
            // Underscores become spaces and the text is trimmed before runs of whitespace
            // collapse, so "a__b" becomes "a b"; a null or blank name becomes "Data".
            s = Regex.Replace(s, @"\s{2,}", " ");
            return s.Length == 0 ? "Data" : s;
        }

        public static string GuessPosition(string channel)
        {
            var c = channel.ToLowerInvariant();
            // Words are tried in this order and the first whole-word match wins, so "top left"
            // gives "top" and "topside" matches nothing.
            foreach (var w in new[] { "top", "bottom", "middle", "centre", "center", "front", "rear", "back", "left", "right", "door", "upper", "lower" })
                if (Regex.IsMatch(c, @"\b" + w + @"\b")) return w == "center" ? "centre" : w;
            return "";
        }

        /// <summary>Reads instrument, set-point and room from names such as "Freezer_Minus20" or "Incubator A - room B4.12".</summary>
        public static (string instrument, double? setPoint, string location, LabProfile profile) GuessFromName(string name)
        {
            var words = (name ?? "").Replace('_', ' ');
            var w = words.ToLowerInvariant();
            double? set = null;
            // A minus word or sign followed by 1 to 3 digits is read as a negative set-point, but
            // only when the name also says freezer, ULT or minus. For "Freezer_Minus20", w is
            // "freezer minus20" and the match captures 20, giving a set-point of -20. That is not
            // deep enough for ultra-low, so the result is the Freezer profile and "Freezer (-20
            // °C)".
            var m = Regex.Match(w, @"(?:minus|-|−)\s?(\d{1,3})\s?(?:°?c\b|deg|\b)");
            bool ult = Regex.IsMatch(w, @"\bult\b|ultra[ -]?low");
            if (m.Success && (w.Contains("freez") || ult || w.Contains("minus"))) set = -double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            LabProfile prof = null;
            string inst = "";
            // The checks run in order, so a name holding both "freezer" and "fridge" counts as a
            // freezer.
            if (w.Contains("freez") || ult)
            {
                // A set-point at or below -60, ULT wording, or "-80" in the text selects the
                // ultra-low profile.
                bool deep = (set.HasValue && set.Value <= -60) || ult || w.Contains("-80") || w.Contains("minus80");
                prof = deep ? LabProfiles.UltraLow : LabProfiles.Freezer;
                inst = deep ? "Ultra-low freezer" : "Freezer";
                if (set.HasValue) inst += " (" + set.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " °C)";
            }
            else if (w.Contains("incubat")) { prof = LabProfiles.Incubator; inst = w.Contains("co2") ? "CO₂ incubator" : "Incubator"; }
            else if (w.Contains("fridge") || w.Contains("refrig") || w.Contains("cold room")) { prof = LabProfiles.Fridge; inst = "Fridge"; }
            else if (w.Contains("pcr") || w.Contains("cycler")) { prof = LabProfiles.ThermalCycler; inst = "Thermal cycler"; }
            else if (w.Contains("centrifug")) { prof = LabProfiles.Centrifuge; inst = "Centrifuge"; }
            else if (w.Contains("pump")) { prof = LabProfiles.Pump; inst = "Pump"; }
            // room written after a word such as "in" or "room" (keeps the serial number out of it)
            string loc = "";
            // A room after "in", "room" or "lab" is tried first: "Incubator A - room B4.12" gives
            // "B4.12". If that fails, a standalone code of 1 to 3 capital letters and 2 to 4
            // digits is matched case-sensitively on the original text. Either result is
            // upper-cased.
            var lm = Regex.Match(words, @"\b(?:in|room|lab)\s+([A-Za-z]{1,4}[ -]?\d{1,4}(?:\.\d{1,3})?)\b", RegexOptions.IgnoreCase);
            if (!lm.Success) lm = Regex.Match(words, @"\b([A-Z]{1,3}\d{2,4})\b");
            if (lm.Success) loc = lm.Groups[1].Value.ToUpperInvariant();
            return (inst, set, loc, prof);
        }
    }
}
