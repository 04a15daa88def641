using PelreNix.Storage;

namespace PelreNix.Tests.Storage;

public class StoreTests
{
    [Fact]
    public async Task Shared_and_game_glossaries_keep_their_scopes()
    {
        await using var temp = await TempDatabase.OpenAsync();
        var shared = new GlossaryStore(temp.Db);
        var game = new GameGlossaryStore(temp.Db);

        await shared.UpsertAsync("Moonstone", "Aytaşı", true, "term");
        await shared.UpsertAsync("Moonstone", "Ay taşı", false, "item");
        await game.UpsertAsync("g1", "First Game", "Frost Shard", "Buz parçası", true, "term");
        // Spellings that normalize alike are one per-game row; the latest text wins.
        await game.UpsertAsync("g1", "First Game", "frost  shard!", "Buz kırığı", false, "term");
        await game.UpsertAsync("g2", "", "Frost Shard", "Kırağı", false, "term");

        var sharedRow = Assert.Single(await shared.GetAllForTranslationAsync());
        Assert.Equal(("Ay taşı", false, "item"), (sharedRow.Target, sharedRow.Force, sharedRow.Category));
        var g1 = Assert.Single(await game.GetAllForTranslationAsync("g1"));
        Assert.Equal(("frost  shard!", "Buz kırığı"), (g1.Source, g1.Target));
        Assert.Equal([("g2", "g2"), ("g1", "First Game")], await game.GetScopesAsync());

        // A replacing import clears only its own scope.
        await game.ImportAsync("g1", "First Game", [new GlossaryEntry(0, "Bridge", "Köprü", false, "term", DateTime.UtcNow)], replace: true);
        Assert.Equal(["Bridge"], (await game.GetAllAsync("g1")).Select(e => e.Source));
        Assert.Single(await game.GetAllAsync("g2"));
        await shared.ImportAsync([], replace: true);
        Assert.Empty(await shared.GetAllAsync());
    }

    [Fact]
    public async Task Game_correction_is_overwritten_and_removed_per_game()
    {
        await using var temp = await TempDatabase.OpenAsync();
        var store = new GameCorrectionStore(temp.Db);
        await store.UpsertAsync("g1", "open the map", "Open the map", "Haritayı aç", CancellationToken.None);
        await store.UpsertAsync("g1", "open the map", "Open the map", "Haritayı göster", CancellationToken.None);
        await store.UpsertAsync("g2", "open the map", "Open the map", "Harita", CancellationToken.None);

        Assert.Equal("Haritayı göster", Assert.Single(await store.GetAllForTranslationAsync("g1")).Target);
        await store.RemoveAsync("g1", "open the map");
        Assert.Empty(await store.GetAllAsync("g1"));
        Assert.Single(await store.GetAllAsync("g2"));
    }

    [Fact]
    public async Task Settings_are_written_together_and_read_as_raw_json()
    {
        await using var temp = await TempDatabase.OpenAsync();
        var store = new SettingsStore(temp.Db);
        await store.SetAsync("history_enabled", "false");
        await store.SetManyAsync(new Dictionary<string, string> { ["history_enabled"] = "true", ["overlay_text_scale"] = "1.25" });

        Assert.Equal("true", await store.GetAsync("history_enabled"));
        Assert.Equal("1.25", await store.GetAsync("overlay_text_scale"));
        Assert.Null(await store.GetAsync("missing"));
    }

    [Fact]
    public async Task History_searches_pages_counts_and_expires_newest_first()
    {
        await using var temp = await TempDatabase.OpenAsync();
        var enabled = false;
        var store = new HistoryStore(temp.Db, () => enabled);
        var now = DateTime.UtcNow;
        HistoryEntry Row(int i, string original, DateTime at) => new(0, "g1", "Game", original, "Çeviri " + i, null, "r1", "Google Web MT", "Balanced", at);

        await store.AddAsync(Row(0, "Open the map", now));
        Assert.Equal(0, await store.CountAsync());

        enabled = true;
        for (var i = 1; i <= 5; i++) await store.AddAsync(Row(i, i % 2 == 0 ? "Open the map" : "Collect 100% coins", now.AddMinutes(i)));
        await store.AddAsync(Row(6, "Old line", now.AddDays(-40)));

        Assert.Equal(["Çeviri 5", "Çeviri 4", "Çeviri 3", "Çeviri 2", "Çeviri 1"], (await store.SearchAsync(limit: 5)).Select(e => e.Turkish));
        Assert.Equal(["Çeviri 3", "Çeviri 2"], (await store.SearchAsync(limit: 2, offset: 2)).Select(e => e.Turkish));
        Assert.Equal(["Çeviri 4", "Çeviri 2"], (await store.SearchAsync(query: "MAP", limit: 10)).Select(e => e.Turkish));
        // LIKE wildcards in the query match literally.
        Assert.Equal(3, await store.CountAsync("100%"));
        Assert.Equal(0, await store.CountAsync("0_c"));
        Assert.Equal(6, await store.CountAsync());
        var first = (await store.SearchAsync(limit: 1)).Single();
        Assert.Equal(("Game", "Google Web MT", "Balanced"), (first.GameName, first.Engine, first.Mode));
        // Times are shown as the user's local time.
        Assert.Equal((DateTimeKind.Local, now.AddMinutes(5).ToLocalTime()), (first.At.Kind, first.At));

        Assert.Equal(1, await store.DeleteOlderThanAsync(now.AddDays(-30)));
        await store.ClearAsync();
        Assert.Equal(0, await store.CountAsync());
    }

    [Fact]
    public async Task Cache_counts_hits_and_prunes_by_age_and_rows()
    {
        await using var temp = await TempDatabase.OpenAsync();
        var cache = new TranslationCacheStore(temp.Db);
        Assert.Null(await cache.GetAndIncrementHitAsync("g1", "k1"));

        await cache.PutAsync("g1", "k1", "Open", "Aç", "Google Web MT", "Balanced");
        await cache.PutAsync("g1", "k2", "Close", "Kapat", "Google Web MT", "Balanced");
        await cache.PutAsync("g2", "k3", "Map", "Harita", "Google Web MT", "Balanced");
        Assert.Equal(2, (await cache.GetAndIncrementHitAsync("g1", "k1"))!.Hits);
        var hit = await cache.GetAndIncrementHitAsync("g1", "k1");
        Assert.Equal(("Aç", 3), (hit!.TargetText, hit.Hits));
        // Rewriting a row keeps its hit count.
        await cache.PutAsync("g1", "k1", "Open", "Açık", "DeepL API Free", "Balanced");
        Assert.Equal(4, (await cache.GetAndIncrementHitAsync("g1", "k1"))!.Hits);

        await cache.PruneAsync("g1", 180, 1);
        Assert.Equal(["k1"], (await cache.GetRecentAsync("g1", 10)).Select(c => c.SourceKey));
        Assert.Equal(2, await cache.CountAsync());
        await temp.Db.ExecuteAsync("UPDATE TranslationCache SET TranslatedAt='2000-01-01T00:00:00.0000000Z' WHERE SourceKey='k1'");
        await cache.PruneAsync("g1", 180, 10);
        Assert.Empty(await cache.GetRecentAsync("g1", 10));
        await cache.ClearAsync();
        Assert.Equal(0, await cache.CountAsync());
    }

    [Fact]
    public async Task Game_upsert_keeps_play_stats_and_favorite()
    {
        await using var temp = await TempDatabase.OpenAsync();
        var store = new GameStore(temp.Db);
        var found = DateTime.UtcNow;
        var game = new InstalledGame("steam:1", "Game", @"C:\Games\Game\game.exe", @"C:\Games\Game", "steam", null, null, false, null, 0, 0, 0, found);
        await store.UpsertAsync(game);
        await store.SetFavoriteAsync("steam:1", true);
        await store.RecordSessionAsync("steam:1", found, 1.5);
        await store.AddTranslationStatsAsync("steam:1", 3, 12);

        await store.UpsertAsync(game with { Name = "Game (moved)", InstallDir = @"D:\Game", DiscoveredAt = found.AddDays(1) });

        var stored = (await store.GetAsync("steam:1"))!;
        Assert.Equal(("Game (moved)", @"D:\Game", true), (stored.Name, stored.InstallDir, stored.Favorite));
        Assert.Equal((1.5, 3L, 12L, found), (stored.HoursTranslated, stored.SentencesTranslated, stored.WordsTranslated, stored.DiscoveredAt));
        Assert.Equal(found, stored.LastPlayed);
        Assert.Single(await store.GetFavoritesAsync());
    }
}
