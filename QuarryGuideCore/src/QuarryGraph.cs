/*
 * Plans which quarry cells stay standing and which are cut, so that cuts are reachable from the
 * entrance cells. The constructor flattens the cell sets into index arrays and fixed visit orders.
 * Evaluate picks kept cells, then either opens the cells around them for manual access, or floods
 * from the roots, opens kept cells as bridges while that gains ground, and trims cuts nothing
 * depends on. Extend and ConnectedCount both refill the shared queue from index zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace QuarryGuide.Core;

internal sealed class QuarryGraph
{
    private readonly Cell[] cells;
    private readonly int[][] neighbors;
    private readonly bool[] allowed;
    private readonly bool[] isRoot;
    private readonly bool[] excavatable;
    private readonly bool[] target;
    private readonly bool[] pinned;
    private readonly int[] roots;
    private readonly int[] bridgeOrder;
    private readonly int[] trimOrder;
    private readonly int[] growthOrder;
    private readonly int[] queue;
    private readonly int[] visited;
    private readonly CancellationToken cancellation;
    private int generation;

    public QuarryGraph(Frame frame, HashSet<Cell> nodes, HashSet<Cell> cuts, HashSet<Cell> targets, HashSet<Cell> eligible, HashSet<Cell> preserve, HashSet<Cell> entrances, CancellationToken cancellation)
    {
        this.cancellation = cancellation;
        cells = nodes.ToArray();
        var indices = cells.Select((p, i) => (p, i)).ToDictionary(pair => pair.p, pair => pair.i);
        neighbors = new int[cells.Length][];
        allowed = new bool[cells.Length];
        isRoot = new bool[cells.Length];
        excavatable = new bool[cells.Length];
        target = new bool[cells.Length];
        pinned = new bool[cells.Length];
        for (var i = 0; i < cells.Length; i++)
        {
            neighbors[i] = cells[i].Neighbors().Where(indices.ContainsKey).Select(p => indices[p]).ToArray();
            allowed[i] = eligible.Contains(cells[i]);
            isRoot[i] = entrances.Contains(cells[i]);
            excavatable[i] = cuts.Contains(cells[i]);
            target[i] = targets.Contains(cells[i]);
            pinned[i] = preserve.Contains(cells[i]);
        }

        roots = Enumerable.Range(0, cells.Length).Where(i => isRoot[i]).ToArray();
        // Lowest local depth comes first, with world X, Y, Z as tie-breakers, so bridge and trim
        // choices are repeatable.
        bridgeOrder = Enumerable.Range(0, cells.Length).OrderBy(i => frame.Local(cells[i]).Z).ThenBy(i => cells[i].X).ThenBy(i => cells[i].Y).ThenBy(i => cells[i].Z).ToArray();
        trimOrder = Enumerable.Range(0, cells.Length).OrderByDescending(i => frame.Local(cells[i]).Z).ThenBy(i => cells[i].X).ThenBy(i => cells[i].Y).ThenBy(i => cells[i].Z).ToArray();
        // OrderBy is stable, so cells with fewer allowed neighbors come first and ties keep their
        // bridgeOrder position.
        growthOrder = bridgeOrder.OrderBy(i => neighbors[i].Count(n => allowed[n])).ToArray();
        queue = new int[cells.Length];
        visited = new int[cells.Length];
    }

    public QuarryPlan Evaluate(Frame frame, string name, Func<Cell, bool> pattern, PlanningOptions options)
    {
        var keep = new bool[cells.Length];
        var reached = new bool[cells.Length];
        var active = new bool[cells.Length];
        var kept = 0;
        var covered = 0;
        var cuts = 0;
        for (var i = 0; i < cells.Length; i++)
            if (pinned[i])
            {
                keep[i] = true;
                kept++;
            }

        // Index order settles conflicts between adjacent pattern cells: the first one is kept and
        // its neighbors are skipped, so cells added here never touch a kept cell by a face.
        for (var i = 0; i < cells.Length; i++)
            if (allowed[i] && !keep[i] && pattern(cells[i]) && !neighbors[i].Any(n => keep[n]))
            {
                keep[i] = true;
                kept++;
            }

        if (options.TargetResource is not null && options.Method == QuarryMethod.Automatic)
            foreach (var i in growthOrder)
                if (allowed[i] && !keep[i] && !neighbors[i].Any(n => keep[n]))
                {
                    keep[i] = true;
                    kept++;
                }

        if (kept == 0) return new QuarryPlan(frame, [], [], name, 0) { Options = options };
        if (options.Access == AccessPolicy.Manual)
        {
            for (var i = 0; i < cells.Length; i++)
            {
                if (!excavatable[i]) active[i] = true;
                if (keep[i])
                {
                    active[i] = true;
                    foreach (var n in neighbors[i]) active[n] = true;
                }
            }

            var candidateCuts = active.Where((on, i) => on && excavatable[i] && !keep[i]).Count();
            // UnreachableCuts counts active, excavatable, non-kept cells that the flood from
            // active, non-kept roots does not reach; no bridges are opened, so cuts is zero.
            return Finish(frame, name, active, keep, options, 0) with { UnreachableCuts = candidateCuts - ConnectedCount(active, keep, true) };
        }

        foreach (var root in roots)
            if (!keep[root] && !reached[root]) covered += Extend(root, keep, reached);

        // covered counts reached cells; the loop ends once every non-kept cell is reached, or when
        // no kept cell would open new ground.
        while (covered < cells.Length - kept)
        {
            cancellation.ThrowIfCancellationRequested();
            var candidate = -1;
            var candidateGain = 0;
            foreach (var i in bridgeOrder)
            {
                if (!keep[i] || pinned[i]) continue;
                var touches = isRoot[i];
                var gain = 0;
                foreach (var n in neighbors[i])
                {
                    touches |= reached[n];
                    if (!keep[n] && !reached[n]) gain++;
                }
                // A kept, non-pinned cell qualifies when it is a root or touches reached ground;
                // gain counts its unreached, non-kept neighbors, and the strict comparison keeps
                // the earliest cell in bridgeOrder on ties.
                if (touches && gain > candidateGain)
                {
                    candidate = i;
                    candidateGain = gain;
                }
            }
            if (candidate < 0) break;
            keep[candidate] = false;
            kept--;
            cuts++;
            // Extend marks the opened cell as reached, so covered grows by that cell plus whatever
            // it opens, while kept shrinks by one.
            covered += Extend(candidate, keep, reached);
        }

        var surrounded = new bool[cells.Length];
        for (var i = 0; i < cells.Length; i++)
        {
            // Kept cells are never reached, so a kept cell with any kept or unreached neighbor is
            // released here and drops out of active; released pinned cells appear in Deferred.
            if (keep[i] && neighbors[i].Any(n => !reached[n])) keep[i] = false;
            active[i] = reached[i] || keep[i];
            if (keep[i])
                foreach (var neighbor in neighbors[i])
                    surrounded[neighbor] = true;
        }
        // Going from the highest local depth down, each active cut that is neither kept nor beside
        // a kept cell is switched off, and it stays off only when the flood from the roots then
        // reaches exactly one cell fewer.
        foreach (var i in trimOrder)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!active[i] || !excavatable[i] || keep[i] || surrounded[i]) continue;
            active[i] = false;
            if (ConnectedCount(active, keep) != covered - 1) active[i] = true;
            else covered--;
        }

        return Finish(frame, name, active, keep, options, cuts);
    }
    private QuarryPlan Finish(Frame frame, string name, bool[] active, bool[] keep, PlanningOptions options, int cuts) => new(
        frame,
        cells.Where((_, i) => active[i] && excavatable[i]).ToHashSet(),
        cells.Where((_, i) => keep[i]).ToHashSet(),
        name,
        cuts)
    {
        // Transit gets the active cells that are not excavatable; Deferred gets the pinned cells
        // released during evaluation.
        Options = options,
        TargetCuts = Enumerable.Range(0, cells.Length).Count(i => active[i] && target[i] && !keep[i]),
        Transit = cells.Where((_, i) => active[i] && !excavatable[i]).ToHashSet(),
        Deferred = cells.Where((_, i) => pinned[i] && !keep[i]).ToHashSet(),
    };

    /// <summary>
    /// Breadth-first flood from start through cells that are neither kept nor reached; returns the
    /// number reached in this call, start included, e.g. 3 for a start with a chain of two open
    /// cells beyond it.
    /// </summary>
    private int Extend(int start, bool[] keep, bool[] reached)
    {
        var head = 0;
        var tail = 0;
        reached[start] = true;
        queue[tail++] = start;
        while (head < tail)
        {
            var index = queue[head++];
            foreach (var n in neighbors[index])
                if (!keep[n] && !reached[n])
                {
                    reached[n] = true;
                    queue[tail++] = n;
                }
        }
        return tail;
    }

    private int ConnectedCount(bool[] active, bool[] keep, bool onlyCuts = false)
    {
        // A fresh generation stamp makes marks from earlier calls read as unvisited, so visited
        // never needs clearing.
        var mark = ++generation;
        var head = 0;
        var tail = 0;
        foreach (var root in roots)
            if (active[root] && !keep[root])
            {
                visited[root] = mark;
                queue[tail++] = root;
            }
        while (head < tail)
        {
            foreach (var n in neighbors[queue[head++]])
                if (active[n] && !keep[n] && visited[n] != mark)
                {
                    visited[n] = mark;
                    queue[tail++] = n;
                }
        }

        // With onlyCuts, the visited cells left in queue are filtered down to excavatable ones.
        return onlyCuts ? queue.Take(tail).Count(i => excavatable[i]) : tail;
    }
}
