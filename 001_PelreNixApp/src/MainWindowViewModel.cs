using System.IO.Compression;
using System.Runtime.Versioning;
using System.Windows.Threading;
using System.Speech.Synthesis;
using Microsoft.Win32;
using Serilog;
using Serilog.Core;
using PelreNix.App.Models;
using PelreNix.App.Services;
using PelreNix.App.Wpf;
using PelreNix.Storage.Data;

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
