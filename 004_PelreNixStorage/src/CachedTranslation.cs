namespace PelreNix.Storage;

/// <summary>
/// One translation-cache row.
/// </summary>
public sealed record CachedTranslation(
    string SourceKey,
    string SourceText,
    string TargetText,
    string Engine,
    string Mode,
    DateTime TranslatedAt,
    int Hits);
