// A stand-in for the game's API (positions, vectors, facings, colours and matrices), written from
// what the mod calls; the game itself is not available here.
namespace Vintagestory.API.MathTools;

public class BlockPos
{
    /// <summary>Each dimension is stacked above the last by this many blocks of internal Y.</summary>
    public const int DimensionBoundary = 32768;
    public int X, Y, Z;
    public int dimension;

    public BlockPos(int x, int y, int z, int dim = 0) { X = x; Y = y; Z = z; dimension = dim; }
    public int InternalY => Y + dimension * DimensionBoundary;
    public BlockPos Copy() => new(X, Y, Z, dimension);
    public override bool Equals(object obj) => obj is BlockPos p && p.X == X && p.Y == Y && p.Z == Z && p.dimension == dimension;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
    public override string ToString() => $"{X}, {Y}, {Z}";
}

public class Vec3d
{
    public double X, Y, Z;
    public Vec3d() { }
    public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vec3d AddCopy(Vec3d other) => new(X + other.X, Y + other.Y, Z + other.Z);
    public double DistanceTo(Vec3d other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));
}

public class Vec3i
{
    public int X, Y, Z;
    public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
}

public class BlockFacing
{
    public static readonly BlockFacing NORTH = new(0, "north", new(0, 0, -1)), EAST = new(1, "east", new(1, 0, 0)),
        SOUTH = new(2, "south", new(0, 0, 1)), WEST = new(3, "west", new(-1, 0, 0)), UP = new(4, "up", new(0, 1, 0)), DOWN = new(5, "down", new(0, -1, 0));
    public static readonly BlockFacing[] ALLFACES = [NORTH, EAST, SOUTH, WEST, UP, DOWN];
    public int Index { get; }
    public string Code { get; }
    public Vec3i Normali { get; }

    private BlockFacing(int index, string code, Vec3i normal) { Index = index; Code = code; Normali = normal; }
    public static BlockFacing FromNormal(Vec3i normal) =>
        ALLFACES.FirstOrDefault(f => f.Normali.X == normal.X && f.Normali.Y == normal.Y && f.Normali.Z == normal.Z);
    public static BlockFacing FromCode(string code) => ALLFACES.FirstOrDefault(f => f.Code == code?.ToLowerInvariant());
}

public class Cuboidf
{
    public float X1, Y1, Z1, X2, Y2, Z2;
    public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
}

public static class ColorUtil
{
    /// <summary>Packs the channels red in the lowest byte, alpha in the highest.</summary>
    public static int ColorFromRgba(int r, int g, int b, int a) => r | g << 8 | b << 16 | a << 24;
}

public static class Mat4f
{
    /// <summary>Column-major 4x4 matrices: output = input × translation(x, y, z).</summary>
    public static float[] Translate(float[] output, float[] input, float x, float y, float z)
    {
        if (output != input) Array.Copy(input, output, 12);
        for (int i = 0; i < 4; i++) output[12 + i] = input[i] * x + input[4 + i] * y + input[8 + i] * z + input[12 + i];
        return output;
    }
}
