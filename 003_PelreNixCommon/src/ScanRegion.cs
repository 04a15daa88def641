/*
 * Pairs an identifier and display name with relative bounds and an on/off flag that defaults to
 * enabled.
 */
namespace PelreNix.Common;

public sealed record ScanRegion(string Id, string Name, RelativeRegion Bounds, bool Enabled = true);
