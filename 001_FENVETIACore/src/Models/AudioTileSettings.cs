/*
 * Holds one tile's sound settings as plain properties with defaults, and turns them into and out
 * of JSON with Newtonsoft. Clone makes its copy by writing the object to JSON and reading it back.
 * FromJson builds the object with its constructor and then sets only the keys found in the JSON,
 * so any key that is absent keeps the default shown here. After reading, it puts back any list
 * that the JSON set to null, so callers can go through points and sections without checking for
 * null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FENVETIA.Core.Models
{
    /// <summary>
    /// Per-tile sound settings: level, the baked effect chain (fades, trim, EQ, filters,
    /// compressor, polarity/delay) and the tile's adjustment points and sections. Stored as JSON in
    /// AudioTileState.SettingsJson, the AudioTileSettings table and presets.json. Defaults match
    /// the audio engine's track defaults.
    /// </summary>
    public sealed class AudioTileSettings
    {
        public sealed class AdjustmentPoint
        {
            public double PositionMs { get; set; }
            public string Note { get; set; } = "";
        }

        /// <summary>A class, so windows can keep a section in a set by reference.</summary>
        public sealed class SectionMark
        {
            public double StartMs { get; set; }
            public double EndMs { get; set; }
            public string Name { get; set; } = "";
            public string Colour { get; set; } = "";
        }

        public int Version { get; set; } = 1;

        public float Volume { get; set; } = 1f;
        public float GainDb { get; set; }
        public float Pan { get; set; }
        public float Headroom { get; set; } = 0.71f;
        public bool LimiterEnabled { get; set; } = true;
        public float LimiterDrive { get; set; } = 1f;
        public bool NormalizeEnabled { get; set; }
        public float NormalizeTargetPeak { get; set; } = 0.9f;

        public int OffsetMs { get; set; }
        public int FadeInMs { get; set; }
        public int FadeOutMs { get; set; }
        public int TrimStartMs { get; set; }
        public int TrimEndMs { get; set; }

        public bool EqEnabled { get; set; }
        public float EqLowDb { get; set; }
        public float EqLowFreq { get; set; } = 200f;
        public float EqLowQ { get; set; } = 0.7071f;
        public float EqMidDb { get; set; }
        public float EqMidFreq { get; set; } = 1000f;
        public float EqMidQ { get; set; } = 0.8f;
        public float EqHighDb { get; set; }
        public float EqHighFreq { get; set; } = 4000f;
        public float EqHighQ { get; set; } = 0.7071f;
        public bool HpEnabled { get; set; }
        public float HpFreq { get; set; } = 80f;
        public float HpQ { get; set; } = 0.7071f;
        public bool LpEnabled { get; set; }
        public float LpFreq { get; set; } = 12000f;
        public float LpQ { get; set; } = 0.7071f;

        public bool CompEnabled { get; set; }
        public float CompThresholdDb { get; set; } = -18f;
        public float CompRatio { get; set; } = 2f;
        public float CompAttackMs { get; set; } = 10f;
        public float CompReleaseMs { get; set; } = 120f;
        public float CompMakeupDb { get; set; }

        public bool InvertPolarity { get; set; }
        public float PhaseDelaySamples { get; set; }
        public bool Mute { get; set; }
        public bool Solo { get; set; }

        public List<AdjustmentPoint> AdjustmentPoints { get; set; } = new();
        /// <summary>
        /// This value is stored beside the points, but nothing in this class limits the length of
        /// AdjustmentPoints to it.
        /// </summary>
        public int MaxPointButtons { get; set; } = 24;
        public List<SectionMark> Sections { get; set; } = new();

        /// <summary>A deep copy: points and sections are new objects.</summary>
        public AudioTileSettings Clone() => FromJson(ToJson());

        /// <summary>
        /// With the default Newtonsoft settings, every public property, nested lists included, is
        /// written under its C# name.
        /// </summary>
        public string ToJson() => JsonConvert.SerializeObject(this);

        /// <summary>Blank or unreadable JSON gives the defaults.</summary>
        public static AudioTileSettings FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new AudioTileSettings();
            try
            {
                // The JSON text "null" deserialises to null, so a fresh default object takes its
                // place.
                var s = JsonConvert.DeserializeObject<AudioTileSettings>(json) ?? new AudioTileSettings();
                // An explicit null in the JSON overwrites the list made by the initializer, so
                // both lists are set to empty again here.
                s.AdjustmentPoints ??= new();
                s.Sections ??= new();
                return s;
            }
            catch (JsonException) { return new AudioTileSettings(); }
        }
    }
}
