/*
 * Reads, upserts and deletes per-game correction rows in the GameCorrections table through the
 * shared Database wrapper, keyed by a game id and a caller-supplied source key. Both public reads
 * go through one core method that differs only in whether a short command timeout is applied, and
 * rows come back ordered case-insensitively by Source. Timestamps are written as UTC round-trip
 * strings and parsed back with their kind kept.
 */
using Microsoft.Data.Sqlite;

namespace PelreNix.Storage;

public sealed record GameCorrection(string GameId, string SourceKey, string Source, string Target,
    DateTime UpdatedAt);

public sealed class GameCorrectionStore
{
    private readonly Database _db;

    /// <summary>
    /// One-second limit used only by GetAllForTranslationAsync, so a read on the translation path
    /// gives up quickly; GetAllAsync passes null and gets the Database default.
    /// </summary>
    private const int TranslationReadCommandTimeoutSeconds = 1;

    public GameCorrectionStore(Database db) => _db = db;

    public async Task<IReadOnlyList<GameCorrection>> GetAllAsync(string gameId, CancellationToken ct = default)
        => await GetAllCoreAsync(gameId, ct, null).ConfigureAwait(false);

    public Task<IReadOnlyList<GameCorrection>> GetAllForTranslationAsync(string gameId, CancellationToken ct = default)
        => GetAllCoreAsync(gameId, ct, TranslationReadCommandTimeoutSeconds);

    private async Task<IReadOnlyList<GameCorrection>> GetAllCoreAsync(
        string gameId,
        CancellationToken ct,
        int? commandTimeoutSeconds) {
        var corrections = new List<GameCorrection>();
        // A non-null timeout picks QueryWithTimeoutAsync and null picks QueryAsync; the SQL and
        // the parameter are the same in both branches. NOCASE folds only ASCII letters, so "apple"
        // sorts before "Banana".
        using var reader = commandTimeoutSeconds is { } timeout
            ? await _db.QueryWithTimeoutAsync(
                "SELECT GameId,SourceKey,Source,Target,UpdatedAt FROM GameCorrections WHERE GameId=@g ORDER BY Source COLLATE NOCASE",
                timeout,
                ct,
                new SqliteParameter("@g", gameId)).ConfigureAwait(false)
            : await _db.QueryAsync("SELECT GameId,SourceKey,Source,Target,UpdatedAt FROM GameCorrections WHERE GameId=@g ORDER BY Source COLLATE NOCASE", ct,
            new SqliteParameter("@g", gameId)).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            corrections.Add(new GameCorrection(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                DateTime.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind)));
        return corrections;
    }

    /// <summary>
    /// The caller's SourceKey is stored exactly as given, with no normalization here. A conflict on
    /// (GameId, SourceKey) keeps the row and overwrites Source, Target and the timestamp.
    /// </summary>
    public Task UpsertAsync(string gameId, string sourceKey, string source, string target,
        CancellationToken ct = default) => _db.ExecuteAsync(@"INSERT INTO GameCorrections(GameId,SourceKey,Source,Target,UpdatedAt) VALUES(@g,@k,@s,@t,@at)
ON CONFLICT(GameId,SourceKey) DO UPDATE SET Source=excluded.Source, Target=excluded.Target, UpdatedAt=excluded.UpdatedAt;", ct,
            new SqliteParameter("@g", gameId), new SqliteParameter("@k", sourceKey), new SqliteParameter("@s", source),
            new SqliteParameter("@t", target), new SqliteParameter("@at", DateTime.UtcNow.ToString("o")));

    /// <summary>
    /// A key that does not exist for the game matches no row, so nothing is deleted.
    /// </summary>
    public Task RemoveAsync(string gameId, string sourceKey, CancellationToken ct = default)
        => _db.ExecuteAsync("DELETE FROM GameCorrections WHERE GameId=@g AND SourceKey=@k", ct,
            new SqliteParameter("@g", gameId), new SqliteParameter("@k", sourceKey));
}
