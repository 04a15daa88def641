/*
 * An immutable rectangle of double position and size, with Empty as the all-zero value.
 */
namespace PelreNix.Common;

public readonly record struct LogicalRect(double X, double Y, double Width, double Height)
{
    public static LogicalRect Empty { get; } = new(0, 0, 0, 0);
}
