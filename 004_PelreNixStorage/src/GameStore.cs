/*
 * Stores installed games in a SQLite Games table through the shared Database helper and maps rows
 * back to InstalledGame records. Discovery writes go through an upsert. On conflict it refreshes
 * location fields and keeps the stored cover, icon, extra metadata, discovery time and a set
 * favorite flag. LastPlayed and the three counters are not in the upsert's update list and change
 * only through RecordSessionAsync and AddTranslationStatsAsync. Every read uses the same column
 * list and the one ReadAll mapper, so SELECT order must match its indexes. Dates are written as
 * round-trip "o" strings and parsed back with RoundtripKind.
 */
using Microsoft.Data.Sqlite;

namespace PelreNix.Storage;

/// <summary>
/// One row of the Games table. ExtraJson holds free-form metadata without a schema change.
/// </summary>
public sealed record InstalledGame(
    string GameId,
    string Name,
    string ExePath,
    string InstallDir,
    string Library,
    string? CoverUrl,
    string? IconPath,
    bool Favorite,
    DateTime? LastPlayed,
    double HoursTranslated,
    long SentencesTranslated,
    long WordsTranslated,
    DateTime DiscoveredAt,
    string? ExtraJson = null);

/// <summary>
/// Games table + Favorites listing.
/// Upserts preserve per-user fields (favorite, play stats) when discovery refreshes
/// install location.
/// </summary>
public sealed class GameStore : IGameStore
{
    private readonly Database _db;
    public GameStore(Database db) => _db = db;

    /// <summary>
    /// ON CONFLICT needs GameId to be unique. COALESCE keeps the old cover, icon and ExtraJson when
    /// the incoming value is null. MAX means a stored Favorite of 1 survives an incoming false,
    /// since MAX(1,0) is 1. LastPlayed, HoursTranslated, SentencesTranslated and WordsTranslated
    /// are left unchanged on an existing row, so they are only set on the first insert.
    /// </summary>
    public async Task UpsertAsync(InstalledGame game, CancellationToken ct = default)
    {
        await _db.ExecuteAsync(
            """
            INSERT INTO Games(GameId, Name, ExePath, InstallDir, Library, CoverUrl, IconPath, Favorite, LastPlayed,
                              HoursTranslated, SentencesTranslated, WordsTranslated, DiscoveredAt, ExtraJson)
            VALUES(@id,@name,@exe,@dir,@lib,@cover,@icon,@fav,@last,@hours,@sent,@words,@disc,@extra)
            ON CONFLICT(GameId) DO UPDATE SET
                Name=excluded.Name, ExePath=excluded.ExePath, InstallDir=excluded.InstallDir,
                Library=excluded.Library, CoverUrl=COALESCE(excluded.CoverUrl, Games.CoverUrl),
                IconPath=COALESCE(excluded.IconPath, Games.IconPath),
                Favorite=MAX(Games.Favorite, excluded.Favorite),
                DiscoveredAt=Games.DiscoveredAt,
                ExtraJson=COALESCE(excluded.ExtraJson, Games.ExtraJson);
            """, ct,
            P("@id", game.GameId), P("@name", game.Name), P("@exe", game.ExePath), P("@dir", game.InstallDir),
            P("@lib", game.Library), P("@cover", game.CoverUrl), P("@icon", game.IconPath),
            P("@fav", game.Favorite ? 1 : 0), P("@last", game.LastPlayed?.ToString("o")),
            P("@hours", game.HoursTranslated), P("@sent", game.SentencesTranslated), P("@words", game.WordsTranslated),
            P("@disc", game.DiscoveredAt.ToString("o")), P("@extra", game.ExtraJson)).ConfigureAwait(false);
    }

    public Task RemoveAsync(string gameId, CancellationToken ct = default) =>
        _db.ExecuteAsync("DELETE FROM Games WHERE GameId=@id", ct, P("@id", gameId));

    public async Task<IReadOnlyList<InstalledGame>> GetAllAsync(CancellationToken ct = default)
    {
        // "LastPlayed IS NULL" is 0 for played games and 1 for unplayed ones, so played games come
        // first, sorted by their stored text descending. Never-played games follow, in
        // case-insensitive name order.
        using var reader = await _db.QueryAsync(
            """
            SELECT GameId,Name,ExePath,InstallDir,Library,CoverUrl,IconPath,Favorite,LastPlayed,HoursTranslated,SentencesTranslated,WordsTranslated,DiscoveredAt,ExtraJson
            FROM Games ORDER BY LastPlayed IS NULL, LastPlayed DESC, Name COLLATE NOCASE
            """, ct).ConfigureAwait(false);
        return await ReadAll(reader, ct).ConfigureAwait(false);
    }

    public async Task<InstalledGame?> GetAsync(string gameId, CancellationToken ct = default)
    {
        using var reader = await _db.QueryAsync(
            """
            SELECT GameId,Name,ExePath,InstallDir,Library,CoverUrl,IconPath,Favorite,LastPlayed,HoursTranslated,SentencesTranslated,WordsTranslated,DiscoveredAt,ExtraJson
            FROM Games WHERE GameId=@id
            """, ct, P("@id", gameId)).ConfigureAwait(false);
        // GameId is unique, so the query yields at most one row, and FirstOrDefault returns null
        // when the id is absent.
        return (await ReadAll(reader, ct).ConfigureAwait(false)).FirstOrDefault();
    }

    public async Task<IReadOnlyList<InstalledGame>> GetFavoritesAsync(CancellationToken ct = default)
    {
        using var reader = await _db.QueryAsync(
            """
            SELECT GameId,Name,ExePath,InstallDir,Library,CoverUrl,IconPath,Favorite,LastPlayed,HoursTranslated,SentencesTranslated,WordsTranslated,DiscoveredAt,ExtraJson
            FROM Games WHERE Favorite=1 ORDER BY Name COLLATE NOCASE
            """, ct).ConfigureAwait(false);
        return await ReadAll(reader, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike UpsertAsync, this can clear the flag, because it writes the value directly.
    /// </summary>
    public Task SetFavoriteAsync(string gameId, bool favorite, CancellationToken ct = default) =>
        _db.ExecuteAsync("UPDATE Games SET Favorite=@f WHERE GameId=@id", ct, P("@f", favorite ? 1 : 0), P("@id", gameId));

    /// <summary>
    /// LastPlayed is overwritten and the hours are added to the running total, e.g. 2.5 stored plus
    /// 1.0 gives 3.5. An unknown id updates no row.
    /// </summary>
    public Task RecordSessionAsync(string gameId, DateTime lastPlayed, double hours, CancellationToken ct = default) =>
        _db.ExecuteAsync("UPDATE Games SET LastPlayed=@last, HoursTranslated = HoursTranslated + @h WHERE GameId=@id",
            ct, P("@last", lastPlayed.ToString("o")), P("@h", hours), P("@id", gameId));

    /// <summary>
    /// Both counters grow by the given amounts in one statement, so they stay consistent with each
    /// other for a single call.
    /// </summary>
    public Task AddTranslationStatsAsync(string gameId, long sentences, long words, CancellationToken ct = default) =>
        _db.ExecuteAsync(
            "UPDATE Games SET SentencesTranslated = SentencesTranslated + @s, WordsTranslated = WordsTranslated + @w WHERE GameId=@id",
            ct, P("@s", sentences), P("@w", words), P("@id", gameId));

    /// <summary>
    /// Column indexes follow the SELECT lists above. Columns 5, 6, 8 and 13 are nullable and are
    /// checked with IsDBNull. Favorite maps to true for any nonzero value.
    /// </summary>
    private static async Task<IReadOnlyList<InstalledGame>> ReadAll(DatabaseReader r, CancellationToken ct)
    {
        var list = new List<InstalledGame>();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new InstalledGame(
                r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6),
                r.GetInt64(7) != 0, r.IsDBNull(8) ? null : DateTime.Parse(r.GetString(8), null, System.Globalization.DateTimeStyles.RoundtripKind),
                r.GetDouble(9), r.GetInt64(10), r.GetInt64(11),
                DateTime.Parse(r.GetString(12), null, System.Globalization.DateTimeStyles.RoundtripKind),
                r.IsDBNull(13) ? null : r.GetString(13)));
        }
        return list;
    }

    /// <summary>
    /// Null values are converted to DBNull.Value so that optional fields, such as CoverUrl or an
    /// unset LastPlayed, are bound as SQL NULL.
    /// </summary>
    private static SqliteParameter P(string name, object? value) => new(name, value ?? DBNull.Value);
}
