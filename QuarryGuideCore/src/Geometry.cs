/*
 * Integer block coordinates with six face directions, plus a local mining frame that maps between
 * world cells and (u, v, depth) and enumerates a box of cells.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace QuarryGuide.Core;

[StructLayout(LayoutKind.Auto)]
public readonly record struct Cell(int X, int Y, int Z) {
  public static readonly Cell[] Directions = [
    new(1, 0, 0), new(-1, 0, 0), new(0, 1, 0), new(0, -1, 0), new(0, 0, 1), new(0, 0, -1)];

  public static Cell operator +(Cell a, Cell b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
  public static Cell operator -(Cell a, Cell b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
  public static Cell operator *(Cell a, int n) => new(a.X * n, a.Y * n, a.Z * n);
  public int Dot(Cell b) => X * b.X + Y * b.Y + Z * b.Z;
  /// <summary>
  /// This equals (X+Y+Z) mod 2, because the XOR of low bits matches their sum mod 2.
  /// </summary>
  public int Parity => (X ^ Y ^ Z) & 1;

  public IEnumerable<Cell> Neighbors() {
    foreach (var d in Directions) yield return this + d;
  }
}

/// <summary>Local frame: into is the mining direction.</summary>
[StructLayout(LayoutKind.Auto)]
public readonly record struct Frame(Cell Origin, Cell Into, Cell U, Cell V) {
  public static Frame FromFace(Cell origin, Cell outward) {
    if (!Cell.Directions.Contains(outward)) throw new ArgumentException("A block face is required.", nameof(outward));
    var into = outward * -1;
    // For a horizontal face, U is Into turned a quarter-turn about Y and V points up: outward
    // (1,0,0) gives Into (-1,0,0) and U (0,0,1). Vertical faces use the fixed X and Z axes.
    return into.Y == 0 ? new(origin, into, new(into.Z, 0, -into.X), new(0, 1, 0)) : new(origin, into, new(1, 0, 0), new(0, 0, 1));
  }
  public Cell At(int u, int v, int depth) => Origin + U * u + V * v + Into * depth;
  /// <summary>
  /// This inverts At by projecting onto each axis, which works because the axes are orthogonal unit
  /// vectors.
  /// </summary>
  public Cell Local(Cell p) { var d = p - Origin; return new(d.Dot(U), d.Dot(V), d.Dot(Into)); }
  public IEnumerable<Cell> Volume(int radius, int depth) => Volume(new QuarrySize(radius, depth));

  public IEnumerable<Cell> Volume(QuarrySize size) {
    if (!size.IsValid) throw new ArgumentOutOfRangeException(nameof(size));
    // Integer division means Height 3 and Height 4 both give rows v = -1..1.
    var vertical = (size.Height - 1) / 2;
    for (var depth = 0; depth < size.Depth; depth++)
      for (var v = -vertical; v <= vertical; v++)
        for (var u = -size.Radius; u <= size.Radius; u++) yield return At(u, v, depth);
  }
}
