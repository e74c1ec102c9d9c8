/*
 * Holds the data for one page-selector entry, whose Display label combines the page number, a
 * preview or timestamp, and a current-page mark. PageLeaveEventArgs carries a settable Cancel
 * flag.
 */
using System;

namespace FENVETIA.UI.Containers
{
    public class PageSelectorItem
    {
        public int PageNumber { get; set; }
        public bool IsLastVisited { get; set; }
        public bool IsCurrent { get; set; }

        public string Timestamp { get; set; } = "";      // full timestamp for display
        public string TitlePreview { get; set; } = "";   // optional short preview for dropdown

        public string Display
        {
            get
            {
                var mark = IsCurrent ? " ***" : "";
                // A blank or whitespace TitlePreview falls back to Timestamp. For page 3 marked
                // current with both texts blank, the label is "Page 3 ***".
                var labelLeft = string.IsNullOrWhiteSpace(TitlePreview) ? Timestamp : TitlePreview;
                return string.IsNullOrWhiteSpace(labelLeft)
                    ? $"Page {PageNumber}{mark}"
                    : $"Page {PageNumber} — {labelLeft}{mark}";
            }
        }

    }
    public sealed class PageLeaveEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

}
