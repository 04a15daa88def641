/*
 * Imports glossary terms from a user-chosen JSON backup into the glossary scope selected when the
 * import began: the shared list when its GameId is null, otherwise one game's list. The file is
 * size-checked, parsed, and checked for format version 1 or 2. Version 2 files carry scope data,
 * and a scope mismatch needs confirmation. Malformed or empty entries are skipped, while an
 * over-long or letterless one aborts with a PageNotice before anything is written. Surviving
 * entries are deduplicated and matched against stored ones to set force, effective scope and
 * main-editor visibility. They are then merged only if the term cap holds and the selected scope
 * is unchanged, and the views are refreshed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using PelreNix.Common;
using PelreNix.Core;
using PelreNix.Storage;

namespace PelreNix.App;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private async Task ImportGlossaryAsync()
    {
        // Captured once so the dialog and later awaits cannot redirect the write; the live
        // selection is compared against it again before storing.
        var scope = SelectedGlossaryScope;
        var dialog = new OpenFileDialog
        {
            Title = "Quadarel sözlüğünü içe aktar",
            Filter = "Quadarel sözlüğü (*.json)|*.json|JSON dosyası (*.json)|*.json",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true) return;

        // Length is read from the open stream, so an oversized file is rejected before
        // JsonDocument parses any of it.
        await using var source = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        if (source.Length > MaxGlossaryImportBytes)
        {
            PageNotice = "Sözlük yedeği 10 MB sınırını aşıyor.";
            return;
        }

        // The document itself must stay alive while each bounded entry is materialised.
        using var document = await JsonDocument.ParseAsync(source, new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        // The root must be an object with a string format of exactly version 1 or 2 and an entries
        // array; anything else stops here.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("format", out var format) || format.ValueKind != JsonValueKind.String ||
            (format.GetString() is not "quadarel-glossary/1" and not "quadarel-glossary/2") || !root.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array)
        {
            PageNotice = "Bu dosya geçerli bir Quadarel sözlük yedeği değil.";
            return;
        }
        if (format.GetString() == "quadarel-glossary/2")
        {
            if (!root.TryGetProperty("scopeKind", out var scopeElement) || scopeElement.ValueKind != JsonValueKind.String ||
                scopeElement.GetString() is not "global" and not "game")
            {
                PageNotice = "Yeni biçimli sözlük yedeğinde geçerli bir kapsam bilgisi yok.";
                return;
            }
            var sourceScope = scopeElement.GetString();
            var sourceGameId = (string?)null;
            var sourceGameName = "başka bir oyun";
            // A game backup needs a non-blank gameId of at most 512 characters; gameName is
            // optional, trimmed, falls back to a generic label and is capped at 200.
            if (sourceScope == "game")
            {
                if (!root.TryGetProperty("gameId", out var sourceGameIdElement) || sourceGameIdElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(sourceGameIdElement.GetString()))
                {
                    PageNotice = "Oyun sözlüğü yedeğinde geçerli bir oyun kimliği yok.";
                    return;
                }
                var importedGameId = sourceGameIdElement.GetString()!;
                if (importedGameId.Length > 512)
                {
                    PageNotice = "Oyun sözlüğü yedeğindeki oyun kimliği desteklenen uzunluğu aşıyor.";
                    return;
                }
                sourceGameId = importedGameId;
                if (root.TryGetProperty("gameName", out var sourceGameNameElement) && sourceGameNameElement.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(sourceGameNameElement.GetString()))
                {
                    sourceGameName = sourceGameNameElement.GetString()!.Trim();
                }
                if (sourceGameName.Length > 200)
                {
                    PageNotice = "Oyun sözlüğü yedeğindeki oyun adı en fazla 200 karakter olabilir.";
                    return;
                }
            }
            // Game ids match ignoring case, so a backup for "ABC" imports into scope "abc" without
            // a prompt; a global backup matches only the shared list.
            var sameScope = sourceScope == "global"
                ? scope.GameId is null
                : string.Equals(sourceGameId, scope.GameId, StringComparison.OrdinalIgnoreCase);
            if (!sameScope)
            {
                var sourceLabel = sourceScope == "global" ? "tüm oyunlar için ortak sözlük" : $"{sourceGameName} oyun sözlüğü";
                var targetScopeLabel = scope.GameId is null
                    ? "tüm oyunları etkileyen ortak sözlük"
                    : $"yalnızca {scope.Name} oyun sözlüğü";
                var confirmation = MessageBox.Show(
                    $"Yedek {sourceLabel} kapsamından alınmış. Terimleri {targetScopeLabel} içine birleştireyim mi? Mevcut kayıtlar korunur; aynı kaynak terim güncellenir.",
                    "Sözlük kapsamını doğrula", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                // The prompt defaults to No, and any answer but Yes cancels before entries are
                // read.
                if (confirmation != MessageBoxResult.Yes) return;
            }
        }

        // Version 1 files carry no scope, so they are accepted only into the shared list.
        if (format.GetString() == "quadarel-glossary/1" && scope.GameId is not null)
        {
            PageNotice = "Eski sözlük yedekleri yalnızca ‘Tüm oyunlar’ ortak sözlüğüne aktarılabilir. Yeni biçim oyun kapsamını destekler.";
            return;
        }
        // Counts raw array elements, including those the loop later skips.
        if (entries.GetArrayLength() > MaxGlossaryEntries)
        {
            PageNotice = $"Sözlük yedeği en fazla {MaxGlossaryEntries:N0} terim içerebilir.";
            return;
        }

        var imported = new List<GlossaryEntry>();
        foreach (var raw in entries.EnumerateArray())
        {
            // Non-object entries and ones whose source or target is not a string are dropped
            // silently, unlike the hard limits below, which abort the whole import.
            if (raw.ValueKind != JsonValueKind.Object ||
                !raw.TryGetProperty("source", out var sourceElement) || sourceElement.ValueKind != JsonValueKind.String ||
                !raw.TryGetProperty("target", out var targetElement) || targetElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            var sourceValue = (sourceElement.GetString() ?? "").Trim();
            var targetValue = (targetElement.GetString() ?? "").Trim();
            if (sourceValue.Length == 0 || targetValue.Length == 0)
            {
                continue;
            }
            if (sourceValue.Length > 200 || targetValue.Length > 300)
            {
                PageNotice = "Sözlük yedeğinde 200 karakterden uzun kaynak veya 300 karakterden uzun karşılık var.";
                return;
            }
            // Only a JSON literal true sets force; "true" or 1 leave it false.
            var force = raw.TryGetProperty("force", out var forceElement) && forceElement.ValueKind == JsonValueKind.True;
            // A purely numeric source such as "100" aborts the import rather than being skipped.
            if (!sourceValue.Any(char.IsLetter))
            {
                PageNotice = "Kaynak terimde en az bir harf olmalı; sayısal değerler sözlük karşılığı olarak içe aktarılamaz.";
                return;
            }
            // A missing, non-string or blank category becomes "term"; one longer than 64
            // characters aborts.
            var importedCategory = raw.TryGetProperty("category", out var categoryElement) && categoryElement.ValueKind == JsonValueKind.String
                ? (categoryElement.GetString() ?? "term").Trim()
                : "term";
            if (importedCategory.Length == 0) importedCategory = "term";
            if (importedCategory.Length > 64)
            {
                PageNotice = "Sözlük yedeğinde 64 karakterden uzun kategori var.";
                return;
            }
            imported.Add(new GlossaryEntry(0, sourceValue, targetValue, force, importedCategory, DateTime.UtcNow));
        }

        var db = await GetDatabaseAsync();
        var existing = scope.GameId is null
            ? await new GlossaryStore(db).GetAllAsync()
            : await new GameGlossaryStore(db).GetAllAsync(scope.GameId);
        if (imported.Count > 0)
        {
            // Indexes stored entries of the target scope by normalized source; when several share
            // a key, the newest UpdatedAt, then the highest Id, wins, and keys that normalize to
            // empty are dropped.
            var existingByNormalizedKey = existing
                .GroupBy(entry => TextUtils.NormalizeForCache(entry.Source), StringComparer.Ordinal)
                .Where(group => group.Key.Length > 0)
                .ToDictionary(group => group.Key, group => group.OrderByDescending(entry => entry.UpdatedAt).ThenByDescending(entry => entry.Id).First(), StringComparer.Ordinal);
            // Within the file the last entry per normalized key wins and empty keys are dropped,
            // so fewer terms than the file holds may reach the store.
            var effectiveImports = imported
                .GroupBy(entry => TextUtils.NormalizeForCache(entry.Source), StringComparer.Ordinal)
                .Where(group => group.Key.Length > 0)
                .Select(group => group.Last())
                .Select(entry =>
                {
                    // Any source containing a brace is forced and marked game-scoped, whichever
                    // scope it is imported into.
                    if (entry.Source.Contains('{'))
                    {
                        return entry with { Force = true, EffectiveScope = GlossaryScope.Game };
                    }
                    var normalized = TextUtils.NormalizeForCache(entry.Source);
                    // A new term in the shared list keeps the file's force flag and stays global; in a
                    // game list it is forced as the game's own.
                    if (!existingByNormalizedKey.TryGetValue(normalized, out var globalEntry))
                    {
                        return scope.GameId is null
                            ? entry with { EffectiveScope = GlossaryScope.Global, VisibleInMainEditor = true }
                            : entry with { Force = true, EffectiveScope = GlossaryScope.Game, VisibleInMainEditor = true };
                    }
                    // Only a game import with a different target (ordinal comparison) overrides.
                    // For example, stored "Sword"→"Kılıç" unforced and a game import
                    // "Sword"→"Kılıç" gives unforced, Global and hidden, while "Sword"→"Kılıcı"
                    // gives forced, Game and visible.
                    var gameOverridesGlobal = scope.GameId is not null &&
                        !string.Equals(globalEntry.Target, entry.Target, StringComparison.Ordinal);
                    return entry with
                    {
                        Force = gameOverridesGlobal,
                        EffectiveScope = gameOverridesGlobal ? GlossaryScope.Game : GlossaryScope.Global,
                        VisibleInMainEditor = gameOverridesGlobal || globalEntry.Force
                    };
                })
                .ToList();
            imported = effectiveImports;
        }
        var existingKeys = existing
            .Select(entry => TextUtils.NormalizeForCache(entry.Source))
            .ToHashSet(StringComparer.Ordinal);
        // Only keys not already stored add to the total; with 10 stored and 5 distinct imported
        // keys of which 2 exist, 13 is checked against the cap.
        if (existing.Count + imported.Select(entry => TextUtils.NormalizeForCache(entry.Source)).Distinct(StringComparer.Ordinal).Count(key => !existingKeys.Contains(key)) > MaxGlossaryEntries)
        {
            PageNotice = $"Bu aktarım sözlüğü {MaxGlossaryEntries:N0} terim sınırını aşacak. Önce gereksiz terimleri kaldır.";
            return;
        }
        // The selection may have changed during the awaits above; the import aborts here before
        // any write.
        if (!string.Equals(scope.GameId, SelectedGlossaryScope.GameId, StringComparison.Ordinal))
        {
            PageNotice = "Seçili sözlük kapsamı aktarım sırasında değişti; hiçbir terim eklenmedi. Tekrar dene.";
            return;
        }
        // Passing replace: false merges, keeping stored terms and updating those with the same
        // source.
        if (scope.GameId is null)
        {
            await new GlossaryStore(db).ImportAsync(imported, replace: false);
        }
        else
        {
            await new GameGlossaryStore(db).ImportAsync(scope.GameId, scope.Name, imported, replace: false);
        }

        RefreshActiveTranslationsAfterRuleChange();
        // The visible list reloads only if the user still views the scope that was written.
        if (string.Equals(scope.GameId, SelectedGlossaryScope.GameId, StringComparison.Ordinal))
            await LoadGlossaryAsync();
        await RefreshOverviewAsync();
        // The count reflects the deduplicated entries, not the number in the file.
        PageNotice = $"{imported.Count:N0} terim {(scope.GameId is null ? "ortak sözlüğe" : $"{scope.Name} oyun sözlüğüne")} aktarıldı. Aynı kaynak terim varsa güncellendi; görünür satırlar yenileniyor.";
    }
}
