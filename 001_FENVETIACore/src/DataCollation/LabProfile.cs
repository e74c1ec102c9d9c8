/*
 * Defines the instrument types a log can be analysed as, and picks one from the data. Each
 * LabProfile holds display text, a kind, its main quantity, default limits per quantity and four
 * tuning thresholds. LabProfiles keeps one shared static instance per instrument, a lookup by id,
 * and Suggest, which reads a series' channel quantities and the spread of its temperatures to
 * return a profile together with a short phrase giving the reason. Because the profiles are
 * shared, LimitsFor hands out copies of their limits rather than the stored objects.
 */
#nullable disable
namespace FENVETIA.Core.DataCollation
{
    public sealed class LabProfile
    {
        public string Id = "";
        public string Name = "";
        public string Badge = "";
        public string Blurb = "";
        public string Checks = "";
        public ProfileKind Kind;
        public Quantity Main = Quantity.Other;
        public System.Collections.Generic.Dictionary<Quantity, ChannelLimits> Defaults = new System.Collections.Generic.Dictionary<Quantity, ChannelLimits>();
        /// <summary>
        /// Baseline thresholds that profiles below override one by one; General keeps all four.
        /// </summary>
        public double MinExcursionSec = 60;
        public double RecoveryLimitMin = 15;
        public double HoldTolerance = 0.5;
        public double StabilityPct = 1;
        public override string ToString() => Name;
        /// <summary>
        /// A Clone is returned so a caller can adjust limits without altering the shared static
        /// profile. A quantity with no default gets empty limits, for which HasRange is false and
        /// Inside accepts every value.
        /// </summary>
        public ChannelLimits LimitsFor(Quantity q) => Defaults.TryGetValue(q, out var l) ? l.Clone() : new ChannelLimits();
    }
    public static class LabProfiles
    {
        /// <summary>
        /// The match ignores case, so "PCR" finds the thermal cycler; an unknown id returns null.
        /// </summary>
        public static LabProfile ById(string id) => System.Linq.Enumerable.FirstOrDefault(All, p => string.Equals(p.Id, id, System.StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Order of the checks sets priority: any speed channel wins outright, then any gas
        /// channel. Flow or pressure, and then light, count only when there is no temperature
        /// channel. Otherwise the values of all temperature channels are pooled and classified.
        /// </summary>
        public static (LabProfile p, string why) Suggest(LabSeries s)
        {
            var temps = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(s.Channels, c => c.Quantity == Quantity.Temperature));
            if (System.Linq.Enumerable.Any(s.Channels, c => c.Quantity == Quantity.Speed)) return (Centrifuge, "a speed (rpm) channel");
            if (System.Linq.Enumerable.Any(s.Channels, c => c.Quantity == Quantity.Gas)) return (Incubator, "a CO₂ / gas channel");
            if (System.Linq.Enumerable.Any(s.Channels, c => c.Quantity == Quantity.Flow || c.Quantity == Quantity.Pressure) && temps.Count == 0) return (Pump, "flow or pressure channels");
            if (System.Linq.Enumerable.Any(s.Channels, c => c.Quantity == Quantity.Light) && temps.Count == 0) return (Light, "a light-output channel");
            if (temps.Count > 0)
            {
                // NaN marks missing readings in a LabChannel, so these are dropped before the
                // percentiles are taken; if nothing is left, the code falls through to General.
                var vals = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany(temps, c => c.V), x => !System.Double.IsNaN(x)));
                if (vals.Length > 0)
                {
                    double med = LabSignal.Percentile(vals, 50), hi = LabSignal.Percentile(vals, 99.5), lo = LabSignal.Percentile(vals, 0.5);
                    // The cycler test runs before the median bands because a cycling log can have
                    // an incubator-like median. A run holding at 4 °C and cycling between 60 and
                    // 95 °C gives lo near 4 and hi near 95, so it is a thermal cycler whatever its
                    // median.
                    if (hi > 85 && lo < 40) return (ThermalCycler, $"temperatures stepping between {lo:0} and {hi:0} °C");
                    // The bands leave gaps: a median of -5, 20 or 50 °C matches none and falls to
                    // General. A median of exactly -60 fails the first test and lands in Freezer.
                    if (med < -60) return (UltraLow, $"a typical temperature of {med:0} °C");
                    if (med < -8) return (Freezer, $"a typical temperature of {med:0} °C");
                    // Fridge also takes medians between -1 and 2 °C, below its own lower limit of
                    // 2.
                    if (med > -1 && med < 12) return (Fridge, $"a typical temperature of {med:0.0} °C");
                    // An incubator is suggested on temperature alone, even without a gas channel.
                    if (med > 30 && med < 45) return (Incubator, $"a typical temperature of {med:0.0} °C");
                }
            }
            // Also reached when every temperature channel holds only NaN.
            return (General, "no instrument-specific pattern");
        }
        /// <summary>
        /// General sets no Main (it stays Other) and no Defaults, so channels have no limits until
        /// the user adds them.
        /// </summary>
        public static readonly LabProfile General = new LabProfile
        {
            Id = "general", Name = "Any logger (general)", Badge = "LOG", Kind = ProfileKind.General,
            Blurb = "Every channel: range, steadiness, trend, steps, gaps. Add limits to see time in range and excursions.",
            Checks = "Holds and steps, time in range (when limits are set), excursions, drift per hour, logger gaps"
        };
        /// <summary>
        /// No Defaults here, and HoldTolerance repeats the baseline of 0.5.
        /// </summary>
        public static readonly LabProfile ThermalCycler = new LabProfile
        {
            Id = "pcr", Name = "Thermal cycler (PCR) - probe pairs", Badge = "PCR", Kind = ProfileKind.ThermalCycler, Main = Quantity.Temperature,
            Blurb = "Two probes in thermal paste, moved pair by pair around the block: do the wells (and the Peltier cells under them) match at every hold?",
            Checks = "Runs, holds, probe seated or not, probe-to-probe difference at each hold, settling time",
            HoldTolerance = 0.5
        };
        public static readonly LabProfile Fridge = new LabProfile
        {
            Id = "fridge", Name = "Fridge / cold room (2 to 8 °C)", Badge = "2–8°", Kind = ProfileKind.ColdStorage, Main = Quantity.Temperature,
            Defaults = { [Quantity.Temperature] = new ChannelLimits { Low = 2, High = 8, Target = 5, Band = 1.5 } },
            Blurb = "Storage temperature: time in range, excursions, door openings and how quickly it recovers, mean kinetic temperature.",
            Checks = "Time in range, excursions (5 min or longer), door openings and recovery, compressor cycling, MKT, drift",
            MinExcursionSec = 300, RecoveryLimitMin = 15
        };
        public static readonly LabProfile Freezer = new LabProfile
        {
            Id = "freezer", Name = "Freezer (-20 °C)", Badge = "−20°", Kind = ProfileKind.ColdStorage, Main = Quantity.Temperature,
            Defaults = { [Quantity.Temperature] = new ChannelLimits { Low = -30, High = -15, Target = -20, Band = 4 } },
            Blurb = "Storage temperature: time in range, excursions, door openings, defrost cycles and recovery.",
            Checks = "Time in range, excursions (5 min or longer), door openings, regular defrost cycles, recovery, drift",
            MinExcursionSec = 300, RecoveryLimitMin = 30
        };
        public static readonly LabProfile UltraLow = new LabProfile
        {
            Id = "ult", Name = "Ultra-low freezer (-80 °C)", Badge = "−80°", Kind = ProfileKind.ColdStorage, Main = Quantity.Temperature,
            Defaults = { [Quantity.Temperature] = new ChannelLimits { Low = -90, High = -70, Target = -80, Band = 5 } },
            Blurb = "The alarm line is usually -70 °C: time in range, warm-ups, door openings and recovery time.",
            Checks = "Time in range, excursions above -70 °C, door openings and recovery, drift (a failing compressor shows as a slow rise)",
            MinExcursionSec = 300, RecoveryLimitMin = 45
        };
        public static readonly LabProfile Incubator = new LabProfile
        {
            Id = "incubator", Name = "Incubator (37 °C, CO₂)", Badge = "37°", Kind = ProfileKind.Incubator, Main = Quantity.Temperature,
            Defaults = { [Quantity.Temperature] = new ChannelLimits { Low = 36.5, High = 37.5, Target = 37, Band = 0.3 }, [Quantity.Gas] = new ChannelLimits { Low = 4.5, High = 5.5, Target = 5, Band = 0.3 }, [Quantity.Humidity] = new ChannelLimits { Low = 85, Target = 95, Band = 5 } },
            Blurb = "Temperature and CO₂ at their set-points, door openings and how long the chamber takes to recover.",
            Checks = "Time in range per channel, excursions, door openings, recovery time (temperature and CO₂), probe-to-probe uniformity, drift",
            MinExcursionSec = 120, RecoveryLimitMin = 15
        };
        public static readonly LabProfile Centrifuge = new LabProfile
        {
            Id = "centrifuge", Name = "Centrifuge run", Badge = "rpm", Kind = ProfileKind.Centrifuge, Main = Quantity.Speed,
            Defaults = { [Quantity.Temperature] = new ChannelLimits { Low = 2, High = 8, Target = 4, Band = 2 } },
            Blurb = "Each run: time to speed, speed held steady, braking time, and how much the chamber warmed.",
            Checks = "Runs, acceleration and braking times, speed stability during the hold, chamber temperature during the run",
            StabilityPct = 1, MinExcursionSec = 60
        };
        public static readonly LabProfile Light = new LabProfile
        {
            Id = "light", Name = "Light source (lamp / LED / laser)", Badge = "nm", Kind = ProfileKind.Light, Main = Quantity.Light,
            Blurb = "Output of a lamp or a light generator: warm-up time, steadiness after warm-up, drift and flicker.",
            Checks = "Warm-up time to within 1 % of the final output, stability (CV, peak to peak), drift per hour, dips",
            StabilityPct = 1
        };
        /// <summary>
        /// Pump and Light set no Defaults; Pump's StabilityPct is 5, against 1 elsewhere.
        /// </summary>
        public static readonly LabProfile Pump = new LabProfile
        {
            Id = "pump", Name = "Pump (flow / pressure)", Badge = "ml/min", Kind = ProfileKind.Pump, Main = Quantity.Flow,
            Blurb = "Delivered flow or pressure: steadiness, pulsation, drift and any stops.",
            Checks = "Mean level, variation (CV), pulsation (peak to peak in a minute), stops, drift",
            StabilityPct = 5
        };
        /// <summary>
        /// Static fields initialise in textual order, so All must stay below the profiles it lists
        /// or it would hold nulls. General sits last in the list.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<LabProfile> All { get; } = new[] { ThermalCycler, Incubator, Fridge, Freezer, UltraLow, Centrifuge, Light, Pump, General };
    }
}
