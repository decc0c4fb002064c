/*
 * Small helpers that bind command parameters and read nullable columns by name, mapping SQL NULL
 * to and from C# null.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace OblaVo.Core.Storage;

internal static class SqliteValue
{
    public static void Add(SqliteCommand command, string name, object? value)
        => command.Parameters.AddWithValue(name, value ?? DBNull.Value);

    public static string? String(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal)
            ? null
            : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    public static long? Int64(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        if (reader.IsDBNull(ordinal)) return null;

        var raw = reader.GetValue(ordinal);
        // INTEGER values arrive as long; any other value is parsed as invariant integer text, so
        // "42" gives 42, while 3.5 or non-numeric text gives null.
        return raw is long value
            ? value
            : long.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value
                : null;
    }
}
