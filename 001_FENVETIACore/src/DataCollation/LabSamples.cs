namespace FENVETIA.Core.DataCollation;

// Built-in examples of lab equipment logs: a tour of FENVETIA's data collation for people who have no log of their
// own to hand, or no lab at all. Each synthesises instrument behaviour typical of the item in question (door
// openings on a refrigerator, compressor duty cycling, spin-ups on a centrifuge, and so on) instead of drawing flat
// wiggly lines. Deterministic: the noise is seeded from the example's identity, so an example looks the same on
// every run.
public static class LabSamples
{
    /// <summary>
    /// Every example starts at this same fixed instant, so two runs of one example give identical
    /// time-stamps as well as identical values.
    /// </summary>
    public static readonly DateTime Start = new(2026, 11, 2, 8, 0, 0);

    /// <summary>
    /// Each Id here is a case of the switch in Make; the Name is only for display.
    /// </summary>
    public static IReadOnlyList<(string Id, string Name)> List { get; } =
        new (string Id, string Name)[]
        { ("pcr", "Thermal cycler - 3 probe pairs"), ("incubator", "Incubator - 24 h, two probes + CO₂"),
         ("fridge", "Fridge - 48 h with door openings"), ("freezer", "Freezer - 48 h with defrost cycles"),
         ("ult", "-80 °C freezer - 3 days, slowly warming"), ("centrifuge", "Centrifuge - 3 runs"),
         ("light", "Light source - 2 h from switch-on"), ("pump", "Peristaltic pump - 1 h") };

    public static LabSeries Make(string id)
    {
        // The seed depends only on the id's length, e.g. "pcr" gives 26 + 3 * 7 = 47, so ids of
        // equal length ("pcr" and "ult") draw the same noise sequence.
        var rnd = new Random(26 + id.Length * 7);
        // Box-Muller standard normal deviate; 1 - NextDouble() lies in (0, 1], so the logarithm
        // never sees zero.
        double Noise() => Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble());
        // Fridge: 4.5 ± 0.7 °C on a 1500 s cycle, one reading a minute for 48 h, seven openings of
        // 3 °C and a 25-minute one at hour 30 adding up to 5.5 °C. Freezer: a longDoorAt of -1
        // switches the long opening off, and the six 7 °C rises come every 8 h from hour 5 in the
        // defrost shape.
        return id switch
        {
            "pcr" => Pcr(Noise),
            "incubator" => Incubator(Noise),
            "fridge" => Cold(Noise, 4.5, 0.7, 1500, 48, 60, new double[] { 3.2, 7.5, 11, 26.4, 30, 33.9, 41.2 }, 30, 25, 3, 5.5,
                "Fridge"),
            "freezer" => Cold(Noise, -20.5, 0.6, 2700, 48, 60, new double[] { 5, 13, 21, 29, 37, 45 }, -1, 0, 7, 0, "Freezer",
                defrost: true),
            "ult" => Ult(Noise),
            "centrifuge" => Centrifuge(Noise),
            "light" => Light(Noise),
            "pump" => Pump(Noise),
            _ => throw new ArgumentException("Unknown example: " + id)
        };
    }

    /// <summary>
    /// Every caller passes channel arrays of exactly n values; T[i] is Start plus i * dt seconds.
    /// </summary>
    static LabSeries Build(string source, double dt, int n, params (string name, string unit, Quantity q, double[] v)[] ch)
    {
        var s = new LabSeries { Source = source, T = Enumerable.Range(0, n).Select(i => Start.AddSeconds(i * dt)).ToArray() };
        foreach (var (name, unit, q, v) in ch)
            s.Channels.Add(new LabChannel { Name = name, Unit = unit, Quantity = q, V = v.Select(x => Math.Round(x, 3)).ToArray() });
        return s;
    }

    // A thermal cycler runs a programme of plateaus (95/55/75, ending with a hold at 4), the block slews at a few
    // degrees a second, so the recorded curve is a staircase of plateaus joined by straight rate-limited ramps, not a
    // sine through every temperature. Three runs, each with two probes of different thermal lag.
    static LabSeries Pcr(Func<double> g)
    {
        const double dt = 2;
        // Plateau lengths in minutes; at dt = 2 s each lasts min * 30 samples, e.g. 3.5 min gives
        // 105.
        var program = new (double temp, double min)[] { (25, 3), (95, 3.5), (55, 4), (75, 4), (25, 4), (75, 4), (4, 6) };
        var t1 = new List<double>(); var t2 = new List<double>();
        void Idle(double minutes, double temp)
        { for (int i = 0; i < minutes * 60 / dt; i++) { t1.Add(temp + 0.05 * g()); t2.Add(temp + 0.1 + 0.05 * g()); } }
        void Run(double tau1, double tau2, double warm2)
        {
            // A run starts from the last probe-1 reading, or 22 when nothing has been logged, with
            // both probes equal to the block.
            double block = t1.Count > 0 ? t1[^1] : 22, s1 = block, s2 = block;
            foreach (var (target, min) in program)
                for (int i = 0; i < min * 60 / dt; i++)
                {
                    // At most 6 °C per 2 s sample, i.e. 3 °C/s, so 25 to 95 takes 12 samples.
                    block += Math.Clamp(target - block, -6, 6);       // the block's own slew, a few degrees a second
                    // With warm2 = 1.2 the offset is 1.68 °C at 95, 1.2 at 75 and 0.72 at 55; it
                    // vanishes as soon as the target drops below 50.
                    var actual = block + (target >= 50 ? warm2 * (block - 25) / 50 : 0);   // the second probe over-shoots the high plateaus by 1-2 °C
                    // Per-sample smoothing 1 - e^(-dt/tau): 0.22 for tau 8 s, 0.012 for tau 160 s,
                    // so the slow probe covers only about 73% of the way during the 210 s plateau
                    // at 95.
                    s1 += (block - s1) * (1 - Math.Exp(-dt / tau1));                       // a single-pole lag per probe
                    s2 += (actual - s2) * (1 - Math.Exp(-dt / tau2));
                    t1.Add(s1 + 0.04 * g()); t2.Add(s2 + 0.1 + 0.04 * g());
                }
        }
        // Runs in order: matched probes, a slow second probe, an overshooting second probe; each
        // Idle jumps straight to 22 with no ramp.
        Idle(5, 22); Run(8, 8, 0); Idle(12, 22); Run(8, 160, 0); Idle(12, 22); Run(8, 20, 1.2); Idle(5, 22);
        return Build("Example - thermal cycler probe pairs", dt, t1.Count, ("Temperature 1", "°C", Quantity.Temperature, t1.ToArray()), ("Temperature 2", "°C", Quantity.Temperature, t2.ToArray()));
    }

    // A refrigerator or freezer is a thermostatic compressor duty cycle around its setpoint; opening the door
    // raises the air temperature quickly and the compressor then pulls it back down, and one long opening shows a
    // larger, slower rise. With defrost the rises are the defrost heater's, slower and longer.
    // A display thermometer is read once a minute, so the door-open peak it shows is clipped by up to a minute.
    static LabSeries Cold(Func<double> g, double baseT, double cycleAmp, double cycleSec, double hours, double dt,
        double[] doors, double longDoorAt, double longDoorMin, double rise, double longRise, string title, bool defrost = false)
    {
        // 48 h at 60 s gives 2880 readings.
        int n = (int)(hours * 3600 / dt);
        var v = new double[n];
        for (int i = 0; i < n; i++)
        {
            double s = i * dt, hr = s / 3600;
            // The base line rises from -cycleAmp to +cycleAmp over the first 70% of each period
            // and falls back over the last 30%; for the fridge that is 1050 s up and 450 s down.
            double phase = (s % cycleSec) / cycleSec;
            double t = baseT + cycleAmp * (phase < 0.7 ? phase / 0.7 * 2 - 1 : 1 - (phase - 0.7) / 0.3 * 2);   // compressor on for 70%
            // Each opening adds a linear rise over 1.5 min, then an exponential tail with a 3.5
            // min constant; the defrost shape uses 15 and 6 min. Tails never reach zero and
            // overlapping ones add.
            foreach (double d in doors) { double m = (hr - d) * 60; if (defrost) { if (m >= 0 && m < 15) t += rise * m / 15; else if (m >= 15) t += rise * Math.Exp(-(m - 15) / 6); } else { if (m >= 0 && m < 1.5) t += rise * m / 1.5; else if (m >= 1.5) t += rise * Math.Exp(-(m - 1.5) / 3.5); } }
            // Only a positive longDoorAt enables this. The rise approaches longRise with an 8 min
            // constant and decays from where it stopped, so the curve stays continuous; the fridge
            // peaks at 5.5 × (1 - e^(-25/8)) ≈ 5.26 °C.
            if (longDoorAt > 0) { double m = (hr - longDoorAt) * 60; if (m >= 0 && m < longDoorMin) t += longRise * (1 - Math.Exp(-m / 8)); else if (m >= longDoorMin) t += longRise * (1 - Math.Exp(-longDoorMin / 8)) * Math.Exp(-(m - longDoorMin) / 6); }
            v[i] = t + 0.05 * g();
        }
        return Build("Example - " + title.ToLowerInvariant() + " log", dt, n, ("Temperature", "°C", Quantity.Temperature, v));
    }

    // A -80 °C freezer is slow: a slow swing of a few tenths of a degree, three lid openings each raising the cabinet
    // by several degrees before it recovers over tens of minutes, and the whole thing drifting upwards almost a
    // degree a day over three days.
    static LabSeries Ult(Func<double> g)
    {
        const double dt = 120;                                 // 2 min: a long-term logger, not a per-second one
        // Three days at 2 min gives 2160 readings.
        int n = (int)(3 * 24 * 3600 / dt);
        var v = new double[n];
        for (int i = 0; i < n; i++)
        {
            double hr = i * dt / 3600;
            // Drift 0.9 °C per 24 h; the swing's period is 2π × 2400 s ≈ 4.2 h.
            double t = -80.5 + 0.9 * hr / 24 + 0.4 * Math.Sin(i * dt / 2400.0);
            // Each lid opening adds 12 °C over 3 min, then decays with a 9 min constant.
            foreach (double d in new double[] { 9, 33.5, 57.2 }) { double m = (hr - d) * 60; if (m >= 0 && m < 3) t += 12 * m / 3; else if (m >= 3) t += 12 * Math.Exp(-(m - 3) / 9); }
            v[i] = t + 0.15 * g();
        }
        return Build("Example - ultra-low freezer log", dt, n, ("Cabinet temperature", "°C", Quantity.Temperature, v));
    }

    // CO2 incubators are not uniform: the bottom shelf runs a little cooler than the top, CO2 is held at 5%,
    // and opening the door cools the air by about a degree and drops the CO2 for a few minutes before it recovers.
    // 24 hours at 1-minute resolution, five door openings.
    static LabSeries Incubator(Func<double> g)
    {
        const double dt = 60; int n = (int)(86400 / dt);
        var top = new double[n]; var bottom = new double[n]; var co2 = new double[n];
        // back is the CO2 recovery constant in minutes; the opening at 13.4 h recovers slowest.
        var doors = new (double hr, double back)[] { (2, 6), (5.5, 7), (9.1, 7), (13.4, 22), (19.0, 7) };
        for (int i = 0; i < n; i++)
        {
            double hr = i * dt / 3600;
            double t = 37.0, b = 5.0;
            // Within the first minute temperature falls by up to 1.2 °C and CO2 by up to 2.4
            // points (5% to 2.6%); temperature then recovers with a 3 min constant and CO2 with
            // back.
            foreach (var (d, back) in doors) { double m = (hr - d) * 60; if (m >= 0 && m < 1) { t -= 1.2 * m; b -= 2.4 * m; } else if (m >= 1) { t -= 1.2 * Math.Exp(-(m - 1) / 3); b -= 2.4 * Math.Exp(-(m - 1) / back); } }
            top[i] = t + 0.04 * g(); bottom[i] = t - 0.15 + 0.04 * g(); co2[i] = b + 0.03 * g();
        }
        return Build("Example - CO₂ incubator log", dt, n, ("Temperature top shelf", "°C", Quantity.Temperature, top), ("Temperature bottom shelf", "°C", Quantity.Temperature, bottom), ("CO2", "%", Quantity.Gas, co2));
    }

    // A centrifuge: three spins, each a ramp-up, a ten-minute hold and a coast-down, with the chamber temperature
    // warming during the spin and cooling back between runs.
    static LabSeries Centrifuge(Func<double> g)
    {
        const double dt = 1;
        var rpmL = new List<double>();
        var tempL = new List<double>();
        double tc = 4.0;
        // Relaxes 0.4% of the way to 4 °C each second, a time constant of about 250 s.
        void Rest(int sec) { for (int i = 0; i < sec; i++) { rpmL.Add(0); tc += (4.0 - tc) * 0.004; tempL.Add(tc + 0.03 * g()); } }
        void Spin(double target, int up, int hold, int down)
        {
            // Linear ramp reaching target on its last sample; the chamber gains 0.0012 °C/s, 0.072
            // over a 60 s ramp.
            for (int i = 0; i < up; i++) { rpmL.Add(target * (i + 1) / up); tc += 0.0012; tempL.Add(tc + 0.03 * g()); }
            // Speed noise 0.15%, about 6 rpm at 4000; temperature approaches 5.4 at 0.3% a second,
            // closing about 83% of the gap over 600 s.
            for (int i = 0; i < hold; i++) { rpmL.Add(target * (1 + 0.0015 * g())); tc += (5.4 - tc) * 0.003; tempL.Add(tc + 0.03 * g()); }
            // Speed reaches exactly 0 on the last sample; temperature is held, not relaxed.
            for (int i = 0; i < down; i++) { rpmL.Add(target * (1 - (i + 1.0) / down)); tempL.Add(tc + 0.03 * g()); }
        }
        // At 1 s per sample the log holds 120 + 1030 + 1032 + 976 = 3158 readings.
        Rest(120);
        Spin(4000, 60, 600, 70); Rest(300);
        Spin(4000, 60, 600, 72); Rest(300);
        Spin(4000, 61, 600, 135); Rest(180);                   // the last run coasts down more slowly
        return Build("Example - centrifuge log", dt, rpmL.Count, ("Rotor speed", "rpm", Quantity.Speed, rpmL.ToArray()), ("Chamber temperature", "°C", Quantity.Temperature, tempL.ToArray()));
    }

    // Power of a 450 nm LED warming up: an exponential rise over the first minutes to its warm value, a slow
    // ageing drift and a small ripple; a two-hour log with one short dip.
    static LabSeries Light(Func<double> g)
    {
        const double dt = 2; int n = (int)(7200 / dt);
        var v = new double[n];
        for (int i = 0; i < n; i++)
        {
            double s = i * dt;
            // Starts at 65 mW (100 × 0.65) and rises with a 240 s constant.
            double warm = 100 * (1 - 0.35 * Math.Exp(-s / 240)) * (1 - 0.003 * s / 3600);   // drift 0.3 % over the hour, an ageing LED
            // With dt = 2 this covers the five samples 5402 to 5410 s, each 18% down.
            if (s > 5400 && s < 5412) warm *= 0.82;                                        // someone bumping the head
            v[i] = warm * (1 + 0.0015 * g());
        }
        return Build("Example - light source log (450 nm LED)", dt, n, ("Output 450 nm", "mW", Quantity.Light, v));
    }

    // Flow in a peristaltic pump: a pulsation at the roller rotation, a modest sag over the hour as the tubing
    // stretches, a stop in the middle and a resume after, and a pressure channel tracking the flow.
    static LabSeries Pump(Func<double> g)
    {
        const double dt = 1; int n = 3600;
        var q = new double[n]; var p = new double[n];
        for (int i = 0; i < n; i++)
        {
            double s = i * dt;
            // Pulsation period 5 s at ±1.2%; sag 1% over the hour.
            double flow = 2.0 * (1 + 0.012 * Math.Sin(2 * Math.PI * s / 5)) * (1 - 0.01 * s / 3600);
            // 0.01 rather than 0, for 25 one-second samples; noise still applies on top.
            if (s >= 2400 && s < 2425) flow = 0.01;                                        // stopped for twenty-five seconds at 40 minutes
            q[i] = flow * (1 + 0.003 * g());
            // Pressure follows flow at 0.6 bar per ml/min with its own noise, so it stays near
            // zero through the stop.
            p[i] = 0.6 * q[i] + 0.02 * g();
        }
        return Build("Example - peristaltic pump log", dt, n, ("Flow", "ml/min", Quantity.Flow, q), ("Line pressure", "bar", Quantity.Pressure, p));
    }

    /// <summary>
    /// Header is "Name (unit)", or just Name when the unit is empty. Invariant culture keeps '.' as
    /// the decimal mark whatever the locale, which the comma separator relies on; NaN becomes an
    /// empty field and lines end with '\n'.
    /// </summary>
    public static string ToCsv(LabSeries s)
    {
        var b = new System.Text.StringBuilder();
        b.Append("Time");
        foreach (var ch in s.Channels) b.Append(',').Append(ch.Unit.Length > 0 ? ch.Name + " (" + ch.Unit + ")" : ch.Name);
        b.Append('\n');
        for (int i = 0; i < s.Count; i++)
        {
            // Time-stamps are written to the whole second.
            b.Append(s.T[i].ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            foreach (var ch in s.Channels) b.Append(',').Append(double.IsNaN(ch.V[i]) ? "" : ch.V[i].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            b.Append('\n');
        }
        return b.ToString();
    }
}
