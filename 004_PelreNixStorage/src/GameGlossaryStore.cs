/*
 * Keeps a per-game glossary in the GameGlossary table: each row belongs to a game id, carries a
 * display game name, and is matched on upsert by a SourceKey derived from Source with
 * TextUtils.NormalizeForCache. GetScopesAsync lists the games that have terms, the two reads
 * return one game's entries as GlossaryEntry records, and every write recomputes SourceKey from
 * Source so key and text stay in step. ImportAsync runs its optional delete and all its upserts
 * inside one call to Database.WithTransactionAsync, and null arguments become SQL NULL through the
 * local P helper.
 */
using Microsoft.Data.Sqlite;
using PelreNix.Common;

namespace PelreNix.Storage;

public sealed class GameGlossaryStore
{
    private readonly Database _db;

    /// <summary>
    /// Applied only by GetAllForTranslationAsync; GetAllAsync passes null.
    /// </summary>
    private const int TranslationReadCommandTimeoutSeconds = 1;

    public GameGlossaryStore(Database db) => _db = db;

    public async Task<IReadOnlyList<(string GameId, string GameName)>> GetScopesAsync(CancellationToken ct = default) {
        var scopes = new List<(string GameId, string GameName)>();
        // GROUP BY GameId yields one row per game, and MAX(GameName) picks the greatest name among
        // that game's rows, since each write stores its own gameName and rows can disagree: with
        // "" and "Farm" stored, MAX returns "Farm". Games sort by that name case-insensitively,
        // with GameId breaking ties between equal names.
        using var reader = await _db.QueryAsync(
            "SELECT GameId,MAX(GameName) FROM GameGlossary " +
            "GROUP BY GameId ORDER BY MAX(GameName) COLLATE NOCASE,GameId", ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false)) {
            var id = reader.GetString(0);
            var stored = reader.GetString(1);
            // An empty or whitespace name falls back to the game id, so a game whose rows all
            // carry "" is listed under its id.
            scopes.Add((id, string.IsNullOrWhiteSpace(stored) ? id : stored));
        }
        return scopes;
    }

    public async Task<IReadOnlyList<GlossaryEntry>> GetAllAsync(string gameId, CancellationToken ct = default)
        => await GetAllCoreAsync(gameId, ct, null).ConfigureAwait(false);

    public Task<IReadOnlyList<GlossaryEntry>> GetAllForTranslationAsync(string gameId, CancellationToken ct = default)
        => GetAllCoreAsync(gameId, ct, TranslationReadCommandTimeoutSeconds);

    private async Task<IReadOnlyList<GlossaryEntry>> GetAllCoreAsync(
        string gameId,
        CancellationToken ct,
        int? commandTimeoutSeconds) {
        var list = new List<GlossaryEntry>();
        // The Id read here is what UpdateAsync and RemoveAsync take to address a single row.
        using var reader = commandTimeoutSeconds is { } timeout
            ? await _db.QueryWithTimeoutAsync(
                "SELECT Id,Source,Target,Force,Category,UpdatedAt FROM GameGlossary WHERE GameId=@g ORDER BY Source COLLATE NOCASE",
                timeout,
                ct,
                P("@g", gameId)).ConfigureAwait(false)
            : await _db.QueryAsync("SELECT Id,Source,Target,Force,Category,UpdatedAt FROM GameGlossary WHERE GameId=@g ORDER BY Source COLLATE NOCASE", ct,
            P("@g", gameId)).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            list.Add(new GlossaryEntry(reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                reader.GetInt64(3) != 0, reader.GetString(4), DateTime.Parse(reader.GetString(5), null,
                System.Globalization.DateTimeStyles.RoundtripKind)));
        return list;
    }

    public Task UpsertAsync(
        string gameId,
        string gameName,
        string source,
        string target,
        bool force,
        string category,
        CancellationToken ct = default) {
        // The normalized key, not Source, is the conflict target, so two sources with the same key
        // share one row and the later call overwrites Source, Target, Force, Category and
        // GameName.
        var key = TextUtils.NormalizeForCache(source);
        return _db.ExecuteAsync(@"INSERT INTO GameGlossary(GameId,SourceKey,Source,Target,Force,Category,UpdatedAt,GameName)
VALUES(@g,@k,@s,@t,@f,@c,@at,@gn)
ON CONFLICT(GameId,SourceKey) DO UPDATE SET Source=excluded.Source, Target=excluded.Target,
    Force=excluded.Force, Category=excluded.Category, UpdatedAt=excluded.UpdatedAt, GameName=excluded.GameName;", ct,
            P("@g", gameId), P("@k", key), P("@s", source), P("@t", target), P("@f", force ? 1 : 0),
            P("@c", category), P("@at", DateTime.UtcNow.ToString("o")), P("@gn", gameName));
    }

    /// <summary>
    /// Addresses a row by Id and GameId together, so an id belonging to another game updates
    /// nothing. SourceKey is recomputed from the new Source; because the upserts' conflict target
    /// needs a unique index on (GameId, SourceKey), changing Source to text whose key already
    /// exists in this game fails on that index.
    /// </summary>
    public Task UpdateAsync(
        string gameId,
        string gameName,
        long id,
        string source,
        string target,
        bool force,
        string category,
        CancellationToken ct = default) => _db.ExecuteAsync(@"UPDATE GameGlossary SET SourceKey=@k,Source=@s,Target=@t,Force=@f,Category=@c,UpdatedAt=@at,GameName=@gn
WHERE GameId=@g AND Id=@id;", ct,
            P("@g", gameId), P("@id", id), P("@k", TextUtils.NormalizeForCache(source)), P("@s", source), P("@t", target),
            P("@f", force ? 1 : 0), P("@c", category), P("@at", DateTime.UtcNow.ToString("o")), P("@gn", gameName));

    /// <summary>
    /// Both columns must match; an unknown id deletes nothing.
    /// </summary>
    public Task RemoveAsync(string gameId, long id, CancellationToken ct = default)
        => _db.ExecuteAsync("DELETE FROM GameGlossary WHERE GameId=@g AND Id=@id", ct,
            P("@g", gameId), P("@id", id));

    /// <summary>
    /// Only Source, Target, Force and Category are taken from each entry, written under this call's
    /// gameId and gameName; entry Id, UpdatedAt and scope properties are ignored.
    /// </summary>
    public async Task ImportAsync(string gameId, string gameName, IEnumerable<GlossaryEntry> entries, bool replace,
        CancellationToken ct = default) {
        await _db.WithTransactionAsync(async tx =>
        {
            // With replace set, only this game's rows are deleted, inside the same transaction as
            // the inserts that follow, so other games are untouched.
            if (replace) using (var delete = _db.CreateCommand("DELETE FROM GameGlossary WHERE GameId=@g;")) {
                    delete.Transaction = tx;
                    delete.Parameters.Add(P("@g", gameId));
                    await delete.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            // The sequence is enumerated inside the transaction; duplicate keys in it collapse to
            // one row holding the last entry's values, and each row gets its own UtcNow timestamp.
            foreach (var entry in entries) {
                using var command = _db.CreateCommand(@"INSERT INTO GameGlossary(GameId,SourceKey,Source,Target,Force,Category,UpdatedAt,GameName)
VALUES(@g,@k,@s,@t,@f,@c,@at,@gn)
ON CONFLICT(GameId,SourceKey) DO UPDATE SET Source=excluded.Source, Target=excluded.Target,
    Force=excluded.Force, Category=excluded.Category, UpdatedAt=excluded.UpdatedAt, GameName=excluded.GameName;");
                // Each command is attached to tx so it runs inside the transaction opened by
                // WithTransactionAsync, as the delete above is.
                command.Transaction = tx;
                command.Parameters.Add(P("@g", gameId));
                command.Parameters.Add(P("@k", TextUtils.NormalizeForCache(entry.Source)));
                command.Parameters.Add(P("@s", entry.Source));
                command.Parameters.Add(P("@t", entry.Target));
                command.Parameters.Add(P("@f", entry.Force ? 1 : 0));
                command.Parameters.Add(P("@c", entry.Category));
                command.Parameters.Add(P("@at", DateTime.UtcNow.ToString("o")));
                command.Parameters.Add(P("@gn", gameName));
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            // The value is discarded; it exists only because WithTransactionAsync takes a function
            // with a result.
            return 0;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps a C# null to DBNull.Value so the column receives SQL NULL.
    /// </summary>
    private static SqliteParameter P(string name, object value) => new(name, value ?? DBNull.Value);
}
