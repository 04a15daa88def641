namespace PelreNix.Core.Capture;

using System.Text.RegularExpressions;

/// <summary>
/// Source-generated regexes for the capture-control gates. Each one is anchored and
/// tolerant of surrounding whitespace where the pattern says so.
/// </summary>
internal static partial class CaptureControlRegexes
{
    // optional leading "0", then "aim", whitespace, an optional n/u/o/d and "occe" (case-insensitive).
    [GeneratedRegex(@"^\s*(?:0\s*)?aim\s+(?:n|u|o|d)?occe\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex AimOcceRegex();

    // "dash lock on" | "fn1 dash lock on" (case-insensitive).
    [GeneratedRegex(@"^\s*(?:fn\s*1\s*)?dash\s+lock\s+on\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex DashLockOnRegex();

    // "reachlevelNN" / "reachilevelNN" / "reachlevelNN" with 1..3 digit/OCR-letter chars (case-insensitive).
    [GeneratedRegex(@"^reach(?:[il]?evel)[0-9il]{1,3}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex ReachLevelRegex();

    // reach-level trailing level token: 1..3 digit/OCR-letter chars ending the string.
    [GeneratedRegex(@"([0-9il]{1,3})$")]
    internal static partial Regex TrailingLevelRegex();
}
