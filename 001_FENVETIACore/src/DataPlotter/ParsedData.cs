/*
 * Holds everything parsed from one data file: source, encoding, delimiter, header, timestamps,
 * columns, raw rows and diagnostics. A numeric X column is carried as DateTime values through
 * EncodeX and DecodeX.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace FENVETIA.Core.DataPlotter
{
public sealed class ParsedData
{
public string Path = "";
public string Encoding = "";
public string? Delimiter;
public List<string> HeaderFields = new();
public List<DateTime> Timestamps = new();
public bool IsTimeSeries = true; // X is a date+time, else a numeric column
public string XName = "Time";
public string XUnit = ""; // for a numeric X column
public double XEncodeScale = 1.0; // DateTime stored as epoch + (x - min) * scale seconds
public double XEncodeMin;
public static readonly DateTime XEpoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
public DateTime EncodeX(double x) => XEpoch.AddSeconds((x - XEncodeMin) * XEncodeScale);
/// <summary>
/// These invert each other while XEncodeScale is nonzero; e.g. min 10, scale 2: x=13 encodes to
/// epoch + 6 s and decodes to 13. Scale 0 decodes everything to XEncodeMin.
/// </summary>
public double DecodeX(DateTime t) => XEncodeScale != 0 ? XEncodeMin + (t - XEpoch).TotalSeconds / XEncodeScale : XEncodeMin;
public string XDisplayLabel => IsTimeSeries ? "Time" : (string.IsNullOrEmpty(XUnit) ? (XName.Length > 0 ? XName : "X") : $"{XName} [{XUnit}]");
public (int a, int b) TimestampIndices;
public List<ColumnInfo> Columns = new();
public List<string[]> DataRows = new();
public List<string> Warnings = new();
public int SkippedLines;
public int DuplicateTimestamps;
public List<string> MetadataLines = new();
/// <summary>
/// A null or unlisted delimiter is reported as Whitespace.
/// </summary>
public string DelimiterName => Delimiter switch { "\t" => "Tab", "," => "Comma", ";" => "Semicolon", "|" => "Pipe", _ => "Whitespace" };
}
}
