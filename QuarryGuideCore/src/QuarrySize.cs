/*
 * Holds quarry dimensions, with a radius constructor for square odd widths and a validity check
 * against the QuarrySizes limits.
 */
namespace QuarryGuide.Core;

public readonly record struct QuarrySize(int Width, int Height, int Depth)
{
    /// <summary>
    /// E.g. radius 3 and depth 4 give 7 x 7 x 4.
    /// </summary>
    public QuarrySize(int radius, int depth) : this(radius * 2 + 1, radius * 2 + 1, depth)
    {
    }

    /// <summary>
    /// Derived from Width alone.
    /// </summary>
    public int Radius => (Width - 1) / 2;
    public int CellCount => Width * Height * Depth;
    public bool IsValid => Width is >= 3 and <= QuarrySizes.MaxWidth && Width % 2 == 1 &&
                            Height is >= 3 and <= QuarrySizes.MaxWidth && Height % 2 == 1 &&
                            Depth is >= 1 and <= QuarrySizes.MaxDepth;

    public override string ToString() => $"{Width} x {Height} x {Depth}";
}
