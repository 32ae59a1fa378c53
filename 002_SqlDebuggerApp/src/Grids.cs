using System.Data;
using System.Windows.Media;
using SqlInterp;

namespace SqlDebugger.App;

using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Colors = System.Windows.Media.Colors;

internal static class Grids
{
    /// <summary>A result set as a table whose cell values are the formatted text of each value; empty or repeated column names get unique ones.</summary>
    public static DataView ToView(ResultSet set)
    {
        var table = new DataTable();
        // Case-insensitive, as SQL Server column names are: "Id" and "ID" would clash.
        var used = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in set.Columns)
        {
            var basis = string.IsNullOrEmpty(name) ? "(No column name)" : name;
            var column = basis;
            // Add fails on a repeat and the suffix grows until unique: "a", "a", "a" becomes "a",
            // "a (2)", "a (3)".
            for (int suffix = 2; !used.Add(column); suffix++) column = $"{basis} ({suffix})";
            table.Columns.Add(column, typeof(string));
        }
        foreach (var row in set.Rows)
            table.Rows.Add(row.Select(v => Shorten(Sql.Format(v))).ToArray());
        return table.DefaultView;
    }

    /// <summary>Values over 400 characters are cut, with their length noted.</summary>
    public static string Shorten(string s) => s.Length <= 400 ? s : $"{s[..400]}… ({s.Length:N0} characters)";
}
