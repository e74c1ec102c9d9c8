/*
 * Turns a logged LabSeries into one LabResult with a verdict, findings, events, holds, statistics
 * and key numbers. Analyse first settles the limits for each channel and records logger gaps. It
 * then hands the shared result to the one routine chosen by the profile kind, which adds its own
 * findings and key numbers. Routines that lack the channels they need add a Check finding and, in
 * most cases, fall back to General. Analyse finishes by filling statistics for channels no routine
 * covered, deriving the verdict, writing a default headline if none was set, and sorting the
 * findings.
 */
using System.Globalization;

namespace FENVETIA.Core.DataCollation;

/// <summary>
/// Test this machine against a profile. Every profile returns a verdict (pass / check / fail) with
/// the numbers behind it, so a technician never has to read a chart to know whether something is wrong.
/// </summary>
public static class LabAnalyzer
{
  /// <summary>
  /// Invariant culture keeps decimal and thousands separators, and the Clock formats, the same on
  /// every machine locale.
  /// </summary>
  private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  /// <summary>
  /// The order is required: r.Limits must hold an entry for every channel before the profile
  /// routine runs, because the routines and the final statistics loop index r.Limits[ch.Name]
  /// directly. The profile argument is not null-checked.
  /// </summary>
  public static LabResult Analyse(LabSeries s, LabProfile p, IDictionary<string, ChannelLimits>? limits = null)
  {
    ArgumentNullException.ThrowIfNull(s);
    var r = new LabResult { Profile = p, Series = s };

    // A caller entry for a channel wins and is used through Clone(). Otherwise the profile
    // supplies limits for the channel's quantity, so channels of the same quantity start from the
    // same profile limits.
    foreach (var ch in s.Channels)
      r.Limits[ch.Name] = limits != null && limits.TryGetValue(ch.Name, out var l) ? l.Clone() : p.LimitsFor(ch.Quantity);

    var dt = s.Dt;
    // Every gap goes to Events. Only one Check finding summarises them all and points at the
    // longest.
    var gaps = LabSignal.Gaps(s.T, dt);
    r.Events.AddRange(gaps);
    if (gaps.Count > 0)
    {
      // Picks the longest gap. The ordering is stable, so on a tie the earliest gap in the
      // returned list wins.
      var g = gaps.OrderByDescending(x => x.Seconds).First();
      Add(
        r,
        Severity.Check,
        "The logger stopped " + Times(gaps.Count),
        $"Longest gap {Dur(g.Seconds)} from {Clock(s, g.I0)}. Nothing is known about the instrument during a gap.",
        "",
        g.I0,
        g.I1
      );
    }

    // ColdStorage and Incubator share the Storage routine. Any kind not listed here gets the
    // descriptive General analysis.
    switch (p.Kind)
    {
      case ProfileKind.ThermalCycler:
        Pcr(r, dt);
        break;
      case ProfileKind.ColdStorage:
      case ProfileKind.Incubator:
        Storage(r, dt);
        break;
      case ProfileKind.Centrifuge:
        Centrifuge(r, dt);
        break;
      case ProfileKind.Light:
        Light(r, dt);
        break;
      case ProfileKind.Pump:
        Pump(r, dt);
        break;
      default:
        General(r, dt);
        break;
    }

    // Covers channels the routine gave no statistics, for example every channel after Pcr, which
    // adds none. Mean kinetic temperature is computed only for temperature channels under the
    // ColdStorage profile.
    foreach (var ch in s.Channels)
      if (!r.Stats.Any(x => x.Channel == ch.Name))
        r.Stats.Add(StatsFor(s, ch, r.Limits[ch.Name], p.Kind == ProfileKind.ColdStorage && ch.Quantity == Quantity.Temperature));

    // Info findings never count toward the verdict. A result with only Info findings keeps the
    // verdict Info, which DefaultHeadline reads as "nothing judged".
    var fails = r.Findings.Where(f => f.Severity != Severity.Info).ToList();
    // Takes the highest severity by enum order, so the result is at least as severe as the worst
    // non-Info finding.
    r.Verdict = fails.Count == 0 ? Severity.Info : fails.Max(f => f.Severity);
    // Pcr and Centrifuge write their own headline. The other routines leave it empty, so the
    // generic headline is built here.
    if (r.Headline.Length == 0)
      r.Headline = DefaultHeadline(r);
    // Findings are sorted highest severity number first, with Info sorting as if it were 0.5,
    // between the severities numbered 0 and 1. Ties are broken by start index, and findings with
    // no position (-1) come first.
    r.Findings = r.Findings.OrderByDescending(f => f.Severity == Severity.Info ? 0.5 : (int)f.Severity).ThenBy(f => f.I0).ToList();
    return r;
  }

  // ---------------------------------------------------------------- PCR: probe pairs per hold

  private static void Pcr(LabResult r, double dt)
  {
    // Compares the first two temperature probes hold by hold, within each cycler run found in the
    // log.
    var s = r.Series;
    var temps = s.Channels.Where(c => c.Quantity == Quantity.Temperature).ToList();
    // With fewer than two probes no pair exists. The routine adds a Check finding and runs General
    // instead.
    if (temps.Count < 2)
    {
      Add(
        r,
        Severity.Check,
        "Two temperature probes are needed",
        "The thermal cycler check compares two probes. This log has " +
          (temps.Count == 1 ? "one temperature channel" : "no temperature channel") +
          "; showing the general analysis instead.",
        "",
        -1,
        -1
      );
      General(r, dt);
      return;
    }
    // Extra temperature channels are not judged. They still get statistics from the final loop in
    // Analyse.
    if (temps.Count > 2)
      Add(
        r,
        Severity.Info,
        "Only the first two probes are compared",
        $"{temps[0].Name} and {temps[1].Name} are used; the other temperature channels are listed under Channels.",
        "",
        -1,
        -1
      );
    var t1 = temps[0].V;
    var t2 = temps[1].V;
    // HoldTolerance in °C is the pass limit for the difference between the probes. It is also the
    // band used for settle timing.
    var tol = r.Profile.HoldTolerance;

    // Each active stretch is cut into runs. Once either probe has gone above 90, a fall of the
    // cooler probe below 12 ends the run at that sample. The next run starts where the cooler
    // probe is back at 20 or above. A stretch is active while either probe moves faster than
    // 0.1 °C/s, across pauses (plateaus) of up to 5 min.
    var active = LabSignal.Active([t1, t2], dt, 0.1, 300);
    List<Span> runs = [];
    foreach (var a in active)
    {
      // The split flag becomes armed only after either probe has read above 90. It is cleared
      // again after each cut, so each run needs its own hot phase before it can end.
      var split = false;
      var start = a.I0;
      for (var i = a.I0; i <= a.I1; i++)
      {
        // Nz reads a missing sample as 20. That value can never arm the split (above 90) or
        // trigger a cut (below 12), and it ends the wait for a return to 20 or above.
        var min = Math.Min(Nz(t1[i]), Nz(t2[i]));
        if (Math.Max(Nz(t1[i]), Nz(t2[i])) > 90)
          split = true;
        if (!split || !(min < 12))
          continue;
        // Example: a stretch spans 0..1000, a probe passes 95 at 100, and the cooler probe drops
        // to 10 at 400 and stays below 20 until 450. The run [0,400] is kept and the next run
        // starts at 450. Setting i = e - 1 lets the loop increment resume the scan exactly at 450.
        var e = i;
        while (e <= a.I1 && Math.Min(Nz(t1[e]), Nz(t2[e])) < 20)
          e++;
        runs.Add(new Span { I0 = start, I1 = i });
        start = e;
        split = false;
        i = e - 1;
      }
      // The leftover tail after the last cut is kept only if it spans more than one sample.
      if (a.I1 > start)
        runs.Add(new Span { I0 = start, I1 = a.I1 });
    }
    // Runs shorter than 10 minutes are dropped. For example, with dt = 2 s a run needs at least
    // 300 sample intervals.
    runs = runs.Where(x => (x.I1 - x.I0) * dt >= 600).ToList();
    if (runs.Count == 0)
    {
      Add(
        r,
        Severity.Check,
        "No thermal cycler run was found",
        "No stretch of 10 minutes or more where the probes step between temperatures. Is this the right instrument profile?",
        "",
        -1,
        -1
      );
      return;
    }

    // Holds are detected once over the whole log for each probe, and then filtered to each run's
    // window below.
    var h1 = LabSignal.Holds(t1, dt, 0.25, 0.01, 90, 60, temps[0].Name);
    var h2 = LabSignal.Holds(t2, dt, 0.25, 0.01, 90, 60, temps[1].Name);
    var r1 = LabSignal.Rate(t1, dt);
    var r2 = LabSignal.Rate(t2, dt);
    var n = s.Count;
    var num = 0;
    foreach (var run in runs)
    {
      // The window is widened by 40 s before and 80 s after the run and clipped to the log. For
      // example, with dt = 2 s it gains 20 samples before and 40 after, so ramps at the run's
      // edges are included.
      var i0 = Math.Max(0, run.I0 - (int)(40 / dt));
      var i1 = Math.Min(n - 1, run.I1 + (int)(80 / dt));
      // The 99.5th percentile of absolute rate stands for each probe's top ramp speed while
      // ignoring isolated spikes.
      var rate1 = LabSignal.Percentile(Slice(r1, i0, i1).Select(Math.Abs), 99.5);
      var rate2 = LabSignal.Percentile(Slice(r2, i0, i1).Select(Math.Abs), 99.5);
      // A probe is flagged as not seated when its top rate is below 45 % of the faster probe.
      // Example: rates 3.0 and 1.2 °C/s give full = 3.0, and 1.2 < 1.35 flags probe 2. The faster
      // probe equals full, so at most one probe is flagged.
      var full = Math.Max(rate1, rate2);
      var pr = new PairRun
      {
        Number = ++num,
        I0 = run.I0,
        I1 = run.I1,
        Rate1 = rate1,
        Rate2 = rate2,
        Probe1NotSeated = rate1 < 0.45 * full,
        Probe2NotSeated = rate2 < 0.45 * full,
      };

      // Hold boundaries come from the seated probe when one is unseated. Otherwise they come from
      // whichever probe found more holds in the window, with probe 1 used on a tie.
      var runHolds = pr.Probe1NotSeated
        ? h2.Where(h => h.I0 >= i0 && h.I1 <= i1).ToList()
        : pr.Probe2NotSeated
          ? h1.Where(h => h.I0 >= i0 && h.I1 <= i1).ToList()
        : h1.Where(h => h.I0 >= i0 && h.I1 <= i1).Count() >= h2.Where(h => h.I0 >= i0 && h.I1 <= i1).Count()
          ? h1.Where(h => h.I0 >= i0 && h.I1 <= i1).ToList()
          : h2.Where(h => h.I0 >= i0 && h.I1 <= i1).ToList();

      // Settle time for each hold is measured from cursor. For the first hold that is the window
      // start; after that it is the end of the previous hold.
      var cursor = i0;
      foreach (var h in runHolds)
      {
        // Levels skip the first quarter of the hold, where the probes may still be closing in.
        // Example: a hold over 100..180 uses samples 120..180.
        var from = h.I0 + ((h.I1 - h.I0) / 4);
        var l1 = LabSignal.Median(t1, from, h.I1);
        var l2 = LabSignal.Median(t2, from, h.I1);
        var rep = pr.Probe1NotSeated ? l2 : l1;
        // Levels within 2 of 4.5 map to a 4 °C set point; the rest round to the nearest 5.
        // Examples: 54.2 gives 55, 3.1 gives 4, and 73.4 gives 75. Math.Round rounds halves to
        // even, so 72.5 gives 70.
        var setpoint = Math.Abs(rep - 4.5) <= 2 ? 4.0 : Math.Round(rep / 5) * 5;
        pr.Steps.Add(
          new PairStep
          {
            I0 = h.I0,
            I1 = h.I1,
            SetPoint = setpoint,
            Level1 = l1,
            Level2 = l2,
            Diff = l1 - l2,
            Settle1 = pr.Probe1NotSeated ? null : LabSignal.SettleSeconds(t1, dt, cursor, l1, tol),
            Settle2 = pr.Probe2NotSeated ? null : LabSignal.SettleSeconds(t2, dt, cursor, l2, tol),
            Judged = setpoint >= 50,
          }
        );
        cursor = h.I1;
      }
      // JudgePair must run before the finding below, because it sets the Verdict and Why that the
      // finding reports.
      JudgePair(pr, tol, temps[0].Name, temps[1].Name);
      r.PairRuns.Add(pr);
      // Holds of both probes in the window are added for display, whichever probe's holds set the
      // steps.
      r.Holds.AddRange(h1.Where(h => h.I0 >= i0 && h.I1 <= i1));
      r.Holds.AddRange(h2.Where(h => h.I0 >= i0 && h.I1 <= i1));
      Add(
        r,
        pr.Verdict,
        $"Run {pr.Number} ({Clock(s, pr.I0)} - {Clock(s, pr.I1)}): {(NotSeated(pr) ? "a probe was not seated" : PairWord(pr.Verdict))}",
        pr.Why,
        "",
        pr.I0,
        pr.I1
      );
    }

    // Matched, differed and unseated split the runs between them. A seated run with no judged hold
    // gets Check, so it counts as differed.
    var matched = r.PairRuns.Count(x => x.Verdict == Severity.Pass);
    var differed = r.PairRuns.Count(x => x.Verdict >= Severity.Check && !NotSeated(x));
    var unseatedRuns = r.PairRuns.Count(NotSeated);
    // The probes' own offset is the median signed difference over the judged steps of passing runs
    // only, so failing pairs do not bias it.
    var diffs = r.PairRuns.Where(x => x.Verdict == Severity.Pass).SelectMany(x => x.Steps.Where(st => st.Judged)).Select(st => st.Diff).ToList();
    var offset = diffs.Count > 0 ? LabSignal.Percentile(diffs, 50) : 0.0;
    // The largest absolute difference over every seated run, passing or not. With no judged steps
    // it is NaN and shows as "-".
    var worst = r.PairRuns
      .Where(x => !NotSeated(x))
      .SelectMany(x => x.Steps.Where(st => st.Judged))
      .Select(st => Math.Abs(st.Diff))
      .DefaultIfEmpty(double.NaN)
      .Max();
    r.KeyNumbers.Add(new KeyNumber { Label = "Probe-pair runs", Value = r.PairRuns.Count.ToString(Inv), Note = "found in the log" });
    r.KeyNumbers.Add(
      new KeyNumber
      {
        Label = "Matched",
        Value = $"{matched} of {r.PairRuns.Count - unseatedRuns}",
        Note = $"within ±{F(tol, 1)} °C at 55/75/95 °C holds",
        Severity = differed > 0 ? Severity.Check : Severity.Pass,
      }
    );
    r.KeyNumbers.Add(
      new KeyNumber
      {
        Label = "Worst difference",
        Value = double.IsNaN(worst) ? "-" : F(worst, 1) + " °C",
        Note = "between the two wells of a pair",
        Severity = double.IsNaN(worst) ? Severity.Info : worst <= tol ? Severity.Pass : worst <= 2 * tol ? Severity.Check : Severity.Fail,
      }
    );
    r.KeyNumbers.Add(
      new KeyNumber
      {
        Label = "Probe not seated",
        Value = unseatedRuns.ToString(Inv),
        Note = unseatedRuns > 0 ? "runs to repeat" : "every probe was in its paste",
        Severity = unseatedRuns > 0 ? Severity.Check : Severity.Pass,
      }
    );
    if (diffs.Count > 0)
      Add(
        r,
        Severity.Info,
        "The two probes' own offset",
        $"On the matching runs {temps[0].Name} reads {F(offset, 2, true)} °C against {temps[1].Name}. A difference this small is the probes, not the block.",
        "",
        -1,
        -1
      );
    Add(
      r,
      Severity.Info,
      "25 °C holds are shown but not judged",
      "Near room temperature the paste and probe leads exchange heat with the air, so these holds read high and say little about the Peltier cells.",
      "",
      -1,
      -1
    );

    // This headline replaces any other, so DefaultHeadline is never used for the thermal cycler.
    var why = $"{r.PairRuns.Count} probe-pair run{(r.PairRuns.Count == 1 ? "" : "s")} found. ";
    if (matched > 0)
      why += $"{matched} matched within ±{F(tol, 1)} °C at every 55/75/95 °C hold. ";
    if (differed > 0)
      why += $"{differed} differed by more than that or settled slowly - the Peltier cell (or its thermal pad) under one of those wells needs a look. ";
    if (unseatedRuns > 0)
      why += $"{unseatedRuns} cannot be judged because a probe was not seated - repeat those positions.";
    r.Headline = why.Trim();
  }

  /// <summary>
  /// True when either probe of the run was flagged as not seated.
  /// </summary>
  private static bool NotSeated(PairRun x) => x.Probe1NotSeated || x.Probe2NotSeated;

  /// <summary>Judges a two-probe run and writes its verdict and explanation.</summary>
  public static void JudgePair(PairRun pr, double tol, string name1 = "Probe 1", string name2 = "Probe 2")
  {
    // An unseated pair gets Check and no difference figures, since its readings cannot be
    // compared.
    if (NotSeated(pr))
    {
      var bad = pr.Probe1NotSeated ? name1 : name2;
      // Gives the slower probe's rate as a percentage of the faster one, for example 1.2 against
      // 3.0 gives 40 %. The 1e-9 floor avoids dividing by zero when both rates are 0.
      var slower = Math.Min(pr.Rate1, pr.Rate2) / Math.Max(1e-9, Math.Max(pr.Rate1, pr.Rate2)) * 100;
      pr.Verdict = Severity.Check;
      pr.Why =
        $"{bad} changed only {slower:0} % as fast as the other probe: it was not seated in the paste, so this pair cannot be judged. Repeat these two wells.";
      return;
    }
    var steps = pr.Steps.Where(s => s.Judged).ToList();
    if (steps.Count == 0)
    {
      pr.Verdict = Severity.Check;
      pr.Why = "No 55 / 75 / 95 °C hold was found in this run.";
      return;
    }
    // The step with the largest absolute difference sets the verdict and is named in the text.
    var worst = steps.OrderByDescending(s => Math.Abs(s.Diff)).First();
    var d = Math.Abs(worst.Diff);
    PairStep? slow = null;
    // A step counts as slow when both settle times are known and positive and one is more than 1.4
    // times the other. For example, 50 s against 75 s gives a ratio of 1.5. Only the first such
    // step is reported.
    foreach (var s in steps)
      if (s.Settle1 is { } a && s.Settle2 is { } b && Math.Min(a, b) > 0 && Math.Max(a, b) / Math.Min(a, b) > 1.4)
      {
        slow = s;
        break;
      }
    // The 1e-9 allowance lets a difference equal to the limit pass despite floating rounding. With
    // tol = 0.5: 0.5 passes, 0.8 is Check, and 1.2 is Fail.
    pr.Verdict = d <= tol + 1e-9 ? Severity.Pass : d <= 2 * tol + 1e-9 ? Severity.Check : Severity.Fail;
    // Slow settling can only lower a Pass to Check. It never changes Check or Fail.
    if (pr.Verdict == Severity.Pass && slow != null)
      pr.Verdict = Severity.Check;
    pr.Why =
      $"Largest difference {F(d, 1)} °C at the {F(worst.SetPoint, 0)} °C hold ({(worst.Diff > 0 ? name1 : name2)} warmer; limit ±{F(tol, 1)} °C).";
    if (slow != null)
    {
      // True when probe 1 took longer to settle. It chooses which name leads the sentence.
      var t1 = slow.Settle1!.Value > slow.Settle2!.Value;
      pr.Why += $" {(t1 ? name1 : name2)} took {F(Math.Max(slow.Settle1.Value, slow.Settle2!.Value), 0)} s to settle at {F(slow.SetPoint, 0)} °C against {F(Math.Min(slow.Settle1.Value, slow.Settle2!.Value), 0)} s.";
    }
  }

  /// <summary>
  /// Text for a seated run's verdict. Any severity other than Pass or Fail reads as "check this
  /// pair".
  /// </summary>
  private static string PairWord(Severity v) =>
    v switch
    {
      Severity.Pass => "the two wells match",
      Severity.Fail => "the two wells do not match",
      _ => "check this pair",
    };

  // ------------------------------------------------------- Cold store / incubator

  private static void Storage(LabResult r, double dt)
  {
    // Judges every channel that has a limit range: time in range, excursions, disturbances and
    // recovery, drift, MKT, and the spread between paired probes.
    var s = r.Series;
    var p = r.Profile;
    // Only channels whose limits have a range are judged. The others get statistics later in
    // Analyse.
    var judged = s.Channels.Where(c => r.Limits[c.Name].HasRange).ToList();
    if (judged.Count == 0)
    {
      Add(
        r,
        Severity.Check,
        "No channel this profile can judge",
        $"The {p.Name} profile looks for {LabQuantity.Noun(p.Main)} channels; none was recognised. Set limits for a channel, or choose another profile.",
        "",
        -1,
        -1
      );
      General(r, dt);
      return;
    }
    // Worst case across channels: the lowest in-range percentage, the most disturbances
    // (temperature and gas channels only) and the slowest recovery (any judged channel).
    var worstPct = 100.0;
    var worstRuns = 0;
    var worstRecover = 0.0;
    foreach (var ch in judged)
    {
      var lim = r.Limits[ch.Name];
      var mkt = p.Kind == ProfileKind.ColdStorage && ch.Quantity == Quantity.Temperature;
      var st = StatsFor(s, ch, lim, mkt);
      r.Stats.Add(st);
      // A channel with no in-range figure counts as 100 % and cannot lower the worst case.
      worstPct = Math.Min(worstPct, st.InRangePct ?? 100);
      var u = ch.Unit;

      // Only excursions lasting at least the profile's MinExcursionSec are returned. They are
      // reported by ReportExcursions.
      var exc = LabSignal.Excursions(ch.V, dt, lim, p.MinExcursionSec, ch.Name);
      r.Events.AddRange(exc);
      ReportExcursions(r, ch, lim, exc);

      // Disturbances are measured against the limit target, or the median if no target is set. The
      // band is the limit band, or 3 standard deviations floored at 1e-6 so a flat signal still
      // has a non-zero band.
      var normal = lim.Target ?? st.Median;
      var band = lim.Band ?? Math.Max(3 * st.Sd, 1e-6);
      var dist = LabSignal.Disturbances(ch.V, dt, normal, band, 60, ch.Name);
      r.Events.AddRange(dist);
      if (dist.Count > 0)
      {
        if (ch.Quantity is Quantity.Temperature or Quantity.Gas)
          worstRuns = Math.Max(worstRuns, dist.Count);
        // RecoveryLimitMin is in minutes and event Seconds are in seconds, hence the × 60.
        var slow = dist.Where(d => d.Seconds > p.RecoveryLimitMin * 60).ToList();
        var slowest = dist.Max(d => d.Seconds);
        worstRecover = Math.Max(worstRecover, slowest);
        // When the disturbances fall at a regular interval they are described as regular rises.
        // The defrost wording is added only for the freezer and ult profile ids.
        var pattern = LabSignal.RegularInterval(s.T, dist);
        var desc =
          pattern is { } every
            ? $"{dist.Count} regular rises, one every {Dur(every)}{(p.Id is "freezer" or "ult" ? " - the pattern of an automatic defrost" : "")}"
        : $"{dist.Count} disturbance{(dist.Count == 1 ? "" : "s")} (door openings, loading, power dips)";
        Add(
          r,
          slow.Count > 0 ? Severity.Check : Severity.Info,
          ch.Name + ": " + desc,
          slow.Count > 0
            ? $"{slow.Count} took longer than {F(p.RecoveryLimitMin, 0)} min to come back within ±{F(band, 1)} {u}: the slowest {Dur(slow.Max(d => d.Seconds))} from {Clock(s, slow.OrderByDescending(d => d.Seconds).First().I0)}. Slow recovery points at the door seal, the fan, or a weakening compressor / gas supply."
            : $"Each came back within ±{F(band, 1)} {u} of {F(normal, 1)} {u}; the longest took {Dur(slowest)} (limit {F(p.RecoveryLimitMin, 0)} min).",
          ch.Name,
          dist[0].I0,
          dist[^1].I1
        );
      }

      // A steady drift can take weeks to leave the limits, but it is worth a look long before that.
      // Measured on the stable parts, so door events do not hide it.
      if (st.DriftPerHour is { } slope)
      {
        // Example: slope 0.02/h gives 0.48 per day. With mean 4.0 and High 8 that is 4.0 to the
        // limit, or about 8.3 days. It is flagged when the log covers at least 24 h and 0.48 is at
        // least a tenth of the band (0.2 for a band of 2).
        var perDay = slope * 24;
        // A rising trend is measured against High and a falling one against Low. A missing limit
        // on that side gives infinite days, so the trend is never flagged.
        var toLimit = slope > 0 ? (lim.High ?? double.PositiveInfinity) - st.Mean : st.Mean - (lim.Low ?? double.NegativeInfinity);
        var days = Math.Abs(perDay) > 1e-9 ? toLimit / Math.Abs(perDay) : double.PositiveInfinity;
        var flag = days < 30 && s.Duration.TotalHours >= 24 && Math.Abs(perDay) >= band * 0.1;
        Add(
          r,
          flag ? Severity.Check : Severity.Info,
          $"{ch.Name} trend {F(perDay, 2, true)} {u} per day",
          flag
            ? $"If it carries on it reaches {(perDay > 0 ? "the upper" : "the lower")} limit in about {F(days, 1)} days. A slow, steady rise in a cold store is often the first sign of a failing compressor or a blocked condenser."
            : "Measured on the steady parts (disturbances left out).",
          ch.Name,
          -1,
          -1
        );
      }

      // MKT is only computed, and therefore only reported, for temperature channels under the
      // ColdStorage profile.
      if (mkt && st.Mkt is { } mk)
      {
        var within = lim.Inside(mk);
        Add(
          r,
          within ? Severity.Info : Severity.Check,
          "Mean kinetic temperature " + F(mk, 1) + " " + u,
          "The single temperature with the same effect on stored material as the varying one (activation energy 83.144 kJ/mol)." +
            (within ? "" : " It is outside the limits."),
          ch.Name,
          -1,
          -1
        );
      }

      var overall = st.InRangePct ?? 100;
      // Thresholds shared with General: 99.9 % or more is Pass, 95 % or more is Check, and below
      // that is Fail.
      Add(r, overall >= 99.9 ? Severity.Pass : overall >= 95 ? Severity.Check : Severity.Fail, ch.Name + " in range " + F(overall, 1) + " % of the time", $"Limits {lim} {u}; mean {F(st.Mean, 2)} {u}, from {F(st.Min, 1)} to {F(st.Max, 1)} {u}.", ch.Name);
    }

    // Spread between probes measured at the same place (two probes of one enclosure are not equal -
    // that is normal and is part of calibrating).
    foreach (var grp in judged.GroupBy(c => c.Quantity).Where(g => g.Count() >= 2))
    {
      var a = grp.ElementAt(0);
      var b = grp.ElementAt(1);
      var la = r.Limits[a.Name];
      var diffs = new List<double>();
      // Only rows where both readings are present contribute. If there are none, the pair is
      // skipped.
      for (var i = 0; i < s.Count; i++)
        if (!double.IsNaN(a.V[i]) && !double.IsNaN(b.V[i]))
          diffs.Add(a.V[i] - b.V[i]);
      if (diffs.Count == 0)
        continue;
      var offset = LabSignal.Percentile(diffs, 50);
      // The allowed offset is the first channel's limit band, or 0.5 when it has none.
      var band = la.Band ?? 0.5;
      Add(
        r,
        Math.Abs(offset) > band ? Severity.Check : Severity.Info,
        $"{a.Name} and {b.Name} differ by {F(offset, 2, true)} {a.Unit}",
        Math.Abs(offset) > band
          ? $"More than ±{F(band, 1)} {a.Unit}: the chamber is not even (or a probe is off). Check air flow, shelf loading and the probe calibration."
          : "Typical difference over the log: the chamber is even.",
        a.Name
      );
    }

    // The headline channel is the first judged channel of the profile's main quantity, or the
    // first judged channel if none matches.
    var main = judged.FirstOrDefault(c => c.Quantity == p.Main) ?? judged[0];
    // Cannot miss, because every judged channel's statistics were added in the loop above.
    var ms = r.Stats.First(x => x.Channel == main.Name);
    r.KeyNumbers.Add(
      new KeyNumber
      {
        Label = "Time in range",
        Value = F(worstPct, 1) + " %",
        Note = "worst channel",
        Severity = worstPct >= 99.9 ? Severity.Pass : worstPct >= 95 ? Severity.Check : Severity.Fail,
      }
    );
    r.KeyNumbers.Add(new KeyNumber { Label = "Mean " + main.Name, Value = F(ms.Mean, 1) + " " + main.Unit, Note = $"limits {ms.Limits} {main.Unit}" });
    // Counts events of kind "excursion" across the whole result.
    var excN = r.Events.Count(e => e.Kind == "excursion");
    r.KeyNumbers.Add(
      new KeyNumber
      {
        Label = "Excursions",
        Value = excN.ToString(Inv),
        Note = Dur(p.MinExcursionSec) + " or longer beyond a limit",
        Severity = excN == 0 ? Severity.Pass : Severity.Check,
      }
    );
    r.KeyNumbers.Add(
      new KeyNumber
      {
        Label = "Disturbances",
        Value = worstRuns.ToString(Inv),
        Note = worstRuns > 0 ? "slowest recovery " + Dur(worstRecover) : "none",
        Severity = worstRecover > p.RecoveryLimitMin * 60 ? Severity.Check : Severity.Info,
      }
    );
    if (p.Kind == ProfileKind.ColdStorage && ms.Mkt is { } kinetic)
      r.KeyNumbers.Add(new KeyNumber { Label = "Mean kinetic temp.", Value = F(kinetic, 1) + " " + main.Unit, Note = "MKT, 83.144 kJ/mol" });
  }

  // ------------------------------------------------------------------------------ Centrifuge

  private static void Centrifuge(LabResult r, double dt)
  {
    // Splits the first speed channel into runs and judges each run's acceleration, regulation at
    // full speed, braking and chamber temperature.
    var s = r.Series;
    var p = r.Profile;
    var speed = s.Channels.FirstOrDefault(c => c.Quantity == Quantity.Speed);
    if (speed == null)
    {
      Add(r, Severity.Check, "No speed channel found", "The centrifuge profile needs a speed (rpm or ×g) column.", "", -1, -1);
      General(r, dt);
      return;
    }
    var v = speed.V;
    // The 99.5th percentile serves as the top speed. The negated test also catches NaN, for
    // example when no reading is present.
    var top = LabSignal.Percentile(v, 99.5);
    if (!(top > 0))
    {
      Add(r, Severity.Check, "The rotor never turned", "The speed stays at zero in this log.", "", -1, -1);
      return;
    }
    var temp = s.Channels.FirstOrDefault(c => c.Quantity == Quantity.Temperature);
    var n = s.Count;

    // A run: a stretch with the rotor turning, from acceleration to deceleration.
    List<(int i0, int i1, double max, double accelSec, double brakeSec, double cv, int full0, int full1)> runs = [];
    // A run stopped while the log is still going ends at the end of the log. The 30 s minimum
    // filters out short blips.
    var i = 0;
    while (i < n)
    {
      // Readings below 5 % of top speed count as idle. A NaN outside a run is skipped, but a NaN
      // inside a run keeps the run going.
      if (double.IsNaN(v[i]) || v[i] < 0.05 * top)
      {
        i++;
        continue;
      }
      var a = i;
      while (i < n && (double.IsNaN(v[i]) || v[i] >= 0.05 * top))
        i++;
      var b = i;
      // The segment reaches one sample before the rise and to the first idle sample after it,
      // clipped to the log.
      var seg = (Math.Max(0, a - 1), Math.Min(n - 1, b));
      // Example: with dt = 5 s a segment needs at least 6 intervals to count.
      if ((seg.Item2 - seg.Item1) * dt < 30)
        continue;
      // The nominal speed is the median of the readings near the top; regulation is looked at over
      // the stretch at full speed, leaving out the ramps in either direction.
      var vals = Slice(v, seg.Item1, seg.Item2).Where(x => !double.IsNaN(x)).ToArray();
      // The 99th percentile and then the median of readings within 90 % of it give the nominal
      // speed. For example, top readings of 4980..5020 give about 5000.
      var runMax = LabSignal.Percentile(vals, 99);
      var maxV = LabSignal.Percentile(vals.Where(x => x >= 0.9 * runMax), 50);
      var full0 = -1;
      var full1 = -1;
      // Full speed runs from the first to the last reading at or above 97 % of nominal. Dips
      // between those two points stay inside the stretch.
      for (var k = seg.Item1; k <= seg.Item2; k++)
        if (!double.IsNaN(v[k]) && v[k] >= 0.97 * maxV)
        {
          if (full0 < 0)
            full0 = k;
          full1 = k;
        }
      if (full0 < 0)
        continue;
      var b2 = LabSignal.Basic(v, full0, full1);
      // Acceleration time runs from the segment start to full0 and braking time from full1 to the
      // segment end. The variation is the coefficient of variation in percent, or 0 when the mean
      // is 0.
      runs.Add((seg.Item1, seg.Item2, maxV, (full0 - seg.Item1) * dt, (seg.Item2 - full1) * dt, b2.Mean != 0 ? b2.Sd / b2.Mean * 100 : 0, full0, full1));
    }
    if (runs.Count == 0)
    {
      Add(r, Severity.Check, "No run found", "No stretch of 30 s or more with the rotor turning.", "", -1, -1);
      return;
    }

    // Median acceleration and braking times across runs are the baseline for spotting a slow run.
    var medAccel = LabSignal.Percentile(runs.Select(x => x.accelSec), 50);
    var medStop = LabSignal.Percentile(runs.Select(x => x.brakeSec), 50);
    var ri = 0;
    foreach (var run in runs)
    {
      ri++;
      var check = run.cv > p.StabilityPct ? Severity.Check : Severity.Pass;
      var detail =
        $"{F(run.max, 0)} {speed.Unit} held for {Dur((run.full1 - run.full0) * dt)}; up to speed in {Dur(run.accelSec)}, braked in {Dur(run.brakeSec)}; speed varied {F(run.cv, 2)} % (limit {F(p.StabilityPct, 1)} %).";
      // A run is compared with the others only when there are at least 3 runs. It is slow beyond
      // 1.3 times the median plus one sample, for example beyond 27 s when the median braking time
      // is 20 s and dt = 1 s. If both are slow, only the braking message is given.
      if (runs.Count >= 3 && (run.accelSec > 1.3 * medAccel + dt || run.brakeSec > 1.3 * medStop + dt))
      {
        check = Severity.Check;
        detail +=
          run.brakeSec > 1.3 * medStop + dt
            ? " Braking was clearly slower than the other runs: check the brake resistor / drive."
            : " Acceleration was clearly slower than the other runs: check the drive belt / motor.";
      }
      if (temp != null)
      {
        // An entry is present because Analyse filled limits for every channel.
        var lim = r.Limits[temp.Name];
        var b = LabSignal.Basic(temp.V, run.i0, run.i1);
        // Uses the reading at the segment's first sample. If it is missing, F prints "-".
        var t0 = temp.V[run.i0];
        detail += $" Chamber {F(t0, 1)} → {F(b.Max, 1)} {temp.Unit}.";
        // The run is marked Check if the chamber's minimum or maximum during the run lies outside
        // a set range.
        if (lim.HasRange && (!lim.Inside(b.Max) || !lim.Inside(b.Min)))
        {
          check = Severity.Check;
          detail += $" It left {lim} {temp.Unit}: check the refrigeration.";
        }
      }
      Add(r, check, $"Run {ri} at {Clock(s, run.i0)}: {(check == Severity.Pass ? "normal" : "check")}", detail, speed.Name, run.i0, run.i1);
      // The full-speed stretch is stored as a hold at the nominal speed.
      r.Holds.Add(new Hold { I0 = run.full0, I1 = run.full1, Level = run.max, Channel = speed.Name });
    }
    r.KeyNumbers.Add(new KeyNumber { Label = "Runs", Value = runs.Count.ToString(Inv), Note = "rotor above 5 % of top speed" });
    r.KeyNumbers.Add(
      new KeyNumber
      {
        Label = "Top speed",
        Value = F(runs.Max(x => x.max), 0) + " " + speed.Unit,
      }
    );
    r.KeyNumbers.Add(
      new KeyNumber
      {
        Label = "Speed variation",
        Value = F(runs.Max(x => x.cv), 2) + " %",
        Note = "worst run (CV)",
        Severity = runs.Max(x => x.cv) > p.StabilityPct ? Severity.Check : Severity.Pass,
      }
    );
    r.KeyNumbers.Add(new KeyNumber { Label = "Braking", Value = Dur(medStop), Note = "typical, top speed to stop" });
    // Any Check or Fail finding switches the wording, including the gap finding added by Analyse.
    r.Headline =
      $"{runs.Count} run{(runs.Count == 1 ? "" : "s")} found. " +
      (r.Findings.Any(f => f.Severity >= Severity.Check) ? "Some need a look - see the findings." : "Every run reached its speed, held it steadily and stopped normally.");
  }

  // ------------------------------------------------------------------------------------ Lamp

  private static void Light(LabResult r, double dt)
  {
    // Measures warm-up time, steadiness, drift and dips of each light channel against its final
    // output.
    var s = r.Series;
    var p = r.Profile;
    var light = s.Channels.Where(c => c.Quantity == Quantity.Light).ToList();
    if (light.Count == 0)
      light = s.Channels.Where(c => c.Quantity == Quantity.Other).Take(1).ToList();
    if (light.Count == 0)
    {
      Add(r, Severity.Check, "No light-output channel found", "Choose another profile, or name the column (intensity, mW, lux ...).", "", -1, -1);
      General(r, dt);
      return;
    }
    foreach (var ch in light)
    {
      var v = ch.V;
      var n = v.Length;
      // The final output is the median of the last 20 % of samples.
      var final = LabSignal.Median(v, (int)(n * 0.8), n - 1);
      // A zero or NaN final output gives nothing to scale against, so that channel is skipped
      // without a finding.
      if (!(Math.Abs(final) > 0))
        continue;
      // The settling band is 1 % of the final output.
      var band = Math.Abs(final) * 0.01;
      var smooth = LabSignal.MedianFilter(v, dt, 60);
      var lastOut = -1;
      // Scans backwards for the last smoothed sample more than 1 % away from the final output.
      // Warm-up ends at the next sample. If no sample is out of band, warm-up is 0 s from the
      // first sample.
      for (var i = n - 1; i >= 0; i--)
        if (!double.IsNaN(smooth[i]) && Math.Abs(smooth[i] - final) > band)
        {
          lastOut = i;
          break;
        }
      var warm = Math.Min(n - 1, lastOut + 1);
      var warmUp = (s.T[warm] - s.T[0]).TotalSeconds;
      var bb = LabSignal.Basic(v, warm, n - 1);
      var cv = bb.Mean != 0 ? bb.Sd / Math.Abs(bb.Mean) * 100 : 0;
      // The spread from the 0.5th to the 99.5th percentile after warm-up, as a percentage of the
      // final output, so single spikes do not count.
      var peakPeak = (LabSignal.Percentile(Slice(v, warm, n - 1), 99.5) - LabSignal.Percentile(Slice(v, warm, n - 1), 0.5)) / Math.Abs(final) * 100;
      var drift = LabSignal.DriftPerHour(s.T, v, i => i >= warm);
      // True when the last sample itself is still out of band, which clamps warm to the last
      // sample.
      var neverSettled = lastOut >= n - 1;
      Add(
        r,
        neverSettled ? Severity.Check : Severity.Info,
        neverSettled ? ch.Name + " never neverSettled" : ch.Name + " warmed up in " + Dur(warmUp),
        neverSettled ? "It was still changing by more than 1 % at the end of the log." : $"Within ±1 % of its final {F(final, 3)} {ch.Unit} from {Clock(s, warm)}.",
        ch.Name,
        0,
        warm
      );
      // A CV above the limit fails. Otherwise a peak-to-peak spread above 3 times the limit is
      // Check. Example with a 1 % limit: CV 0.4 % with spread 2.5 % passes, and spread 3.5 % is
      // Check.
      var stab = cv > p.StabilityPct ? Severity.Fail : peakPeak > 3 * p.StabilityPct ? Severity.Check : Severity.Pass;
      Add(
        r,
        stab,
        ch.Name + " steadiness after warm-up: CV " + F(cv, 2) + " %",
        $"Peak to peak {F(peakPeak, 2)} % of the output (limit: CV {F(p.StabilityPct, 1)} %, peak to peak {F(3 * p.StabilityPct, 1)} %).",
        ch.Name,
        warm,
        n - 1
      );
      if (drift is { } dd)
      {
        // Drift as a percentage of the final output per hour. It is marked Check beyond half the
        // stability limit.
        var pct = dd / Math.Abs(final) * 100;
        Add(
          r,
          Math.Abs(pct) > p.StabilityPct / 2 ? Severity.Check : Severity.Info,
          ch.Name + " drift " + F(pct, 2, true) + " % per hour",
          Math.Abs(pct) > p.StabilityPct / 2 ? "A lamp or LED that keeps fading after warm-up is near the end of its life, or its cooling is poor." : "After warm-up.",
          ch.Name
        );
      }
      // The dip band is the larger of 3 % of the output and 3 standard deviations after warm-up.
      // Only dips starting after warm-up are kept.
      var dips = LabSignal.Disturbances(v, dt, final, Math.Max(band * 3, 3 * bb.Sd), 1, ch.Name).Where(d => d.I0 > warm).ToList();
      r.Events.AddRange(dips);
      if (dips.Count > 0)
        Add(
          r,
          Severity.Check,
          $"{ch.Name}: {dips.Count} dip{(dips.Count == 1 ? "" : "s")} or flash{(dips.Count == 1 ? "" : "es")}",
          $"The first at {Clock(s, dips[0].I0)} reached {F(dips[0].Peak, 3)} {ch.Unit}. Check the supply, the lamp holder and any shutter.",
          ch.Name,
          dips[0].I0,
          dips[^1].I1
        );

      // Key numbers come from the first light channel only.
      if (ch == light[0])
      {
        r.KeyNumbers.Add(
          new KeyNumber
          {
            Label = "Warm-up",
            Value = neverSettled ? "not neverSettled" : Dur(warmUp),
            Note = "to within ±1 %",
            Severity = neverSettled ? Severity.Check : Severity.Info,
          }
        );
        r.KeyNumbers.Add(new KeyNumber { Label = "Output", Value = F(final, 3) + " " + ch.Unit, Note = "after warm-up" });
        r.KeyNumbers.Add(new KeyNumber { Label = "Stability (CV)", Value = F(cv, 2) + " %", Note = "limit " + F(p.StabilityPct, 1) + " %", Severity = stab });
        r.KeyNumbers.Add(new KeyNumber { Label = "Drift", Value = drift is { } dr ? F(dr / Math.Abs(final) * 100, 2, true) + " %/h" : "-", Note = "after warm-up" });
      }
    }
  }

  // ------------------------------------------------------------------------------------- Pump

  private static void Pump(LabResult r, double dt)
  {
    // Judges each flow or pressure channel by its stops, its variation while running, its
    // pulsation and its drift.
    var s = r.Series;
    var p = r.Profile;
    var flows = s.Channels.Where(c => c.Quantity is Quantity.Flow or Quantity.Pressure).ToList();
    if (flows.Count == 0)
    {
      Add(r, Severity.Check, "No flow or pressure channel found", "Choose another profile, or name the column (flow, ml/min, bar ...).", "", -1, -1);
      General(r, dt);
      return;
    }
    foreach (var ch in flows)
    {
      var v = ch.V;
      var n = v.Length;
      // The median over the whole channel serves as the running level. Stops and running samples
      // are defined relative to 5 % of it.
      var runningLevel = LabSignal.Basic(v, 0, -1).Median;
      var stops = new List<LabEvent>();
      // Example: with a running level of 2.0 ml/min, readings below 0.1 count as stopped. A NaN
      // inside a stop extends it, and stops shorter than 10 s are not recorded. If the running
      // level is 0, nothing counts as a stop.
      for (var i = 0; i < n;)
      {
        if (double.IsNaN(v[i]) || Math.Abs(v[i]) >= 0.05 * Math.Abs(runningLevel))
        {
          i++;
          continue;
        }
        var st0 = i;
        while (i < n && (double.IsNaN(v[i]) || Math.Abs(v[i]) < 0.05 * Math.Abs(runningLevel)))
          i++;
        if ((i - st0) * dt >= 10)
          stops.Add(new LabEvent { I0 = st0, I1 = i - 1, Seconds = (i - st0) * dt, Peak = 0, Kind = "stop", Channel = ch.Name });
      }
      r.Events.AddRange(stops);

      // Mean and sample standard deviation (n - 1) are taken over running samples only, so stops
      // do not inflate the variation.
      var on = Enumerable.Range(0, n).Where(i => !double.IsNaN(v[i]) && Math.Abs(v[i]) >= 0.05 * Math.Abs(runningLevel)).Select(i => v[i]).ToList();
      var mean = on.Count > 0 ? on.Average() : 0;
      var sd = on.Count > 1 ? Math.Sqrt(on.Sum(x => (x - mean) * (x - mean)) / (on.Count - 1)) : 0;
      var cv = mean != 0 ? sd / Math.Abs(mean) * 100 : 0;
      // Pulsation is measured over the whole channel, stops included.
      var pulse = LabSignal.RipplePct(v, dt, 0, v.Length - 1);
      var drift = LabSignal.DriftPerHour(s.T, v, i => Math.Abs(v[i]) >= 0.05 * Math.Abs(runningLevel));

      // Any recorded stop makes the channel Fail.
      if (stops.Count > 0)
        Add(
          r,
          Severity.Fail,
          ch.Name + " stopped " + Times(stops.Count),
          $"The longest {Dur(stops.Max(x => x.Seconds))} from {Clock(s, stops.OrderByDescending(x => x.Seconds).First().I0)}. Check the tubing, the inlet and air in the line.",
          ch.Name,
          stops[0].I0,
          stops[^1].I1
        );
      var ok = cv <= p.StabilityPct;
      Add(
        r,
        ok ? Severity.Pass : Severity.Check,
        $"{ch.Name} {F(mean, 3)} {ch.Unit}, variation {F(cv, 2)} %",
        $"Limit {F(p.StabilityPct, 1)} %. Pulsation {F(pulse, 1)} % peak to peak within a minute{(pulse > 2 * p.StabilityPct ? " - worn pump head, a sticking check valve or a soft tube" : "")}.",
        ch.Name
      );
      // Drift is expressed as a percentage of the running mean per hour. It is skipped when the
      // mean is 0.
      if (drift is { } dd && mean != 0)
      {
        var pct = dd / Math.Abs(mean) * 100;
        Add(r, Math.Abs(pct) > p.StabilityPct ? Severity.Check : Severity.Info, ch.Name + " drift " + F(pct, 2, true) + " % per hour", Math.Abs(pct) > p.StabilityPct ? "A falling flow usually means a blockage building up or tubing that has lost its spring." : "While running.", ch.Name);
      }
      // Key numbers come from the first flow or pressure channel only.
      if (ch == flows[0])
      {
        r.KeyNumbers.Add(new KeyNumber { Label = ch.Name, Value = F(mean, 3) + " " + ch.Unit, Note = "mean while running" });
        r.KeyNumbers.Add(new KeyNumber { Label = "Variation (CV)", Value = F(cv, 2) + " %", Note = "limit " + F(p.StabilityPct, 1) + " %", Severity = ok ? Severity.Pass : Severity.Check });
        r.KeyNumbers.Add(new KeyNumber { Label = "Pulsation", Value = F(pulse, 1) + " %", Note = "peak to peak per minute" });
        r.KeyNumbers.Add(new KeyNumber { Label = "Stops", Value = stops.Count.ToString(Inv), Severity = stops.Count > 0 ? Severity.Fail : Severity.Pass });
      }
    }
  }

  // ---------------------------------------------------------------------------- Anything else

  private static void General(LabResult r, double dt)
  {
    // Describes every channel without judging it, except against limits that have a range. It also
    // serves as the fallback when a profile routine cannot find its channels.
    var s = r.Series;
    foreach (var ch in s.Channels)
    {
      // Channels that already have statistics are skipped, so a fallback does not repeat a
      // routine's work.
      if (r.Stats.Any(x => x.Channel == ch.Name))
        continue;
      var lim = r.Limits[ch.Name];
      var st = StatsFor(s, ch, lim, mkt: false);
      r.Stats.Add(st);
      var span = st.Max - st.Min;
      // Hold tolerances scale with the channel's span, 0.5 % and 0.05 %. For example, a span of 40
      // gives 0.2 and 0.02. The 1e-9 floor keeps a flat channel's tolerance above zero.
      var holds = LabSignal.Holds(ch.V, dt, Math.Max(1e-9, span * 0.005), Math.Max(1e-9, span * 0.0005), 120, 60, ch.Name);
      r.Holds.AddRange(holds);
      // Lists at most six distinct hold levels, with an ellipsis when there are more.
      var msg = holds.Count == 0 ? "no steady stretch" : $"{holds.Count} steady stretch{(holds.Count == 1 ? "" : "es")} (levels {string.Join(", ", holds.Select(h => F(h.Level, 2)).Distinct().Take(6))}{(holds.Select(h => F(h.Level, 2)).Distinct().Count() > 6 ? " …" : "")})";
      Add(r, Severity.Info, $"{ch.Name}: {F(st.Min, 2)} to {F(st.Max, 2)} {ch.Unit}, mean {F(st.Mean, 2)}", $"{msg}; standard deviation {F(st.Sd, 3)} {ch.Unit}.", ch.Name);

      if (lim.HasRange)
      {
        var exc = LabSignal.Excursions(ch.V, dt, lim, r.Profile.MinExcursionSec, ch.Name);
        r.Events.AddRange(exc);
        var px = st.InRangePct ?? 100;
        Add(
          r,
          px >= 99.9 ? Severity.Pass : px >= 95 ? Severity.Check : Severity.Fail,
          ch.Name + " in range " + F(px, 1) + " % of the time",
          $"Limits {lim} {ch.Unit}; {exc.Count} excursion{(exc.Count == 1 ? "" : "s")} of {Dur(r.Profile.MinExcursionSec)} or longer.",
          ch.Name
        );
      }

      // A trend is reported only when it adds up over the log to more than 20 % of the span. For
      // example, 0.1/h over 24 h gives 2.4, which exceeds 2 for a span of 10.
      if (st.DriftPerHour is { } dph && span > 0 && Math.Abs(dph) * s.Duration.TotalHours > span * 0.2)
        Add(r, Severity.Info, $"{ch.Name} trend {F(dph, 3, true)} {ch.Unit} per hour", "A steady change across the whole log.", ch.Name);
    }

    // Summary numbers are added only when no routine has put key numbers in the result.
    if (r.KeyNumbers.Count == 0)
    {
      r.KeyNumbers.Add(new KeyNumber { Label = "Channels", Value = s.Channels.Count.ToString(Inv) });
      r.KeyNumbers.Add(new KeyNumber { Label = "Log length", Value = Dur(s.Duration.TotalSeconds) });
      r.KeyNumbers.Add(new KeyNumber { Label = "Sample every", Value = Dur(s.Dt) });
      r.KeyNumbers.Add(new KeyNumber { Label = "Rows", Value = s.Count.ToString("#,0", Inv) });
    }
  }

  // ------------------------------------------------------------------------------- Statistics

  public static ChannelStats StatsFor(LabSeries s, LabChannel ch, ChannelLimits lim, bool mkt)
  {
    // Whole-channel statistics from LabSignal.Basic, plus time in range, drift and optional MKT.
    var b = LabSignal.Basic(ch.V, 0, -1);
    var st = new ChannelStats
    {
      Channel = ch.Name,
      N = b.N,
      Min = b.Min,
      Max = b.Max,
      Mean = b.Mean,
      Sd = b.Sd,
      Median = b.Median,
      Limits = lim,
    };
    // Each reading is weighted by the time to the next sample, capped at 3 × Dt, and the last
    // sample gets Dt. Example: with Dt = 60 s, a reading before a 30-minute gap counts for 180 s,
    // so a gap cannot dominate the percentage.
    if (lim.HasRange && b.N > 0)
    {
      // Weight each reading by the time it covers.
      var within = 0.0;
      var total = 0.0;
      for (var i = 0; i < s.Count; i++)
        if (!double.IsNaN(ch.V[i]))
        {
          var w = i + 1 < s.Count ? Math.Min((s.T[i + 1] - s.T[i]).TotalSeconds, s.Dt * 3) : s.Dt;
          total += w;
          if (lim.Inside(ch.V[i]))
            within += w;
        }
      // Null when no reading was present, which callers treat as 100 %.
      st.InRangePct = total > 0 ? within / total * 100 : null;
    }
    var normal = lim.Target ?? b.Median;
    var band = lim.Band ?? Math.Max(3 * b.Sd, 1e-9);
    // Drift is fitted only on samples within the band of the normal level, so door openings and
    // other disturbances do not tilt it.
    st.DriftPerHour = LabSignal.DriftPerHour(s.T, ch.V, i => Math.Abs(ch.V[i] - normal) <= band);
    if (mkt)
      st.Mkt = LabSignal.MeanKineticTemperature(ch.V);
    return st;
  }

  /// <summary>
  /// Reports a channel's excursions: up to three one by one, and more than three as a single
  /// summary.
  /// </summary>
  private static void ReportExcursions(LabResult r, LabChannel ch, ChannelLimits lim, List<LabEvent> exc)
  {
    if (exc.Count == 0)
      return;
    // Measures how far each peak lies beyond the limit on the side it crossed. It expects that
    // limit to be set.
    string desc(LabEvent e) => $"{F(e.Peak, 1)} {ch.Unit} ({F(e.Above ? e.Peak - lim.High!.Value : lim.Low!.Value - e.Peak, 1)} {ch.Unit} beyond {F(e.Above ? lim.High!.Value : lim.Low!.Value, 1)} {ch.Unit})";
    if (exc.Count <= 3)
    {
      foreach (var e in exc)
      {
        // An excursion of 30 minutes or more is Fail; a shorter one is Check.
        var sev = e.Seconds >= 1800 ? Severity.Fail : Severity.Check;
        Add(
          r,
          sev,
          $"{ch.Name} {(e.Above ? "above" : "below")} its limit for {Dur(e.Seconds)}",
          $"From {Clock(r.Series, e.I0)}, reaching {desc(e)}.{(sev == Severity.Fail ? " Half an hour or more: check what was stored or grown." : "")}",
          ch.Name,
          e.I0,
          e.I1
        );
      }
      return;
    }
    var longest = exc.OrderByDescending(e => e.Seconds).First();
    // Furthest means the largest distance beyond the limit that was crossed, not the highest
    // reading.
    var furthest = exc.OrderByDescending(e => e.Above ? e.Peak - lim.High!.Value : lim.Low!.Value - e.Peak).First();
    var sv = longest.Seconds >= 1800 ? Severity.Fail : Severity.Check;
    Add(
      r,
      sv,
      $"{ch.Name} beyond its limits {exc.Count} times ({Dur(exc.Sum(e => e.Seconds))} in all)",
      $"The longest {Dur(longest.Seconds)} from {Clock(r.Series, longest.I0)}; the furthest {desc(furthest)} at {Clock(r.Series, furthest.I0)}. Every one is listed under Events.{(sv == Severity.Fail ? " Half an hour or more at once: check what was stored or grown." : "")}",
      ch.Name,
      longest.I0,
      longest.I1
    );
  }

  private static string DefaultHeadline(LabResult r)
  {
    // Only Fail and Check findings are counted. Pass and Info findings leave the wording
    // unchanged.
    var fails = r.Findings.Count(f => f.Severity == Severity.Fail);
    var checks = r.Findings.Count(f => f.Severity == Severity.Check);
    var dur = Dur(r.Series.Duration.TotalSeconds);
    var basic = $"{dur} of data from {r.Series.Channels.Count} channel{(r.Series.Channels.Count == 1 ? "" : "s")}";
    // An Info verdict means no finding was judged, so the headline asks for limits instead of
    // giving a result.
    if (r.Verdict == Severity.Info)
      return basic + ". No limits are set, so nothing is judged yet: the findings describe what the data does. Set limits to get a verdict.";
    if (fails > 0)
      return basic + $". {fails} finding{(fails == 1 ? "" : "s")} fail{(fails == 1 ? "s" : "")} the limits of the {r.Profile.Name} profile" + (checks > 0 ? $" and {checks} need{(checks == 1 ? "s" : "")} a look" : "") + ".";
    if (checks > 0)
      return basic + $". Within limits overall, but {checks} finding{(checks == 1 ? "" : "s")} need{(checks == 1 ? "s" : "")} a look.";
    return basic + ". Everything checked is within the limits of the " + r.Profile.Name + " profile.";
  }

  // ------------------------------------------------------------------------------- Shared bits

  private static void Add(LabResult r, Severity s, string title, string detail, string channel = "", int i0 = -1, int i1 = -1) =>
    r.Findings.Add(new Finding { Severity = s, Title = title, Detail = detail, Channel = channel, I0 = i0, I1 = i1 });

  /// <summary>
  /// Replaces a missing reading with 20 in the thermal cycler run split. Its effect there is noted
  /// where the split is made.
  /// </summary>
  private static double Nz(double v) => double.IsNaN(v) ? 20 : v;

  /// <summary>
  /// A lazy view of v from i0 to i1 inclusive, clipped to the array at both ends.
  /// </summary>
  private static IEnumerable<double> Slice(double[] v, int i0, int i1)
  {
    for (var i = Math.Max(0, i0); i <= i1 && i < v.Length; i++)
      yield return v[i];
  }

  /// <summary>
  /// Rounds first and then formats with thousands separators. A negative value that rounds to zero
  /// loses its minus sign, so -0.04 at 1 decimal gives "0.0". With sign set, positive values get
  /// "+", for example "+0.46" for 0.456 at 2 decimals.
  /// </summary>
  public static string F(double v, int dec, bool sign = false)
  {
    if (double.IsNaN(v))
      return "-";
    if (double.IsInfinity(v))
      return v > 0 ? "∞" : "-∞";
    var s = Math.Round(v, dec).ToString("N" + dec, Inv);
    if (s.StartsWith("-") && Math.Round(v, dec) == 0)
      s = s[1..];
    return sign && Math.Round(v, dec) > 0 ? "+" + s : s;
  }

  /// <summary>
  /// Examples: 0.5 gives "0.5 s", 75 gives "75 s", 125 gives "2 min 05 s", 659 gives "11 min", 5400
  /// gives "1 h 30 min", and 200000 gives "2 d 8 h". Negative input reads as 0.
  /// </summary>
  public static string Dur(double seconds)
  {
    if (double.IsNaN(seconds))
      return "-";
    seconds = Math.Max(0, seconds);
    if (seconds < 1)
      return seconds.ToString("0.##", Inv) + " s";
    if (seconds < 90)
      return $"{Math.Round(seconds):0} s";
    if (seconds < 3600)
    {
      var m = (int)(seconds / 60);
      var sec = (int)Math.Round(seconds - (m * 60));
      // Rounding can carry to 60 seconds. For example, 719.6 s becomes 11 min 60 s, then 12 min 0
      // s, and prints as "12 min".
      if (sec == 60)
      {
        m++;
        sec = 0;
      }
      // From 10 minutes up, and on whole minutes, only rounded minutes are shown.
      return sec == 0 || m >= 10 ? $"{(int)Math.Round(seconds / 60)} min" : $"{m} min {sec:00} s";
    }
    // Below 48 hours the result is shown as hours and minutes; longer spans use days and hours.
    if (seconds < 172800)
    {
      var h = (int)(seconds / 3600);
      var m = (int)Math.Round((seconds - h * 3600) / 60);
      if (m == 60)
      {
        h++;
        m = 0;
      }
      return $"{h} h {m:00} min";
    }
    var d = (int)(seconds / 86400);
    return $"{d} d {(int)Math.Round((seconds - (d * 86400)) / 3600)} h";
  }

  /// <summary>
  /// Words for 1 and 2 occurrences, digits for 3 or more.
  /// </summary>
  private static string Times(int n) => n == 1 ? "once" : n == 2 ? "twice" : n + " times";

  /// <summary>
  /// An index outside the log, such as the -1 of an unplaced finding, gives an empty string. Logs
  /// longer than 20 hours also show the day and month.
  /// </summary>
  public static string Clock(LabSeries s, int i) => i < 0 || i >= s.Count ? "" : s.T[i].ToString(s.Duration.TotalHours > 20 ? "dd/MM HH:mm" : "HH:mm", Inv);
}
