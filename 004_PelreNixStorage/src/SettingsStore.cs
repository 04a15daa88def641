/*
 * Stores settings as raw JSON strings keyed by name in the Settings table, offering single reads,
 * single upserts and a batched upsert run in one transaction.
 */
using Microsoft.Data.Sqlite;

namespace PelreNix.Storage;

public sealed class SettingsStore : ISettingsStore
{
    private readonly Database _db;

    public SettingsStore(Database db) => _db = db;

    public async Task<string?> GetAsync(string key, CancellationToken ct = default) {
        using var r = await _db.QueryAsync("SELECT Json FROM Settings WHERE Key=@k", ct, P("@k", key)).ConfigureAwait(false);
        // A missing key returns null rather than an empty string, so callers can tell an absent
        // setting from a stored empty one.
        if (!await r.ReadAsync(ct).ConfigureAwait(false)) return null;
        return r.GetString(0);
    }

    /// <summary>
    /// Upserts on Key: a new key inserts a row, an existing one has Json and UpdatedAt replaced.
    /// </summary>
    public Task SetAsync(string key, string json, CancellationToken ct = default)
        => _db.ExecuteAsync(@"INSERT INTO Settings(Key, Json, UpdatedAt) VALUES(@k,@j,@at)
ON CONFLICT(Key) DO UPDATE SET Json=excluded.Json, UpdatedAt=excluded.UpdatedAt;", ct,
            P("@k", key), P("@j", json), P("@at", DateTime.UtcNow.ToString("o")));

    public Task SetManyAsync(
        IReadOnlyDictionary<string, string> values,
        CancellationToken ct = default)
        => _db.WithTransactionAsync(async tx =>
        {
            foreach (var (key, json) in values) {
                using var command = _db.CreateCommand(@"INSERT INTO Settings(Key, Json, UpdatedAt) VALUES(@k,@j,@at)
ON CONFLICT(Key) DO UPDATE SET Json=excluded.Json, UpdatedAt=excluded.UpdatedAt;");
                command.Transaction = tx;
                command.Parameters.Add(P("@k", key));
                command.Parameters.Add(P("@j", json));
                command.Parameters.Add(P("@at", DateTime.UtcNow.ToString("o")));
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            return true;
        }, ct);

    private static SqliteParameter P(string name, object value) => new(name, value ?? DBNull.Value);
}
