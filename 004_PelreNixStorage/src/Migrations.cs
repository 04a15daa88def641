using Microsoft.Data.Sqlite;

namespace PelreNix.Storage;

/// <summary>
/// Additive, forward-only schema migrations tracked by the <c>schema_version</c> row in the Meta table.
/// Each migration runs once, in version order, inside its own transaction.
/// </summary>
public static class Migrations
{
    /// <summary>
    /// Versions must be unique and increasing; the list is never changed after release, so add a
    /// new entry instead of editing an old one.
    /// </summary>
    private static readonly List<Migration> All = new()
    {
        new(1, """
            CREATE TABLE Meta (
                Name  TEXT PRIMARY KEY,
                Value TEXT NOT NULL
            );

            CREATE TABLE Games (
                GameId             TEXT PRIMARY KEY,
                Name               TEXT NOT NULL,
                ExePath            TEXT NOT NULL,
                InstallDir         TEXT NOT NULL,
                Library            TEXT NOT NULL DEFAULT 'generic',
                CoverUrl           TEXT,
                IconPath           TEXT,
                Favorite           INTEGER NOT NULL DEFAULT 0,
                LastPlayed         TEXT,
                HoursTranslated    REAL NOT NULL DEFAULT 0,
                SentencesTranslated INTEGER NOT NULL DEFAULT 0,
                WordsTranslated    INTEGER NOT NULL DEFAULT 0,
                DiscoveredAt       TEXT NOT NULL,
                ExtraJson          TEXT
            );

            CREATE TABLE GameProfiles (
                GameId    TEXT PRIMARY KEY,
                Json      TEXT NOT NULL,
                Source    TEXT NOT NULL DEFAULT 'custom',
                UpdatedAt TEXT NOT NULL
            );

            CREATE TABLE TranslationCache (
                GameId       TEXT NOT NULL,
                SourceKey    TEXT NOT NULL,
                SourceText   TEXT NOT NULL,
                TargetText   TEXT NOT NULL,
                Engine       TEXT NOT NULL,
                Mode         TEXT NOT NULL,
                TranslatedAt TEXT NOT NULL,
                Hits         INTEGER NOT NULL DEFAULT 1,
                PRIMARY KEY (GameId, SourceKey)
            );

            CREATE TABLE History (
                Id         INTEGER PRIMARY KEY AUTOINCREMENT,
                GameId     TEXT,
                GameName   TEXT,
                Original   TEXT NOT NULL,
                Turkish    TEXT NOT NULL,
                Character  TEXT,
                Region     TEXT,
                Engine     TEXT,
                Mode       TEXT,
                At         TEXT NOT NULL
            );
            CREATE INDEX IX_History_At ON History (At DESC);
            CREATE INDEX IX_History_GameId ON History (GameId);

            CREATE TABLE Glossary (
                Id        INTEGER PRIMARY KEY AUTOINCREMENT,
                Source    TEXT NOT NULL UNIQUE,
                Target    TEXT NOT NULL,
                Force     INTEGER NOT NULL DEFAULT 0,
                Category  TEXT NOT NULL DEFAULT 'term',
                UpdatedAt TEXT NOT NULL
            );

            CREATE TABLE Settings (
                Key       TEXT PRIMARY KEY,
                Json      TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            );
            """),
        // v2: cache lookup by GameId ordered by Hits.
        new(2, "CREATE INDEX IX_Cache_Game_Hits ON TranslationCache (GameId, Hits DESC);"),
        // v3: per-game hand corrections, stored apart from the shared TranslationCache.
        // Same (GameId, SourceKey) key the cache uses.
        new(3, """
            CREATE TABLE GameCorrections (
                GameId     TEXT NOT NULL,
                SourceKey  TEXT NOT NULL,
                Source     TEXT NOT NULL,
                Target     TEXT NOT NULL,
                UpdatedAt  TEXT NOT NULL,
                PRIMARY KEY (GameId, SourceKey)
            );
            """),
        // v4: per-game glossary, kept apart from the shared Glossary table. A per-game
        // UNIQUE(GameId, SourceKey) lets the same term carry different meanings per game.
        new(4, """
            CREATE TABLE GameGlossary (
                Id        INTEGER PRIMARY KEY AUTOINCREMENT,
                GameId    TEXT NOT NULL,
                SourceKey TEXT NOT NULL,
                Source    TEXT NOT NULL,
                Target    TEXT NOT NULL,
                Force     INTEGER NOT NULL DEFAULT 0,
                Category  TEXT NOT NULL DEFAULT 'term',
                UpdatedAt TEXT NOT NULL,
                UNIQUE (GameId, SourceKey)
            );
            """),
        // v5: persist the human-readable game name alongside a per-game glossary entry.
        // NOT NULL DEFAULT '' so every existing row gets an empty string, never NULL.
        new(5, "ALTER TABLE GameGlossary ADD COLUMN GameName TEXT NOT NULL DEFAULT '';"),
        // v6/v7: drop legacy per-game indexes if present. IF EXISTS keeps this safe on a fresh database.
        new(6, "DROP INDEX IF EXISTS IX_GameGlossary_GameId;"),
        new(7, "DROP INDEX IF EXISTS IX_GameCorrections_GameId;"),
    };

    /// <summary>
    /// Returns the version reached; with nothing pending it returns the current version unchanged.
    /// </summary>
    public static async Task<int> MigrateAsync(Database db, CancellationToken ct = default)
    {
        var current = await CurrentVersionAsync(db, ct).ConfigureAwait(false);
        // Only versions above the stored one run; an empty file starts at 0, so all seven run, in
        // order.
        foreach (var migration in All.Where(m => m.Version > current).OrderBy(m => m.Version))
        {
            await db.WithTransactionAsync(async tx =>
            {
                // Each migration is recorded inside the same transaction so a partial DDL
                // failure rolls back cleanly. The version is stored in the Meta table rather
                // than PRAGMA user_version.
                using var cmd = db.CreateCommand(migration.Sql);
                // Microsoft.Data.Sqlite requires a command on a connection with an open
                // transaction to have that transaction set.
                cmd.Transaction = tx;
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                using var versionCmd = db.CreateCommand(
                    "INSERT INTO Meta(Name, Value) VALUES('schema_version', @v) ON CONFLICT(Name) DO UPDATE SET Value = excluded.Value;");
                versionCmd.Transaction = tx;
                // Stored as text because Meta.Value is TEXT; CurrentVersionAsync parses it back.
                versionCmd.Parameters.AddWithValue("@v", migration.Version.ToString());
                await versionCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                return 0;
            }, ct).ConfigureAwait(false);
            // Updated only after commit, so if a later migration fails, an earlier one stays
            // applied and the next open resumes from it.
            current = migration.Version;
        }
        return current;
    }

    public static async Task<int> CurrentVersionAsync(Database db, CancellationToken ct = default)
    {
        // A brand new empty file has no Meta sqlite table - treat as version 0.
        using var reader = await db.QueryAsync(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='Meta';", ct).ConfigureAwait(false);
        // COUNT(*) always yields one row; this branch is defensive.
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            return 0;
        var tableCount = reader.GetInt64(0);
        // Disposed early to release the gate before the next QueryAsync; the using disposal later
        // does nothing because of the disposed flag.
        reader.Dispose();
        if (tableCount == 0)
            return 0;
        using var row = await db.QueryAsync("SELECT Value FROM Meta WHERE Name='schema_version';", ct).ConfigureAwait(false);
        // A Meta table with no schema_version row counts as version 0, so every migration runs
        // again.
        if (!await row.ReadAsync(ct).ConfigureAwait(false))
            return 0;
        // Unparseable text also counts as 0, which reruns version 1, and its CREATE TABLE fails on
        // an existing table.
        return int.TryParse(row.GetString(0), out var v) ? v : 0;
    }

    private sealed record Migration(int Version, string Sql);
}
