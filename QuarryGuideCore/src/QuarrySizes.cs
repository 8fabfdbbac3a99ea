/*
 * Lists the preset sizes and steps through preset indices, sending any out-of-range index to the
 * default.
 */
namespace QuarryGuide.Core;

public static class QuarrySizes
{
    public const int DefaultIndex = 1, MaxRadius = 10, MaxWidth = 21, MaxDepth = 12, MaxAreaCells = 16_000, MaxWorldSamples = 114_048;
    public static readonly QuarrySize[] Presets = [new(3, 4), new(7, 8), new(10, 12)];
    public static int ValidIndex(int index) => index < 0 || index >= Presets.Length ? DefaultIndex : index;
    /// <summary>
    /// E.g. index 2 wraps to 0, and -5 falls back to 1 and then moves to 2.
    /// </summary>
    public static int NextIndex(int index) => (ValidIndex(index) + 1) % Presets.Length;
}
