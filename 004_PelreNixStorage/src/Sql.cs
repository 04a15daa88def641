using Microsoft.Data.Sqlite;

namespace PelreNix.Storage;

/// <summary>Tiny helpers to keep repo code readable (avoids repeating 'new SqliteParameter').</summary>
public static class Sql
{
    /// <summary>
    /// Maps null to DBNull.Value so a null binds as SQL NULL.
    /// </summary>
    public static SqliteParameter P(string name, object? value) => new(name, value ?? DBNull.Value);
}
