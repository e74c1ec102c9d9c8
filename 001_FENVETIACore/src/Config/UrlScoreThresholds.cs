namespace FENVETIA.Core.Config
{
    /// <summary>
    /// Default threshold per KPI for the URL score. A KPI is met when its measured value is below
    /// (LCP), at most (the *Max values) or at least (the *Min values) its threshold; each box in
    /// the score dialog may override its default.
    /// </summary>
    public static class UrlScoreThresholds
    {
        // Technical / traffic
        public const double LcpSeconds = 2.5;
        public const double DomainAuthorityMin = 30;
        public const double IndexedPagesMin = 100;
        public const double RefDomainsMin = 50;

        // Engagement
        public const double BounceRateMaxPct = 50;
        public const double SessionDurationMinSec = 120;
        public const double PagesPerSessionMin = 2;
        public const double CtrMinPct = 2;
        public const double ReturningVisitorsMinPct = 30;
        public const double ScrollDepth75MinPct = 25;

        // Conversions
        public const double ConversionRateMinPct = 2;
        public const double TotalConversionsMin = 10;
        public const double CpaMax = 50;
        public const double AovMin = 50;
        public const double RoiMinPct = 100;
        public const double LtvMin = 100;
    }
}
