/*
 * Builds example studies from synthetic logs. Each generator computes readings step by step from
 * triangle waves, first-order lags, door-opening dips and Gaussian noise, then rounds them to a
 * display step. The results are wrapped through StudyImporter.Make, so they get the same name
 * guessing and profile as imported files. Afterwards the generators overwrite position, location,
 * group and notes with fixed values. Make(id) picks the generator, seeds the noise from the id,
 * and ends by asking StudyAnalyzer for suggested comparisons.
 */
namespace FENVETIA.Core.DataCollation
{
    /// <summary>Ready-made studies for the sample menu: logs from different days of the same instrument,
    /// or a whole study folder compared at once.</summary>
    public static class StudySamples
    {
        /// <summary>
        /// Make switches on the id; the title and blurb are for the menu, and the title also names
        /// the study.
        /// </summary>
        public static IReadOnlyList<(string id, string title, string blurb)> List { get; } = new[]
        {
            ("freezer", "Freezer without a fan: top vs bottom",
                "Two probes in a -20 °C freezer for 3 days. Probe settling, compressor cycles, and how far apart the top and bottom shelves are."),
            ("incubators", "Two CO₂ incubators compared",
                "Temperature, CO₂ and humidity in two incubators on the same day. Door openings, recovery times, a probe warming up and one incubator reading low."),
            ("fridge", "A fridge over a weekend",
                "One probe, 60 hours. Compressor cycling, door openings, one door left open, time in range and mean kinetic temperature."),
        };

        /// <summary>
        /// This is the common start time for the examples and also each study's created, modified
        /// and imported time.
        /// </summary>
        static readonly DateTime Day = new DateTime(2026, 10, 12, 9, 0, 0);

        public static Study Make(string id)
        {
            // The seed depends only on the id's length, so each example draws the same noise every
            // time: "freezer" gives 27 + 7·11 = 104.
            var rnd = new Random(27 + id.Length * 11);
            // Box–Muller transform giving a standard normal value. u1 is taken as 1 - NextDouble
            // so it lies in (0, 1] and the logarithm never sees zero.
            double N() { double u1 = 1 - rnd.NextDouble(), u2 = rnd.NextDouble(); return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2); }
            // The title is looked up in List with First, which throws for any id not listed there.
            var st = new Study { Name = "Example - " + List.First(x => x.id == id).title, Author = "Dratano example", Created = Day, Modified = Day };
            switch (id)
            {
                case "freezer":
                    st.Purpose = "Is a -20 °C freezer without a fan even from top to bottom, and does it hold its set-point?";
                    st.Datasets.Add(Freezer(N));
                    break;
                case "incubators":
                    st.Purpose = "Do incubators A and B hold 37 °C and 5 % CO₂, and how long do they take to recover after the door is opened?";
                    st.Datasets.Add(Incubator(N, "Incubator A - room B4.12", "B4.12", 5.00, 93.5, new[] { 2.5, 6, 10.4 }, false, Day));
                    // Incubator B gets a lower CO₂ level, a warm-up from a cold start, and a start
                    // 20 minutes after A.
                    st.Datasets.Add(Incubator(N, "Incubator B - room B4.14", "B4.14", 4.28, 95.0, new[] { 4.1, 8.7 }, true, Day.AddMinutes(20)));
                    break;
                case "fridge":
                    st.Purpose = "Did the fridge keep its contents between 2 and 8 °C over the weekend?";
                    st.Datasets.Add(Fridge(N));
                    break;
                default: throw new ArgumentException("Unknown example: " + id);
            }
            // Every dataset is marked as an example here, and comparisons are suggested only once
            // all datasets are in.
            foreach (var d in st.Datasets) { d.SourceKind = "example"; d.Imported = Day; }
            st.Comparisons = StudyAnalyzer.SuggestComparisons(st);
            return st;
        }

        /// <summary>
        /// Snaps each value to the nearest multiple of step, then to 4 decimals to drop
        /// floating-point residue: 18.06 with step 0.1 becomes 18.1.
        /// </summary>
        static double[] Round(double[] v, double step) => v.Select(x => Math.Round(x / step) * step).Select(x => Math.Round(x, 4)).ToArray();

        static Dataset Freezer(Func<double> g)
        {
            double dt = 10;                         // seconds between rows, 3 days
            // 3 days at 10 s per row gives 25 920 rows.
            int n = (int)(3 * 86400 / dt);
            double[] top = new double[n], bottom = new double[n];
            // Both probes start near room temperature, so the early rows show them cooling down
            // into the freezer range.
            double sTop = 18.0, sBot = 19.5;        // state, differential settling lag applied separately
            for (int i = 0; i < n; i++)
            {
                double t = i * dt;
                // Both drives follow an 1800 s triangle wave, with the bottom one shifted by 260
                // s. Below phase 0.4 the wave falls from +1 to -1, then rises back over the
                // remaining 0.6, so cooling is quicker than warming.
                double phase = (t % 1800) / 1800.0, phase2 = ((t + 260) % 1800) / 1800.0;
                double driveTop = -23.6 + 2.55 * (phase < 0.4 ? 1 - phase / 0.4 * 2 : -1 + (phase - 0.4) / 0.6 * 2);
                double driveBot = -18.4 + 1.4 * (phase2 < 0.4 ? 1 - phase2 / 0.4 * 2 : -1 + (phase2 - 0.4) / 0.6 * 2) + 0.12 * t / 86400; // bottom half warmer, slow drift
                // First-order lag: each step moves the state 1 - exp(-dt/tau) of the way to the
                // drive. That is about 0.069 for the top (tau 140 s) and 0.024 for the bottom (tau
                // 420 s), so the bottom probe follows more slowly and swings less.
                sTop += (driveTop - sTop) * (1 - Math.Exp(-dt / 140));
                sBot += (driveBot - sBot) * (1 - Math.Exp(-dt / 420));
                // warming towards 20 °C at the very end of the log, slower for the bottom probe
                double settle(double age, double tau, double amp) => age > 0 ? amp * (1 - Math.Exp(-age / tau)) : 0;
                // Settling starts at 259 050 s and the last row is at 259 190 s, so only the final
                // 140 s are affected.
                double age = t - 259050;
                // The settle amplitude is 20 minus the current state, so as age grows the reading
                // approaches 20 °C. Noise has a standard deviation of 0.04.
                top[i] = sTop + settle(age, 90, 20 - sTop) + 0.04 * g();
                bottom[i] = sBot + settle(age, 120, 20 - sBot) + 0.04 * g();
            }
            // Make reads a -20 °C set-point and the freezer profile from the name "Freezer -20 °C
            // - example" and replaces the series name passed in with that tidied name.
            var d = StudyImporter.Make(Series("Freezer_Minus20 - example", dt, n,
                ("Temperature 1", "°C", Quantity.Temperature, Round(top, 0.1)),
                ("Temperature 2", "°C", Quantity.Temperature, Round(bottom, 0.1))), "Freezer -20 °C - example", "example",
                new List<string> { "Example log: no fan in this freezer (moisture and ice would stop it); probe 1 top section, probe 2 bottom section" });
            // Positions are set by hand because the channel names hold no position words.
            d.Channels[0].Position = "top"; d.Channels[1].Position = "bottom";
            d.Location = "Cold room 2"; d.Group = "Freezer F-07";
            d.Notes = "No fan in this freezer: moisture and ice would kill it. With a working fan the temperature would be even all over.";
            return d;
        }

        static Dataset Incubator(Func<double> g, string name, string room, double co2Level, double rhLevel, double[] doorsH, bool warmUp, DateTime start)
        {
            double dt = 60;
            // 16 hours at one row per minute gives 960 rows.
            int n = (int)(16 * 3600 / dt);
            var temp = new double[n]; var co2 = new double[n]; var rh = new double[n];
            // With warm-up, the chamber starts at 21.5 °C, 0 % CO₂ and 50 % RH and relaxes towards
            // its targets; otherwise it sits on them from the first row.
            double T0 = warmUp ? 21.5 : 37.0, C0 = warmUp ? 0 : co2Level, R0 = warmUp ? 50.0 : rhLevel;
            double TT = T0, TC = C0, TR = R0;
            for (int i = 0; i < n; i++)
            {
                double h = i * dt / 3600.0;
                // The CO₂ target creeps up 0.01 per hour. The RH target rises 0.15 per hour for
                // the first 10 hours only, ending 1.5 higher.
                double targetT = 37.0, targetC = co2Level + 0.01 * h, targetRh = rhLevel + 0.15 * Math.Min(h, 10);
                if (warmUp)
                {
                    TT += (targetT - TT) * (1 - Math.Exp(-dt / 1500));
                    TC += (targetC - TC) * (1 - Math.Exp(-dt / 900));
                    double cold = Math.Max(0, 37.0 - TT);
                    // For the first 0.35 h (21 minutes), RH aims 9 above target; after that it
                    // aims 2.2 lower for each degree the chamber is still below 37 °C.
                    double targetR = targetRh + (h < 0.35 ? 9 : -2.2 * cold);           // wet at first, then dry while still cold
                    TR += (targetR - TR) * (1 - Math.Exp(-dt / 400));
                }
                else { TT = targetT; TC = targetC; TR = targetRh; }
                double T = TT, C = TC, R = TR;
                foreach (var door in doorsH)
                {
                    // dm is the number of minutes since this opening. Within the first minute the
                    // dips grow linearly and reach full size at dm = 1, where the exponential
                    // recovery starts from the same value, so there is no jump. Overlapping
                    // openings add up.
                    double dm = (h - door) * 60;
                    if (dm < 0) continue;
                    if (dm < 1) { T -= 3.2 * dm; C -= (co2Level - 0.4) * dm; R -= 62 * dm; }           // door fully open for a minute
                    else
                    {
                        T -= 3.2 * Math.Exp(-(dm - 1) / 4.5);
                        C -= (co2Level - 0.4) * Math.Exp(-(dm - 1) / 1.6);                              // CO₂ climbs back about 3 times faster
                        R -= 62 * Math.Exp(-(dm - 1) / 4.8);
                    }
                }
                // Noise standard deviations are 0.012 °C, 0.03 % CO₂ and 0.05 % RH.
                temp[i] = T + 0.012 * g(); co2[i] = C + 0.03 * g(); rh[i] = R + 0.05 * g();
            }
            var d = StudyImporter.Make(Series(name, dt, n,
                ("RH", "%", Quantity.Humidity, Round(rh, 0.01)),
                ("T", "°C", Quantity.Temperature, Round(temp, 0.01)),
                ("CO2", "%", Quantity.Gas, Round(co2, 0.001)), start), name, "example",
                new List<string> { "Example log (Vaisala MI70 style: RH, T, CO2 every minute)" });
            // The group is the first two words of the name, such as "Incubator A". The instrument
            // is overwritten because Make's guess from a name without "CO2" is plain "Incubator".
            d.Location = room; d.Group = name.Split(' ')[0] + " " + name.Split(' ')[1]; d.Instrument = "CO₂ incubator";
            d.Notes = "Set-points: " + "37.0 °C, 5.0 % CO₂. Humidity is not controlled (water tray); it is usually over 90 %. Dips are door openings.";
            return d;
        }

        static Dataset Fridge(Func<double> g)
        {
            double dt = 60;
            // 60 hours at one row per minute gives 3600 rows.
            int n = (int)(60 * 3600 / dt);
            var temp = new double[n];
            double[] doors = { 0.6, 1.9, 3.3, 6.1, 7.7, 26.0, 49.5, 51.2, 53.8 };
            for (int i = 0; i < n; i++)
            {
                double t = i * dt, h = t / 3600;
                double ph = (t % 1500) / 1500.0;
                // Triangle wave of ±0.8 °C around 4.6 °C with a 1500 s period, falling over the
                // first 35 % of each period.
                double baseT = 4.6 + 0.8 * (ph < 0.35 ? 1 - ph / 0.35 * 2 : -1 + (ph - 0.35) / 0.65 * 2);
                foreach (var door in doors)
                {
                    double dm = (h - door) * 60;
                    if (dm < 0) continue;
                    // Each door adds up to 4 °C, reached linearly in its first minute and then
                    // decaying with a 4-minute time constant.
                    baseT += dm < 1 ? 4.0 * dm : 4.0 * Math.Exp(-(dm - 1) / 4.0);
                }
                double dr = (h - 29) * 60;                                     // door left open for 25 minutes
                // The rise approaches 5.5 °C with a 7-minute constant. After 25 minutes it reaches
                // 5.5 × (1 - e^(-25/7)) ≈ 5.35, then decays from that value with a 9-minute
                // constant, so the curve stays continuous.
                if (dr >= 0 && dr < 25) baseT += 5.5 * (1 - Math.Exp(-dr / 7));
                else if (dr >= 25) baseT += 5.5 * (1 - Math.Exp(-25.0 / 7)) * Math.Exp(-(dr - 25) / 9);
                temp[i] = baseT + 0.04 * g();
            }
            var d = StudyImporter.Make(Series("Fridge - example", dt, n,
                ("Temperature", "°C", Quantity.Temperature, Round(temp, 0.1))), "Reagent fridge R-3 - weekend - example", "example",
                new List<string> { "Example log: one probe in a glycerol bottle, middle shelf" });
            d.Channels[0].Position = "middle shelf";
            d.Location = "Lab 3.21"; d.Group = "Fridge R-3";
            return d;
        }

        /// <summary>
        /// This overload serves the one- and two-channel logs, which all start at Day.
        /// </summary>
        static LabSeries Series(string source, double dt, int n, params (string name, string unit, Quantity q, double[] v)[] ch) => Series(source, dt, n, ch, Day);

        /// <summary>
        /// This three-channel overload takes its own start, so Incubator B can begin later.
        /// </summary>
        static LabSeries Series(string source, double dt, int n, (string name, string unit, Quantity q, double[] v) a, (string name, string unit, Quantity q, double[] v) b, (string name, string unit, Quantity q, double[] v) c, DateTime start) =>
            Series(source, dt, n, new[] { a, b, c }, start);

        static LabSeries Series(string source, double dt, int n, (string name, string unit, Quantity q, double[] v)[] ch, DateTime start)
        {
            // Timestamps are evenly spaced dt seconds apart from start, and index i of each
            // channel array belongs to timestamp i.
            var s = new LabSeries { Source = source, T = Enumerable.Range(0, n).Select(i => start.AddSeconds(i * dt)).ToArray() };
            foreach (var c in ch) s.Channels.Add(new LabChannel { Name = c.name, Unit = c.unit, Quantity = c.q, V = c.v });
            return s;
        }
    }
}
