namespace FENVETIA.UI.Config
{
    /// <summary>
    /// Shared default sizes used throughout the stage grid and container code.
    /// </summary>
    public static class ContainerDefaults
    {
        /// <summary>Default width of a new container in pixels.</summary>
        public const double DefaultWidth = 350.0;

        /// <summary>Minimum height of a new/inserted container in pixels.</summary>
        public const double MinHeight = 200.0;

        /// <summary>
        /// Extra pixels added to the ScrollViewer border to account for the
        /// container padding (5 px each side).
        /// </summary>
        public const double ScrollViewerPadding = 10.0;
    }
}
