/*
 * Dialog that turns typed KPI measurements into a three-part URL score. Compute parses each
 * measured box and its optional threshold override, falls back to the configured value in
 * UrlScoreThresholds, and sets the matching check box. OK then reads all eighteen check boxes as
 * they stand at that moment, without recomputing them. It packs them in three groups of six into
 * ResultScore and closes with a true dialog result. Parsing helpers use NaN as the shared "no
 * value" marker, so an empty or unparsable box never produces a tick.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// URL-score helper. The user fills each box (one per KPI) with the URL's measured value for
    /// that KPI, and optionally overrides the threshold it is compared against. Their measured value is
    /// compared to that threshold (the pass direction per KPI); a KPI is added to the score only when met —
    /// a KPI with nothing filled is simply left out. Pressing Compute lights up the check boxes without
    /// closing the dialog, so the user can review before confirming; Reset clears every field and tick.
    /// Core Web Vitals and mobile-friendliness use simple Pass/Fail selectors because the field is ordinal.
    /// </summary>
    public partial class UrlScoreCalcDialog : Window
    {
        /// <summary>
        /// Stays at UrlScore.Default() unless OK is pressed, so a caller that cancels or closes the
        /// window still reads a valid default. It is only meaningful after ShowDialog returns true.
        /// </summary>
        public UrlScore ResultScore { get; private set; } = UrlScore.Default();

        public UrlScoreCalcDialog()
        {
            InitializeComponent();
        }

        private static double ParseDouble(string? s)
        {
            // Blank input maps to NaN rather than 0, so an empty box can't accidentally satisfy a
            // "below the maximum" test such as LCP or CPA.
            if (string.IsNullOrWhiteSpace(s)) return double.NaN;
            // NumberStyles.Float allows a sign, decimal point and exponent but not thousands
            // separators, so "1,000" fails to parse (NaN) in cultures where the comma groups
            // digits. The current culture also decides whether "1.5" or "1,5" is the decimal form.
            return double.TryParse(s.Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture,
                out var v) ? v : double.NaN;
        }

        /// <summary>
        /// Time parser for session-duration thresholds. Accepts either "MM:SS" (the format users prefer)
        /// or a plain seconds number.
        /// </summary>
        private static double ParseTimeToSeconds(string? s)
        {
            // Both the measured session length and its threshold go through this parser, so either
            // box accepts either format.
            if (string.IsNullOrWhiteSpace(s)) return double.NaN;
            s = s.Trim();
            // Only exactly one colon takes the minutes:seconds path. For example, "2:30" gives 2 *
            // 60 + 30 = 150. "1:2:3" splits into three parts and then also fails the plain parse,
            // giving NaN.
            var colon = s.Split(':');
            if (colon.Length == 2 &&
                int.TryParse(colon[0], out var mm) &&
                double.TryParse(colon[1],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out var ss))
                return mm * 60.0 + ss;
            // A value with no colon, such as "150", is read as seconds directly. So is one whose
            // minutes part isn't an integer.
            return double.TryParse(s,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture,
                out var sec) ? sec : double.NaN;
        }

        private static bool ParsePassFailCombo(ComboBox combo)
        {
            // Prefers the selected item's content and falls back to typed text, for an editable
            // combo. Anything other than a case-insensitive "Pass", including no selection at all,
            // counts as Fail.
            var s = (combo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? combo.Text?.Trim();
            return string.Equals(s, "Pass", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Threshold override: the value in the box if there is one, otherwise false (the default applies).</summary>
        private static bool TryOverride(string? s, out double value)
        {
            // Reuses ParseDouble, so an override box that is blank or holds unparsable text leaves
            // the configured threshold in place instead of raising an error.
            value = ParseDouble(s);
            return !double.IsNaN(value);
        }

        /// <summary>
        /// Clears all eighteen KPIs: measured and threshold boxes are emptied and every tick is
        /// removed, so the next Compute starts from defaults only. ResultScore is untouched until
        /// OK.
        /// </summary>
        private void ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            T_Lcp_Measured.Clear(); T_Lcp_Thresh.Clear(); T_Lcp_Check.IsChecked = false;
            // Measured selectors are deselected (index -1). The threshold selectors go back to
            // their first entry rather than to no selection.
            T_Vitals_Measured.SelectedIndex = -1; T_Vitals_Thresh.SelectedIndex = 0; T_Vitals_Check.IsChecked = false;
            T_Mobile_Measured.SelectedIndex = -1; T_Mobile_Thresh.SelectedIndex = 0; T_Mobile_Check.IsChecked = false;

            T_DA_Measured.Clear();        T_DA_Thresh.Clear();        T_DA_Check.IsChecked = false;
            T_Indexed_Measured.Clear();   T_Indexed_Thresh.Clear();   T_Indexed_Check.IsChecked = false;
            T_Backlinks_Measured.Clear(); T_Backlinks_Thresh.Clear(); T_Backlinks_Check.IsChecked = false;

            E_Bounce_Measured.Clear();    E_Bounce_Thresh.Clear();    E_Bounce_Check.IsChecked = false;
            E_Session_Measured.Clear();   E_Session_Thresh.Clear();   E_Session_Check.IsChecked = false;
            E_PagesPer_Measured.Clear();  E_PagesPer_Thresh.Clear();  E_PagesPer_Check.IsChecked = false;
            E_Ctr_Measured.Clear();       E_Ctr_Thresh.Clear();       E_Ctr_Check.IsChecked = false;
            E_Returning_Measured.Clear(); E_Returning_Thresh.Clear(); E_Returning_Check.IsChecked = false;
            E_Scroll_Measured.Clear();    E_Scroll_Thresh.Clear();    E_Scroll_Check.IsChecked = false;

            C_CR_Measured.Clear();    C_CR_Thresh.Clear();    C_CR_Check.IsChecked = false;
            C_Total_Measured.Clear(); C_Total_Thresh.Clear(); C_Total_Check.IsChecked = false;
            C_CPA_Measured.Clear();   C_CPA_Thresh.Clear();   C_CPA_Check.IsChecked = false;
            C_AOV_Measured.Clear();   C_AOV_Thresh.Clear();   C_AOV_Check.IsChecked = false;
            C_ROI_Measured.Clear();   C_ROI_Thresh.Clear();   C_ROI_Check.IsChecked = false;
            C_LTV_Measured.Clear();   C_LTV_Thresh.Clear();   C_LTV_Check.IsChecked = false;
        }

        /// <summary>
        /// Each KPI follows the same steps: parse the measured value, start from the configured
        /// threshold, replace it if the override box parses, then tick only when the measured value
        /// is a number and meets the comparison. The results are only shown in the check boxes; the
        /// score itself is built in OK.
        /// </summary>
        private void ComputeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Technical — LCP: measured seconds must be below the threshold (default from config; override per box).
            var lcpVal = ParseDouble(T_Lcp_Measured.Text);
            var lcpThresh = UrlScoreThresholds.LcpSeconds;
            if (TryOverride(T_Lcp_Thresh.Text, out var o1)) lcpThresh = o1;
            // The comparison is strict, so a value equal to the threshold fails. With an override
            // of "2.5", a measured "2.4" is ticked but "2.5" is not.
            T_Lcp_Check.IsChecked = !double.IsNaN(lcpVal) && lcpVal < lcpThresh;

            // CWV + Mobile — ordinal Pass/Fail selectors; "met" = the two agree.
            var v = ParsePassFailCombo(T_Vitals_Measured); var vt = ParsePassFailCombo(T_Vitals_Thresh);
            T_Vitals_Check.IsChecked = v == vt;
            var m = ParsePassFailCombo(T_Mobile_Measured); var mt = ParsePassFailCombo(T_Mobile_Thresh);
            T_Mobile_Check.IsChecked = m == mt;

            // Traffic — domain authority, indexed pages and referring domains must reach their minimum.
            var da = ParseDouble(T_DA_Measured.Text);
            var daThresh = UrlScoreThresholds.DomainAuthorityMin;
            if (TryOverride(T_DA_Thresh.Text, out var o2)) daThresh = o2;
            // Minimum checks use >=, so reaching the threshold exactly counts as met, unlike LCP.
            T_DA_Check.IsChecked = !double.IsNaN(da) && da >= daThresh;

            var idx = ParseDouble(T_Indexed_Measured.Text);
            var idxThresh = UrlScoreThresholds.IndexedPagesMin;
            if (TryOverride(T_Indexed_Thresh.Text, out var o3)) idxThresh = o3;
            T_Indexed_Check.IsChecked = !double.IsNaN(idx) && idx >= idxThresh;

            var rd = ParseDouble(T_Backlinks_Measured.Text);
            var rdThresh = UrlScoreThresholds.RefDomainsMin;
            if (TryOverride(T_Backlinks_Thresh.Text, out var o4)) rdThresh = o4;
            T_Backlinks_Check.IsChecked = !double.IsNaN(rd) && rd >= rdThresh;

            // Engagement — bounce at most its maximum (lower is better); session, pages/session,
            // CTR, returning visitors and 75%-depth scroll at least their minimum.
            var bounce = ParseDouble(E_Bounce_Measured.Text);
            var bounceThresh = UrlScoreThresholds.BounceRateMaxPct;
            if (TryOverride(E_Bounce_Thresh.Text, out var o5)) bounceThresh = o5;
            // Bounce is the only engagement KPI where lower is better. The check is inclusive, so
            // 40 against a threshold of 40 is met.
            E_Bounce_Check.IsChecked = !double.IsNaN(bounce) && bounce <= bounceThresh;

            var sess = ParseTimeToSeconds(E_Session_Measured.Text);
            var sessThresh = UrlScoreThresholds.SessionDurationMinSec;
            // Parsed with the time parser instead of TryOverride so the override may be written as
            // minutes:seconds. For example, a threshold of "1:30" becomes 90, and a measured "95"
            // is then met.
            var sessOverride = ParseTimeToSeconds(E_Session_Thresh.Text);
            if (!double.IsNaN(sessOverride)) sessThresh = sessOverride;
            E_Session_Check.IsChecked = !double.IsNaN(sess) && sess >= sessThresh;

            var pages = ParseDouble(E_PagesPer_Measured.Text);
            var pagesThresh = UrlScoreThresholds.PagesPerSessionMin;
            if (TryOverride(E_PagesPer_Thresh.Text, out var o7)) pagesThresh = o7;
            E_PagesPer_Check.IsChecked = !double.IsNaN(pages) && pages >= pagesThresh;

            var ctr = ParseDouble(E_Ctr_Measured.Text);
            var ctrThresh = UrlScoreThresholds.CtrMinPct;
            if (TryOverride(E_Ctr_Thresh.Text, out var o8)) ctrThresh = o8;
            E_Ctr_Check.IsChecked = !double.IsNaN(ctr) && ctr >= ctrThresh;

            var ret = ParseDouble(E_Returning_Measured.Text);
            var retThresh = UrlScoreThresholds.ReturningVisitorsMinPct;
            if (TryOverride(E_Returning_Thresh.Text, out var o9)) retThresh = o9;
            E_Returning_Check.IsChecked = !double.IsNaN(ret) && ret >= retThresh;

            var scroll = ParseDouble(E_Scroll_Measured.Text);
            var scrollThresh = UrlScoreThresholds.ScrollDepth75MinPct;
            if (TryOverride(E_Scroll_Thresh.Text, out var o10)) scrollThresh = o10;
            E_Scroll_Check.IsChecked = !double.IsNaN(scroll) && scroll >= scrollThresh;

            // Conversions — CPA at most its maximum; CR, total, AOV, ROI and LTV at least their minimum.
            var cr = ParseDouble(C_CR_Measured.Text);
            var crThresh = UrlScoreThresholds.ConversionRateMinPct;
            if (TryOverride(C_CR_Thresh.Text, out var o11)) crThresh = o11;
            C_CR_Check.IsChecked = !double.IsNaN(cr) && cr >= crThresh;

            var ct = ParseDouble(C_Total_Measured.Text);
            var ctThresh = UrlScoreThresholds.TotalConversionsMin;
            if (TryOverride(C_Total_Thresh.Text, out var o12)) ctThresh = o12;
            C_Total_Check.IsChecked = !double.IsNaN(ct) && ct >= ctThresh;

            var cpa = ParseDouble(C_CPA_Measured.Text);
            var cpaThresh = UrlScoreThresholds.CpaMax;
            if (TryOverride(C_CPA_Thresh.Text, out var o13)) cpaThresh = o13;
            // CPA is the only conversion KPI checked against a maximum, and the check is inclusive
            // like bounce.
            C_CPA_Check.IsChecked = !double.IsNaN(cpa) && cpa <= cpaThresh;

            var aov = ParseDouble(C_AOV_Measured.Text);
            var aovThresh = UrlScoreThresholds.AovMin;
            if (TryOverride(C_AOV_Thresh.Text, out var o14)) aovThresh = o14;
            C_AOV_Check.IsChecked = !double.IsNaN(aov) && aov >= aovThresh;

            var roi = ParseDouble(C_ROI_Measured.Text);
            var roiThresh = UrlScoreThresholds.RoiMinPct;
            if (TryOverride(C_ROI_Thresh.Text, out var o15)) roiThresh = o15;
            C_ROI_Check.IsChecked = !double.IsNaN(roi) && roi >= roiThresh;

            var ltv = ParseDouble(C_LTV_Measured.Text);
            var ltvThresh = UrlScoreThresholds.LtvMin;
            if (TryOverride(C_LTV_Thresh.Text, out var o16)) ltvThresh = o16;
            C_LTV_Check.IsChecked = !double.IsNaN(ltv) && ltv >= ltvThresh;
        }

        /// <summary>
        /// The arguments are positional, so their order here decides which tick feeds which
        /// position of each group passed to UrlScore.CharFromBits. Reordering them changes the
        /// resulting score.
        /// </summary>
        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // Technical group: LCP, Core Web Vitals, mobile, domain authority, indexed pages,
            // referring domains.
            var s1 = UrlScore.CharFromBits(
                T_Lcp_Check.IsChecked == true,
                T_Vitals_Check.IsChecked == true,
                T_Mobile_Check.IsChecked == true,
                T_DA_Check.IsChecked == true,
                T_Indexed_Check.IsChecked == true,
                T_Backlinks_Check.IsChecked == true);
            // Engagement group, in the same order as the Compute checks.
            var s2 = UrlScore.CharFromBits(
                E_Bounce_Check.IsChecked == true,
                E_Session_Check.IsChecked == true,
                E_PagesPer_Check.IsChecked == true,
                E_Ctr_Check.IsChecked == true,
                E_Returning_Check.IsChecked == true,
                E_Scroll_Check.IsChecked == true);
            // Conversion group, in the same order as the Compute checks.
            var s3 = UrlScore.CharFromBits(
                C_CR_Check.IsChecked == true,
                C_Total_Check.IsChecked == true,
                C_CPA_Check.IsChecked == true,
                C_AOV_Check.IsChecked == true,
                C_ROI_Check.IsChecked == true,
                C_LTV_Check.IsChecked == true);
            // ResultScore is assigned before DialogResult, so it is already set when ShowDialog
            // returns true to the caller.
            ResultScore = new UrlScore(s1, s2, s3);
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // ResultScore is left as it was, normally the default, so a caller should check the
            // false dialog result rather than the score.
            DialogResult = false;
            Close();
        }
    }
}
