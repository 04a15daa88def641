/*
 * Holds the glossary shared by all games in the Glossary table and exposes it to translation
 * through IGlossaryStore. Reads return GlossaryEntry records sorted case-insensitively by Source,
 * with a short timeout on the translation path; writes upsert on the raw Source text, update or
 * delete by Id, or import a batch inside one transaction. ExportAsync reads the whole table and
 * serializes it to indented JSON held in memory.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using PelreNix.Common;

namespace PelreNix.Storage;

/// <summary>
/// Whether a term applies to every game or only to one.
/// </summary>
public enum GlossaryScope { Global, Game }

/// <summary>
/// One glossary row, shared or per game. EffectiveScope and VisibleInMainEditor are not stored;
/// the App sets them while it merges an import.
/// </summary>
public sealed record GlossaryEntry(long Id, string Source, string Target, bool Force, string Category, DateTime UpdatedAt)
{
    /// <summary>
    /// The readers in these stores never set it, so entries they return carry the enum default,
    /// Global.
    /// </summary>
    public GlossaryScope EffectiveScope { get; init; }
    /// <summary>
    /// Likewise left at its default, false, by the readers in these stores.
    /// </summary>
    public bool VisibleInMainEditor { get; init; }
}

public sealed class GlossaryStore : IGlossaryStore
{
    private readonly Database _db;

    /// <summary>
    /// Used only by GetAllForTranslationAsync, the one read that IGlossaryStore exposes.
    /// </summary>
    private const int TranslationReadCommandTimeoutSeconds = 1;

    public GlossaryStore(Database db) => _db = db;

    public Task<IReadOnlyList<GlossaryEntry>> GetAllAsync(CancellationToken ct = default)
        => GetAllCoreAsync(ct, null);

    public Task<IReadOnlyList<GlossaryEntry>> GetAllForTranslationAsync(CancellationToken ct = default)
        => GetAllCoreAsync(ct, TranslationReadCommandTimeoutSeconds);

    private async Task<IReadOnlyList<GlossaryEntry>> GetAllCoreAsync(CancellationToken ct, int? commandTimeoutSeconds) {
        var list = new List<GlossaryEntry>();
        using var reader = commandTimeoutSeconds is { } timeout
            ? await _db.QueryWithTimeoutAsync(
                "SELECT Id,Source,Target,Force,Category,UpdatedAt FROM Glossary ORDER BY Source COLLATE NOCASE",
                timeout,
                ct).ConfigureAwait(false)
            : await _db.QueryAsync("SELECT Id,Source,Target,Force,Category,UpdatedAt FROM Glossary ORDER BY Source COLLATE NOCASE", ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            list.Add(new GlossaryEntry(reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                reader.GetInt64(3) != 0, reader.GetString(4), DateTime.Parse(reader.GetString(5), null, DateTimeStyles.RoundtripKind)));
        return list;
    }

    /// <summary>
    /// The conflict target is Source itself, with no normalized key, so matching depends on the
    /// exact text as the column compares it. A conflict keeps the row's Id and replaces Target,
    /// Force, Category and UpdatedAt.
    /// </summary>
    public Task UpsertAsync(string source, string target, bool force, string category, CancellationToken ct = default)
        => _db.ExecuteAsync(@"INSERT INTO Glossary(Source, Target, Force, Category, UpdatedAt) VALUES(@s,@t,@f,@c,@at)
ON CONFLICT(Source) DO UPDATE SET Target=excluded.Target, Force=excluded.Force,
    Category=excluded.Category, UpdatedAt=excluded.UpdatedAt;", ct,
            P("@s", source), P("@t", target), P("@f", force ? 1 : 0), P("@c", category), P("@at", DateTime.UtcNow.ToString("o")));

    /// <summary>
    /// Source can change here; since the upsert's conflict target needs a unique index on Source,
    /// renaming a term to an existing Source fails on that index. An unknown id updates nothing.
    /// </summary>
    public Task UpdateAsync(long id, string source, string target, bool force, string category, CancellationToken ct = default)
        => _db.ExecuteAsync("UPDATE Glossary SET Source=@s, Target=@t, Force=@f, Category=@c, UpdatedAt=@at WHERE Id=@id", ct,
            P("@s", source), P("@t", target), P("@f", force ? 1 : 0), P("@c", category), P("@at", DateTime.UtcNow.ToString("o")),
            P("@id", id));

    public Task RemoveAsync(long id, CancellationToken ct = default)
        => _db.ExecuteAsync("DELETE FROM Glossary WHERE Id=@id", ct, P("@id", id));

    public async Task ImportAsync(IEnumerable<GlossaryEntry> entries, bool replace, CancellationToken ct = default) {
        await _db.WithTransactionAsync(async tx =>
        {
            // With replace set, every global row is removed first within the same transaction, so
            // afterwards the table holds exactly the imported terms.
            if (replace) using (var cmd = _db.CreateCommand("DELETE FROM Glossary;")) {
                    cmd.Transaction = tx;
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            // Entry Id, UpdatedAt and scope are not written; repeated sources end as one row
            // holding the last entry's values.
            foreach (var e in entries) {
                using var cmd = _db.CreateCommand(@"INSERT INTO Glossary(Source, Target, Force, Category, UpdatedAt) VALUES(@s,@t,@f,@c,@at)
ON CONFLICT(Source) DO UPDATE SET Target=excluded.Target, Force=excluded.Force,
    Category=excluded.Category, UpdatedAt=excluded.UpdatedAt;");
                cmd.Transaction = tx;
                cmd.Parameters.Add(P("@s", e.Source));
                cmd.Parameters.Add(P("@t", e.Target));
                cmd.Parameters.Add(P("@f", e.Force ? 1 : 0));
                cmd.Parameters.Add(P("@c", e.Category));
                cmd.Parameters.Add(P("@at", DateTime.UtcNow.ToString("o")));
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            // The value is discarded; WithTransactionAsync takes a function with a result.
            return 0;
        }, ct).ConfigureAwait(false);
    }

    public async Task<Stream> ExportAsync(CancellationToken ct = default) {
        // Uses the untimed read, so an export is not bound by the one-second limit.
        var list = await GetAllAsync(ct).ConfigureAwait(false);
        // Only Source, Target, Force and Category are exported, under those property names beside
        // a fixed schema tag; Id, UpdatedAt and scope are dropped.
        var payload = new { schema = "quadarel-glossary/1", entries = list.Select(e => new { e.Source, e.Target, e.Force, e.Category }) };
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // The stream wraps the byte array read-only and starts at position zero; the caller owns
        // and disposes it.
        return new MemoryStream(bytes, false);
    }

    private static SqliteParameter P(string name, object value) => new(name, value ?? DBNull.Value);
}
