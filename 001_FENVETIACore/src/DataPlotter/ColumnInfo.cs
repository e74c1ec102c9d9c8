/*
 * Holds one parsed data column: raw and display names, unit, nullable values, a plotting default
 * and notes, plus a finite-only value view and a unit-suffixed label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace FENVETIA.Core.DataPlotter
{
public sealed class ColumnInfo
{
public int Index;
public string RawName = "";
public string Name = "";
public string Unit = "";
public List<double?> Values = new();
public bool PlottedDefault = true;
public string ExcludedReason = "";
public string Warning = "";
public List<double> ValidValues =>
Values.Where(v => v.HasValue && double.IsFinite(v.Value)).Select(v => v.Value).ToList();
public string DisplayLabel => string.IsNullOrEmpty(Unit) ? Name : $"{Name} [{Unit}]";
}
}
