using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FENVETIA.Core.DataCollation;
using Microsoft.Win32;
using DControl = System.Windows.Controls.Control;
using Media = System.Windows.Media;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;
using FENVETIA.Core;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace FENVETIA.UI.DataCollation
{
    public sealed partial class DataCollationWindow : Window
    {
        // THE REPORT SAYS WHAT IS IN IT
        // -----------------------------
        // The Report step has a panel of ticks saying what is in the report, and the panel
        // says what the report will hold BEFORE it is built, so the user is not surprised.
        private void UpdateRepInfo()
        {
            // Runs on the way up, before the panel exists.
            if (_repInfo == null || _result == null) return;

            var r = _result;
            var rp = _study.Report;
            var sentences = new List<string>();

            // The four figure ticks each turn one picture on or off - FigTime is weighed per
            // LOG, which is why it leans on the study's Datasets.
            int figures = (rp.FigTime ? _study.Datasets.Count : 0)
                        + (rp.FigDistribution ? 1 : 0)
                        + (rp.FigEvents && r.Events.Count > 0 ? 1 : 0)
                        + (rp.FigDifference && r.Comparisons.Any(c => c.Paired) ? 1 : 0);

            if (rp.Summary) sentences.Add($"In short and {r.Findings.Count} finding(s)");
            if (_study.Purpose.Trim().Length > 0) sentences.Add("the purpose");
            if (rp.Methods) sentences.Add($"{_study.Datasets.Count} log(s) and how the figures are worked out");
            // Only active set-aside stretches are counted, summed over every log.
            if (rp.Validation) sentences.Add(
                $"{_study.Datasets.Sum(d => d.Exclusions.Count(e => e.Active))} set-aside stretch(es) with their reasons");
            if (rp.Results) sentences.Add($"figures for {r.Channels.Count} channel(s)");
            if (rp.Comparisons && r.Comparisons.Count > 0)
                sentences.Add($"{r.Comparisons.Count} comparison(s)");
            if (rp.Events && r.Events.Count > 0) sentences.Add($"{r.Events.Count} event(s)");
            // For example, 3 logs with FigTime and FigDistribution on give "4 picture(s)".
            if (figures > 0) sentences.Add($"{figures} picture(s)");
            // This item is always added, so the list is never empty and the text always names a
            // conclusion.
            sentences.Add(_study.Conclusion.Trim().Length > 0
                ? "your conclusion" : "Kolate's summary as the conclusion");
            _repInfo.Text = "The report holds: " + string.Join(", ", sentences) + ".";
        }
        // ============ THE REPORT ============
        // One html file, with every picture drawn into it. The pictures are PNG's carried inside
        // the file as base64, so the report is a single thing to keep and to send on - no folder
        // of pictures to lose - and it opens in any browser with the figures in place.
        private static string Enc(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");
        /// <summary>
        /// Alpha is dropped, so (R 255, G 0, B 128) gives "#FF0080".
        /// </summary>
        private static string HexOf(System.Windows.Media.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        // A picture, as the element an html file carries it in.
        private static string Img(System.Windows.Media.Imaging.BitmapSource bmp, string alt, int width)
        {
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using var ms = new System.IO.MemoryStream();
            enc.Save(ms);
            // max-width lets the picture shrink below its set width in a narrow browser window.
            return $"<img alt=\"{Enc(alt)}\" style=\"width:{width}px;max-width:100%;border:1px solid #c9d1d9\" " +
                   $"src=\"data:image/png;base64,{Convert.ToBase64String(ms.ToArray())}\"/>";
        }

        private static string Para(string s)
        {
            // Windows line endings are folded to "\n" first, so a blank line typed as "\r\n\r\n"
            // still splits paragraphs. Blocks that are empty after trimming are dropped, so null
            // or blank text gives "".
            var parts = (s ?? "").Replace("\r\n", "\n").Split(new[] { "\n\n" }, StringSplitOptions.None)
                .Select(x => x.Trim()).Where(x => x.Length > 0);
            // Encoding runs before the line breaks are swapped in, so the added <br/> is not
            // escaped. For example, "a\r\n\r\nb\nc" gives two paragraphs, "a" and "b<br/>c".
            return string.Join("", parts.Select(x => "<p style=\"margin:0 0 8px 0\">" +
                                                     Enc(x).Replace("\n", "<br/>") + "</p>"));
        }
    }
}
