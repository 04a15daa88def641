using System.IO.Compression;
using System.Runtime.Versioning;
using System.Windows.Threading;
using System.Speech.Synthesis;
using Microsoft.Win32;
using Serilog;
using Serilog.Core;

namespace PelreNix.App;

/// <summary>
/// Sealed record, so two options with the same Value and Label compare equal and share a hash.
/// </summary>
public sealed record OverlayScaleOption(double Value, string Label);
/// <summary>
/// Equality covers both GameId and Name, so entries with the same GameId but different Names
/// differ.
/// </summary>
public sealed record GlossaryScopeOption(string GameId, string Name);
/// <summary>
/// Days 0 keeps history without limit; the view model accepts only the listed periods.
/// </summary>
public sealed record HistoryRetentionOption(int Days, string Label);
/// <summary>
/// Id is the value stored under translation_provider and in the game scan profiles.
/// </summary>
public sealed record TranslationProviderOption(string Id, string Label);
