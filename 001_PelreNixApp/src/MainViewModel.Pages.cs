/*
 * Loads saved settings at startup and runs the home, history and glossary pages of the main
 * window. InitializeAsync reads each setting from SettingsStore as a JSON value and falls back
 * when a value is bad. It then sets _settingsInitialized, notifies bound properties, prunes old
 * history, refreshes the overview, registers the hotkey and finally scans. History pages are
 * driven by _historyPage and HistorySearch through LoadHistoryAsync, while RefreshOverviewAsync
 * and the unfiltered first history page both refill RecentHistory. Glossary loads carry a
 * generation number and the chosen scope, so a late result from an older load is dropped. Saves
 * and deletes refresh active translations and reload the list only if the scope is unchanged.
 */
using System.IO;
using System.Text.Json;
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using PelreNix.Core;
using PelreNix.Storage;

namespace PelreNix.App;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
	/// <summary>
	/// A missing or blank setting leaves the field at its current value, and a parse failure is
	/// swallowed or reset per setting. An exception outside the inner try blocks, such as the
	/// database failing to open, skips every later step and only sets PageNotice. The scan at the
	/// end still runs in that case unless the app is shutting down.
	/// </summary>
	private async Task InitializeAsync()
	{
		try
		{
			var database = await GetDatabaseAsync();
			var hotkeyJson = await new SettingsStore(database).GetAsync("global_hotkey");
			if (!string.IsNullOrWhiteSpace(hotkeyJson))
			{
				try
				{
					var savedHotkey = JsonSerializer.Deserialize<string>(hotkeyJson);
					// A stored hotkey is used only if it is still one of HotkeyOptions; otherwise
					// SelectedHotkey keeps its current value.
					if (savedHotkey is not null && HotkeyOptions.Contains(savedHotkey))
						SelectedHotkey = savedHotkey;
				}
				catch
				{
				}
			}

			var speechJson = await new SettingsStore(database).GetAsync("speech_enabled");
			if (!string.IsNullOrWhiteSpace(speechJson))
			{
				try
				{
					// Speech turns on only when the stored flag is true and the reader is
					// available, so a stored true on a machine without speech loads as false.
					_speechEnabled = JsonSerializer.Deserialize<bool>(speechJson) && _speechReader.IsAvailable;
					Notify(nameof(SpeechEnabled));
					Notify(nameof(SpeechStatus));
				}
				catch
				{
				}
			}

			var providerJson = await new SettingsStore(database).GetAsync("translation_provider");
			if (!string.IsNullOrWhiteSpace(providerJson))
			{
				try
				{
					var parsed = JsonSerializer.Deserialize<string>(providerJson);
					if (parsed is not null && TranslationProviderOptions.Any(option => option.Id == parsed))
					{
						// Both the global provider and the current selection take the stored id;
						// an id not among TranslationProviderOptions is ignored.
						_globalTranslationProvider = parsed;
						SelectedTranslationProvider = parsed;
					}
				}
				catch
				{
				}
			}

			var historyEnabledJson = await new SettingsStore(database).GetAsync("history_enabled");
			if (!string.IsNullOrWhiteSpace(historyEnabledJson))
			{
				// Unparsable JSON turns history back on, while a missing key leaves the field
				// untouched.
				try { _historyEnabled = JsonSerializer.Deserialize<bool>(historyEnabledJson); }
				catch { _historyEnabled = true; }
			}
			var retentionJson = await new SettingsStore(database).GetAsync("history_retention_days");
			if (!string.IsNullOrWhiteSpace(retentionJson))
			{
				try
				{
					var days = JsonSerializer.Deserialize<int>(retentionJson);
					// Only 0, 30, 90 and 365 are accepted; a stored 60, for example, becomes 0,
					// and 0 means the pruning step below is skipped.
					_historyRetentionDays = days is 0 or 30 or 90 or 365 ? days : 0;
				}
				catch
				{
					_historyRetentionDays = 0;
				}
			}
			var overlayScaleJson = await new SettingsStore(database).GetAsync("overlay_text_scale");
			if (!string.IsNullOrWhiteSpace(overlayScaleJson))
			{
				try
				{
					var scale = JsonSerializer.Deserialize<double>(overlayScaleJson);
					// The stored double is matched against the options with a 0.001 tolerance. A
					// value not in the list keeps the current scale, but a parse failure resets it
					// to 1.
					if (OverlayScaleOptions.Any(option => Math.Abs(option.Value - scale) < 0.001))
						_overlayTextScale = scale;
				}
				catch
				{
					_overlayTextScale = 1d;
				}
			}
			var contrastJson = await new SettingsStore(database).GetAsync("overlay_high_contrast");
			if (!string.IsNullOrWhiteSpace(contrastJson))
			{
				try { _overlayHighContrast = JsonSerializer.Deserialize<bool>(contrastJson); }
				catch { _overlayHighContrast = false; }
			}
			var welcomeJson = await new SettingsStore(database).GetAsync("welcome_completed");
			if (!string.IsNullOrWhiteSpace(welcomeJson))
			{
				try { _welcomeCompleted = JsonSerializer.Deserialize<bool>(welcomeJson); }
				catch { _welcomeCompleted = false; }
			}
			try
			{
				// The DeepL key comes from the Windows credential vault. "Stored" means any
				// non-blank key, while "available" also depends on IsFreeDeepLApiKey. If the read
				// throws, both flags are cleared and the key type is left as it was.
				var storedApiCredential = WindowsCredentialVault.Read();
				_deepLApiKeyStored = !string.IsNullOrWhiteSpace(storedApiCredential?.ApiKey);
				_deepLApiKeyType = storedApiCredential?.KeyType;
				_deepLApiKeyAvailable = IsFreeDeepLApiKey(storedApiCredential?.ApiKey, storedApiCredential?.KeyType);
			}
			catch
			{
				_deepLApiKeyStored = false;
				_deepLApiKeyAvailable = false;
			}
			Notify(nameof(HasDeepLApiKey));
			Notify(nameof(DeepLApiKeyStatus));
			// Set only after every stored value has been read; UpdateGlossaryScopeOptionsAsync
			// checks this flag before it reloads the glossary.
			_settingsInitialized = true;
			Notify(nameof(HistoryEnabled));
			Notify(nameof(HistoryRetentionDays));
			Notify(nameof(OverlayTextScale));
			Notify(nameof(OverlayHighContrast));
			// The overlay receives the loaded scale and contrast here, because the fields above
			// were written directly and not through property setters.
			_overlay.ConfigureAccessibility(_overlayTextScale, _overlayHighContrast);
			Notify(nameof(IsWelcomePanelVisible));
			Notify(nameof(SpeechStatus));
			if (_historyRetentionDays > 0)
			{
				// The cutoff is counted back from the current UTC time. With 30 days, entries
				// older than 30 days before now are deleted, and a notice reports how many.
				var removed = await new HistoryStore(database).DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-_historyRetentionDays));
				if (removed > 0)
					PageNotice = $"Gizlilik tercihin uyarınca {removed:N0} eski geçmiş kaydı temizlendi.";
			}
			UpdateTranslationModeSummary();
			await RefreshOverviewAsync();
			RequestHotkeyRegistration();
		}
		catch (Exception ex)
		{
			PageNotice = "Kayıt deposu açılamadı: " + ex.Message;
		}

		// The scan runs whether or not initialization succeeded, and is skipped only during
		// shutdown.
		if (!_isShuttingDown)
			await ScanAsync();
	}

	/// <summary>
	/// Writes the unfiltered history total into _historyCount, the same field LoadHistoryAsync sets
	/// to a filtered count. It then replaces RecentHistory with the first five results of an
	/// unfiltered search.
	/// </summary>
	private async Task RefreshOverviewAsync()
	{
		var database = await GetDatabaseAsync();
		_historyCount = await new HistoryStore(database).CountAsync();
		_cacheCount = await new TranslationCacheStore(database).CountAsync();
		Notify(nameof(HistoryCountText));
		Notify(nameof(CacheCountText));
		var recent = await new HistoryStore(database).SearchAsync(limit: 5);
		RecentHistory.Clear();
		foreach (var item in recent) RecentHistory.Add(item);
	}

	private async Task NavigateAsync(string page)
	{
		// Any unknown page name falls back to Home. Settings loads nothing extra.
		CurrentPage = page is "History" or "Glossary" or "Settings" ? page : "Home";
		PageNotice = "";
		try
		{
			if (CurrentPage == "History") await LoadHistoryAsync();
			else if (CurrentPage == "Glossary") await LoadGlossaryAsync();
			else if (CurrentPage == "Home") await RefreshOverviewAsync();
		}
		catch (Exception ex) { PageNotice = "Ekran verileri yüklenemedi: " + ex.Message; }
	}

	private async Task LoadHistoryAsync()
	{
		var database = await GetDatabaseAsync();
		var store = new HistoryStore(database);
		// The offset is the page index times the page size; with a page size of 50, page 2 reads
		// from offset 100.
		var entries = await store.SearchAsync(query: HistorySearch, limit: HistoryPageSize, offset: _historyPage * HistoryPageSize);
		HistoryEntries.Clear();
		foreach (var entry in entries) HistoryEntries.Add(entry);
		// The count uses the same search text, so the page text and the paging buttons reflect the
		// filtered total.
		_historyCount = await store.CountAsync(HistorySearch);
		Notify(nameof(HistoryCountText));
		Notify(nameof(HistoryPageText));
		Notify(nameof(CanPreviousHistoryPage));
		Notify(nameof(CanNextHistoryPage));
		// Only the unfiltered first page matches the overview's recent list, so a search or a later
		// page must not replace it.
		if (string.IsNullOrWhiteSpace(HistorySearch) && _historyPage == 0)
		{
			RecentHistory.Clear();
			foreach (var entry in entries.Take(5)) RecentHistory.Add(entry);
		}
	}

	private async Task SearchHistoryAsync()
	{
		// A new search starts at the first page, since the old page index could lie beyond the new
		// result's pages.
		_historyPage = 0;
		await LoadHistoryAsync();
	}

	private async Task ChangeHistoryPageAsync(int direction)
	{
		// The page count is at least 1, so the clamp's upper bound never goes negative when there
		// are no entries. With 101 entries and a page size of 50 there are 3 pages, and the index
		// stays within 0 to 2.
		var pageCount = Math.Max(1, (int)Math.Ceiling(_historyCount / (double)HistoryPageSize));
		_historyPage = Math.Clamp(_historyPage + direction, 0, pageCount - 1);
		await LoadHistoryAsync();
	}

	private async Task ClearHistoryAsync()
	{
		// The dialog defaults to No, and any answer except Yes leaves history untouched.
		if (MessageBox.Show("Tüm çeviri geçmişi kalıcı olarak silinsin mi?", "Geçmişi temizle", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
			return;
		await new HistoryStore(await GetDatabaseAsync()).ClearAsync();
		_historyPage = 0;
		await LoadHistoryAsync();
		await RefreshOverviewAsync();
		PageNotice = "Çeviri geçmişi temizlendi.";
	}

	private async Task ClearTranslationCacheAsync()
	{
		// The cache cannot be cleared while live translation is starting, stopping or running.
		if (_starting || _stopping || IsTranslationRunning)
		{
			PageNotice = "Önbelleği temizlemeden önce canlı çeviriyi durdur.";
			return;
		}

		if (MessageBox.Show("Tekrar kullanılabilir çeviri önbelleği silinsin mi? Bu işlem geçmişi, sözlüğü ve oyun profillerini değiştirmez; silinen çeviriler gerektiğinde yeniden alınır.", "Çeviri önbelleğini temizle", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
			return;

		try
		{
			await new TranslationCacheStore(await GetDatabaseAsync()).ClearAsync();
			// The translator's in-memory hot cache is cleared too, so entries held in memory go
			// along with the stored ones.
			_cachedTranslator?.ClearHotTranslationCache();
			await RefreshOverviewAsync();
			PageNotice = "Çeviri önbelleği temizlendi. Geçmiş ve sözlük korunuyor.";
		}
		catch (Exception ex)
		{
			PageNotice = "Çeviri önbelleği temizlenemedi: " + ex.Message;
		}
	}

	private async Task ExportHistoryAsync()
	{
		var dialog = new SaveFileDialog
		{
			Title = "Çeviri geçmişini dışa aktar", Filter = "CSV dosyası (*.csv)|*.csv",
			FileName = "quadarel-ceviri-gecmisi.csv", DefaultExt = ".csv", AddExtension = true,
		};
		if (dialog.ShowDialog() != true) return;
		var database = await GetDatabaseAsync();
		var store = new HistoryStore(database);
		// Overwrites the chosen file and writes UTF-8 with a byte-order mark.
		await using var writer = new StreamWriter(dialog.FileName, false, new System.Text.UTF8Encoding(true));
		await writer.WriteLineAsync("Tarih,Oyun,Kaynak metin,Türkçe çeviri,Motor,Mod");
		var count = await store.CountAsync();
		// Rows are read in batches of 500 up to the count taken before the loop; 1200 entries are
		// read at offsets 0, 500 and 1000.
		for (var offset = 0; offset < count; offset += 500)
		{
			foreach (var entry in await store.SearchAsync(limit: 500, offset: offset))
			{
				var row = string.Join(',', [CsvField(entry.At.ToString("yyyy-MM-dd HH:mm:ss")),
					CsvField(entry.GameName ?? ""), CsvField(entry.Original), CsvField(entry.Turkish),
					CsvField(entry.Engine), CsvField(entry.Mode)]);
				await writer.WriteLineAsync(row);
			}
		}
		PageNotice = "Çeviri geçmişi CSV dosyasına aktarıldı.";
	}

	private static string CsvField(string value)
	{
		// A leading =, +, -, @, tab or carriage return gets an apostrophe so spreadsheet programs
		// read the cell as text. Inner quotes are then doubled and the field is quoted, so =1+1
		// becomes "'=1+1" and a"b becomes "a""b".
		var formulaGuard = value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r' ? "'" + value : value;
		return "\"" + formulaGuard.Replace("\"", "\"\"") + "\"";
	}

	private void CopyHistory(object? parameter)
	{
		if (parameter is not HistoryEntry entry) return;
		// Setting the clipboard can throw; the error is shown as a notice instead of being raised.
		try { Clipboard.SetText(entry.Turkish); PageNotice = "Türkçe çeviri panoya kopyalandı."; }
		catch (Exception ex) { PageNotice = "Panoya kopyalanamadı: " + ex.Message; }
	}

	private async Task LoadGlossaryAsync()
	{
		// Each call takes a new generation number. After the awaits, the result is discarded if a
		// newer load has started or the selected scope has changed.
		var generation = Interlocked.Increment(ref _glossaryLoadGeneration);
		var scope = SelectedGlossaryScope;
		var database = await GetDatabaseAsync();
		// A null GameId means the shared glossary; any other id reads that game's own glossary
		// store.
		var entries = scope.GameId is null
			? await new GlossaryStore(database).GetAllAsync()
			: await new GameGlossaryStore(database).GetAllAsync(scope.GameId);

		if (generation != Volatile.Read(ref _glossaryLoadGeneration)
			|| !string.Equals(scope.GameId, SelectedGlossaryScope.GameId, StringComparison.Ordinal))
			return;

		GlossaryEntries.Clear();
		foreach (var entry in entries) GlossaryEntries.Add(entry);
		// The count covers the whole loaded scope, not the search-filtered view.
		_glossaryCount = GlossaryEntries.Count;
		Notify(nameof(GlossaryCountText));
		ApplyGlossaryFilter();
	}

	private async Task UpdateGlossaryScopeOptionsAsync(IEnumerable<GameCandidate> games)
	{
		var selectedId = SelectedGlossaryScope.GameId;
		// Ids are compared case-insensitively. Detected games are added first, so TryAdd keeps
		// their display names over names saved in the store.
		var optionsByGameId = new Dictionary<string, GlossaryScopeOption>(StringComparer.OrdinalIgnoreCase);
		foreach (var game in games)
			optionsByGameId.TryAdd(game.Id, new GlossaryScopeOption(game.Id, game.DisplayName));
		foreach (var (gameId, gameName) in await new GameGlossaryStore(await GetDatabaseAsync()).GetScopesAsync())
			optionsByGameId.TryAdd(gameId, new GlossaryScopeOption(gameId, gameName));

		GlossaryScopeOptions.Clear();
		// The shared-glossary option always sits at index 0, followed by the game scopes sorted by
		// name in the current culture, ignoring case.
		GlossaryScopeOptions.Add(new GlossaryScopeOption(null, "Tüm oyunlar · ortak sözlük"));
		foreach (var option in optionsByGameId.Values.OrderBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase))
			GlossaryScopeOptions.Add(option);

		var selected = GlossaryScopeOptions.FirstOrDefault(option => string.Equals(option.GameId, selectedId, StringComparison.OrdinalIgnoreCase));
		// The selection counts as changed only when a game scope was selected and has disappeared;
		// it then falls back to the shared option. The glossary is reloaded without awaiting it,
		// and only when the glossary page is open and settings have finished loading.
		var selectionChanged = selectedId is not null && selected is null;
		_selectedGlossaryScope = selected ?? GlossaryScopeOptions[0];
		Notify(nameof(SelectedGlossaryScope));
		Notify(nameof(GlossaryScopeHint));
		if (selectionChanged)
		{
			ResetGlossaryForm();
			if (CurrentPage == "Glossary" && _settingsInitialized)
				_ = LoadGlossaryAsync();
		}
	}

	private void ApplyGlossaryFilter()
	{
		// The query is trimmed and matched against source, target or category, ignoring case in
		// the current culture; an empty query shows every loaded entry.
		var query = GlossarySearch.Trim();
		var filtered = string.IsNullOrEmpty(query)
			? GlossaryEntries.ToList()
			: GlossaryEntries.Where(entry =>
				entry.Source.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
				entry.Target.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
				entry.Category.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();

		FilteredGlossaryEntries.Clear();
		foreach (var entry in filtered) FilteredGlossaryEntries.Add(entry);
	}

	private async Task SaveGlossaryAsync()
	{
		var source = GlossarySource.Trim();
		var target = GlossaryTarget.Trim();
		var scope = SelectedGlossaryScope;
		var editingId = _editingGlossaryId;
		// Lengths are checked after trimming, so whitespace-only input counts as empty.
		if (source.Length == 0 || target.Length == 0)
		{
			PageNotice = "Kaydetmek için kaynak terim ve Türkçe karşılık gerekli.";
			return;
		}
		if (source.Length > 200 || target.Length > 300)
		{
			PageNotice = "Terim en fazla 200, karşılığı en fazla 300 karakter olabilir.";
			return;
		}
		if (!source.Any(char.IsLetter))
		{
			PageNotice = "Kaynak terimde en az bir harf olmalı; oyun sayıları tek başına sözlük terimi olamaz.";
			return;
		}
		// A blank category defaults to "term", the same value ResetGlossaryForm puts in the form.
		var category = string.IsNullOrWhiteSpace(GlossaryCategory) ? "term" : GlossaryCategory.Trim();
		if (category.Length > 64)
		{
			PageNotice = "Kategori en fazla 64 karakter olabilir.";
			return;
		}

		// Duplicates are found by the normalized cache key among the entries loaded for the
		// current scope, newest first by UpdatedAt and then by Id.
		var sourceKey = PelreNix.Common.TextUtils.NormalizeForCache(source);
		var normalizedMatches = GlossaryEntries
			.Where(entry => string.Equals(PelreNix.Common.TextUtils.NormalizeForCache(entry.Source), sourceKey, StringComparison.Ordinal))
			.OrderByDescending(entry => entry.UpdatedAt)
			.ThenByDescending(entry => entry.Id)
			.ToArray();
		// While an entry is being edited, any other entry with the same key blocks the save.
		if (editingId is { } editingGlossaryId && normalizedMatches.Any(entry => entry.Id != editingGlossaryId))
		{
			PageNotice = "Bu terimin aynı anlam anahtarını kullanan başka bir kaydı var. Önce mevcut kaydı düzenle veya diğer kopyayı kaldır.";
			return;
		}
		// When adding, this is the newest entry with a matching key. When editing, the check above
		// leaves no other match, so it is null. A matching key means the save updates an entry, so
		// the size limit below applies only to truly new terms.
		var normalizedExisting = normalizedMatches.FirstOrDefault(entry => entry.Id != editingId);
		var updatingEnteredEntry = normalizedExisting is not null || normalizedMatches.Any(entry => entry.Id == editingId);
		if (editingId is null && !updatingEnteredEntry && GlossaryEntries.Count >= MaxGlossaryEntries)
		{
			PageNotice = $"Sözlük en fazla {MaxGlossaryEntries:N0} terim içerebilir.";
			return;
		}
		var force = GlossaryForce;
		var database = await GetDatabaseAsync();
		var globalStore = new GlossaryStore(database);
		var gameStore = new GameGlossaryStore(database);
		try
		{
			// Branch order: edit in the shared scope, edit in a game scope, add to the shared
			// scope over an existing key match, plain add to the shared scope, otherwise add to
			// the game scope by upsert.
			if (editingId is { } id && scope.GameId is null)
				await globalStore.UpdateAsync(id, source, target, force, category);
			else if (editingId is { } gameEntryId && scope.GameId is not null)
				await gameStore.UpdateAsync(scope.GameId, scope.Name, gameEntryId, source, target, force, category);
			else if (scope.GameId is null && normalizedExisting is not null)
				await globalStore.UpdateAsync(normalizedExisting.Id, source, target, force, category);
			else if (scope.GameId is null)
				await globalStore.UpsertAsync(source, target, force, category);
			else
				await gameStore.UpsertAsync(scope.GameId, scope.Name, source, target, force, category);
		}
		catch (Exception ex)
		{
			// On a store error the form keeps its contents so the user can correct them.
			PageNotice = "Terim kaydedilemedi. Aynı kaynak terim sözlükte zaten varsa önce onu düzenle. " + ex.Message;
			return;
		}

		RefreshActiveTranslationsAfterRuleChange();
		// The form is reset and the list reloaded only if the user has not switched scope during
		// the awaits; the overview is refreshed either way.
		if (string.Equals(scope.GameId, SelectedGlossaryScope.GameId, StringComparison.Ordinal))
		{
			ResetGlossaryForm();
			await LoadGlossaryAsync();
		}
		await RefreshOverviewAsync();
		var scopeLabel = scope.GameId is null ? "Tüm oyunlar için" : scope.Name + " için";
		PageNotice = force
			? scopeLabel + " zorunlu karşılık kaydedildi; görünür satırlar yenileniyor ve sonraki çevirilerde korunacak."
			: scopeLabel + " terim kaydedildi; görünür satırlar yenileniyor. Motor kaynak terimi çevirmeden bırakırsa bu karşılık kullanılacak.";
	}

	private void ResetGlossaryForm()
	{
		_editingGlossaryId = null;
		GlossarySource = "";
		GlossaryTarget = "";
		GlossaryCategory = "term";
		GlossaryForce = false;
		Notify(nameof(GlossarySaveButton));
	}

	private async Task DeleteGlossaryAsync(object? parameter)
	{
		if (parameter is not GlossaryEntry entry) return;
		var scope = SelectedGlossaryScope;
		// The confirmation defaults to No.
		if (MessageBox.Show("“" + entry.Source + "” sözlükten kaldırılsın mı?", "Terimi kaldır", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
			return;
		var database = await GetDatabaseAsync();
		if (scope.GameId is null)
			await new GlossaryStore(database).RemoveAsync(entry.Id);
		else
			await new GameGlossaryStore(database).RemoveAsync(scope.GameId, entry.Id);

		RefreshActiveTranslationsAfterRuleChange();
		if (string.Equals(scope.GameId, SelectedGlossaryScope.GameId, StringComparison.Ordinal))
		{
			// If the removed entry was open in the form, the form is cleared so a later save
			// cannot target the deleted id.
			if (_editingGlossaryId == entry.Id) ResetGlossaryForm();
			await LoadGlossaryAsync();
		}
		await RefreshOverviewAsync();
		PageNotice = scope.GameId is null
			? "Ortak terim sözlükten kaldırıldı; görünür satırlar yenileniyor."
			: scope.Name + " oyun sözlüğünden terim kaldırıldı; görünür satırlar yenileniyor.";
	}

	private void EditGlossary(GlossaryEntry entry)
	{
		// Setting _editingGlossaryId makes SaveGlossaryAsync update this entry instead of adding a
		// new one.
		_editingGlossaryId = entry.Id;
		GlossarySource = entry.Source;
		GlossaryTarget = entry.Target;
		GlossaryCategory = entry.Category;
		GlossaryForce = entry.Force;
		Notify(nameof(GlossarySaveButton));
	}
}
