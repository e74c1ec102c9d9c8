using System;

namespace FENVETIA.UI.DataPlotter
{
    /// <summary>
    /// A saved dataset: its <c>Name</c> is what's shown in the Saved list,
    /// and its data lives in the file located at <c>File</c>.
    /// </summary>
    public sealed class SavedDataset
    {
        public string Name { get; set; } = "";
        public string File { get; set; } = "";
        public DateTime Saved { get; set; }

        /// <summary>
        /// This text is what the Saved list shows. HH gives 24-hour time, and an unset Saved prints
        /// as 0001-01-01 00:00.
        /// </summary>
        public override string ToString() => $"{Name}   ({Saved:yyyy-MM-dd HH:mm})";
    }
}
