/*
 * Saves and loads the per-bed resident records as text: Serialize writes a header line and one
 * tab-separated line of seven fields per bed, and Parse reads that back, skipping whatever it
 * cannot read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Renegades.Core;

public sealed class ResidentRecord
{
    public string Bed = "";
    public long Creator;
    public bool Accepted;
    public bool Spawned;
    public double RespawnAt;
    public float X;
    public float Z;
}

/// <summary>The resident beds, saved as tab-separated lines under a header.</summary>
public sealed class ResidentState
{
    public const string Header = "# elralix.Renegades residents v1";

    public List<ResidentRecord> Beds = new();

    public ResidentRecord Find(string bed)
    {
        return Beds.Find(r => r.Bed == bed);
    }

    /// <summary>
    /// The round-trip "R" format with the invariant culture lets a double read back as the same
    /// value under any locale.
    /// </summary>
    static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    public string Serialize()
    {
        var sb = new StringBuilder();
        sb.Append(Header).Append('\n');
        foreach (var r in Beds)
        {
            sb.Append(r.Bed).Append('\t').Append(r.Creator.ToString(CultureInfo.InvariantCulture)).Append('\t')
              .Append(r.Accepted ? '1' : '0').Append('\t').Append(r.Spawned ? '1' : '0').Append('\t')
              .Append(F(r.RespawnAt)).Append('\t').Append(F(r.X)).Append('\t').Append(F(r.Z)).Append('\n');
        }
        return sb.ToString();
    }

    public static ResidentState Parse(string text)
    {
        var s = new ResidentState();
        if (string.IsNullOrEmpty(text)) return s;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in text.Split('\n'))
        {
            string line = raw.Trim('\r', ' ');
            // The header and any other line starting with '#' are skipped.
            if (line.Length == 0 || line[0] == '#') continue;
            var f = line.Split('\t');
            // A line with fewer than seven fields, an empty bed key or a bed already seen is
            // dropped, so the first record for a bed wins; a bad number drops the line too.
            if (f.Length < 7 || f[0].Length == 0 || !seen.Add(f[0])) continue;
            if (!long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long creator)) continue;
            if (!double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double at)) continue;
            if (!float.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.TryParse(f[6], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) continue;
            // Only "1" reads as true; any other flag text is false.
            s.Beds.Add(new ResidentRecord { Bed = f[0], Creator = creator, Accepted = f[2] == "1", Spawned = f[3] == "1", RespawnAt = at, X = x, Z = z });
        }
        return s;
    }
}
