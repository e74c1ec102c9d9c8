/*
 * Holds a saved benchmark result. A profile built without measurements reads as rating Medium and
 * Studio mode Static, with zero figures and empty strings for unrecorded times.
 */
namespace FENVETIA.UI.Services
{
    /// <summary>Saved result of the machine benchmark.</summary>
    public sealed class MachineProfile
    {
        public int Version { get; set; } = 1;
        public string Rating { get; set; } = "Medium";
        public string DefaultStudioMode { get; set; } = "Static";
        public double DspMegaSamplesPerSec { get; set; }
        public int LogicalProcessors { get; set; }
        public double TotalMemoryGb { get; set; }
        public int MaxSimultaneousChannels { get; set; }
        public string CalibratedUtc { get; set; } = "";
        public string ChannelDiagUtc { get; set; } = "";
    }
}
