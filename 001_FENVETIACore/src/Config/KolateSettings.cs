namespace FENVETIA.Core.Config
{
    /// <summary>
    /// Program-wide settings. Language is a two-letter code; "HE" lays out right to left.
    /// </summary>
    public static class KolateSettings
    {
        public static string Language { get; set; } = "EN";
    }
}
