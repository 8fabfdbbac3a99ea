/*
 * Turns a set of cells into the outline of its exposed surface. Each face with no neighboring cell
 * adds its four unit edges. An edge shared by two faces of the same direction cancels out, and the
 * unit edges that remain are joined into straight runs. A face counts as entrance when it faces
 * against the entrance's Into direction on a cell at local depth zero, and runs split where that
 * flag differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuarryGuide.Core;

public static class QuarryBoundary
{
    public static IReadOnlyList<BoundaryEdge> Build(QuarryArea area)
    {
        // Each key is an edge with its lexicographically smaller corner first; OpenFrames holds
        // one bit per direction index, toggled by every face that uses the edge.
        var edges = new Dictionary<(Cell A, Cell B), (int OpenFrames, bool Entrance)>();
        foreach (var cell in area.Cells)
        {
            for (var d = 0; d < Cell.Directions.Length; d++)
            {
                var normal = Cell.Directions[d];
                if (area.Cells.Contains(cell + normal)) continue;
                var tangent = normal.X != 0 ? new Cell(0, 1, 0) : new Cell(1, 0, 0);
                var other = normal.Z != 0 ? new Cell(0, 1, 0) : new Cell(0, 0, 1);
                // Positive normals put the face on the far side of the cell, e.g. cell (2,0,0)
                // facing +X gives origin (3,0,0).
                var origin = cell + new Cell(Math.Max(0, normal.X), Math.Max(0, normal.Y), Math.Max(0, normal.Z));
                var corners = new[] { origin, origin + tangent, origin + tangent + other, origin + other };
                var entrance = normal == area.Entrance.Into * -1 && area.Entrance.Local(cell).Z == 0;
                for (var i = 0; i < 4; i++)
                {
                    var a = corners[i];
                    var b = corners[(i + 1) % 4];
                    if (Compare(a, b) > 0) (a, b) = (b, a);
                    var value = edges.GetValueOrDefault((a, b));
                    // Shift binds before XOR, so this flips bit d; two faces of the same direction
                    // on one edge clear it, while faces of different directions leave bits set.
                    edges[(a, b)] = (value.OpenFrames ^ 1 << d, value.Entrance || entrance);
                }
            }
        }

        var result = new List<BoundaryEdge>();
        var remaining = edges
            .Where(e => e.Value.OpenFrames != 0)
            .Select(e => new BoundaryEdge(e.Key.A, e.Key.B, e.Value.Entrance))
            .ToHashSet();
        // Seeds follow the same X, Y, Z order as Compare, so each run starts at its lowest
        // segment; e.g. (0,0,0)-(1,0,0) and (1,0,0)-(2,0,0) become (0,0,0)-(2,0,0), and a segment
        // with a different entrance flag ends the run.
        foreach (var seed in remaining.OrderBy(e => e.Start.X).ThenBy(e => e.Start.Y).ThenBy(e => e.Start.Z).ToArray())
        {
            if (!remaining.Remove(seed)) continue;
            var direction = seed.End - seed.Start;
            var end = seed.End;
            while (remaining.Remove(new BoundaryEdge(end, end + direction, seed.Entrance))) end += direction;
            result.Add(new BoundaryEdge(seed.Start, end, seed.Entrance));
        }
        return result;
    }

    private static int Compare(Cell a, Cell b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.Z.CompareTo(b.Z);
}
