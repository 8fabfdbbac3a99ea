/*
 * Plans which cells of a quarry volume get excavated, and builds quarry areas from connected
 * sections. Create reads each cell's sample once, sorts cells into diggable nodes, targets and
 * deferred targets, then hands them to a QuarryGraph. It asks that graph to evaluate each fixed
 * keep pattern, and also an adaptive plan when a resource is targeted, and keeps the best result
 * by BetterYield. QuarryArea is immutable: Extend returns a new area whose cells include all prior
 * cells.
 */
namespace QuarryGuide.Core;

/// <summary>One edge of a quarry boundary, marked when it belongs to the entrance.</summary>
public readonly record struct BoundaryEdge(Cell Start, Cell End, bool Entrance);
/// <summary>Selects the mining pattern and optional economic target.</summary>
/// <param name="TargetResource">A resource identifier whose production should survive, or null for ordinary clearing.</param>
/// <param name="PreserveFrontier">Retain the first unexcavated band of a continuing quarry.</param>
public readonly record struct PlanningOptions(
    QuarryMethod Method = QuarryMethod.Automatic,
    AccessPolicy Access = AccessPolicy.Connected,
    string? TargetResource = null,
    bool ClearOverburden = false,
    bool PreserveFrontier = false);
/// <summary>Plans which cells of a quarry volume are excavated.</summary>
public static class Planner
{
    /// <summary>Generates the plan with the best yield among the available mining patterns.</summary>
    /// <param name="preserve">Target cells to retain where they are still supported.</param>
    public static QuarryPlan Create(
        Frame frame,
        IReadOnlyCollection<Cell> volume,
        Func<Cell, Sample> read,
        IReadOnlySet<Cell> entrances,
        CancellationToken cancellation = default,
        PlanningOptions options = default,
        IReadOnlySet<Cell>? preserve = null)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!Enum.IsDefined(options.Method) || !Enum.IsDefined(options.Access))
            throw new ArgumentOutOfRangeException(nameof(options));

        var samples = new Dictionary<Cell, Sample>();
        // Memoizes read per cell, so neighbours outside the volume that are read for their faces
        // are fetched at most once as well.
        Sample Read(Cell p) => samples.TryGetValue(p, out var sample) ? sample : samples[p] = read(p);

        var bounds = volume.ToHashSet();
        var nodes = volume.Where(p => Read(p).CanExcavate(options) || Read(p).Material == Material.Air).ToHashSet();
        var targets = nodes.Where(p => Read(p).IsTarget(options)).ToHashSet();
        var deferred = options.PreserveFrontier
            ? targets.Where(p => Cell.Directions.Any(d => !bounds.Contains(p + d) && Read(p + d).SolidToward(d * -1))).ToHashSet()
            : [];
        if (preserve is not null)
            deferred.UnionWith(preserve.Where(p => targets.Contains(p) && Cell.Directions.Any(d => !nodes.Contains(p + d) && Read(p + d).SolidToward(d * -1))));
        // Removing deferred cells before eligible is computed means a target beside a deferred
        // cell whose face is solid toward it cannot be eligible.
        nodes.ExceptWith(deferred);
        // Eligible holds targets whose every solid neighbour face belongs to a diggable cell.
        var eligible = targets.Where(p => !deferred.Contains(p) && Cell.Directions.All(d => nodes.Contains(p + d) || !Read(p + d).SolidToward(d * -1))).ToHashSet();
        // Roots are entrances still diggable after deferral, so deferring an entrance cell can
        // leave no roots.
        var roots = entrances.Where(nodes.Contains).ToHashSet();
        if (nodes.Count == 0 || roots.Count == 0)
            return new QuarryPlan(frame, [], [], "waiting", 0) { Options = options, Deferred = deferred, Expected = deferred.ToDictionary(p => p, p => Read(p).Resource) };
        var excavatable = nodes.Where(p => Read(p).CanExcavate(options)).ToHashSet();
        // Only preserve cells that are also eligible reach the graph.
        var preserved = preserve is null ? [] : preserve.Where(eligible.Contains).ToHashSet();
        var graph = new QuarryGraph(frame, nodes, excavatable, targets, eligible, preserved, roots, cancellation);
        QuarryPlan WithDeferred(QuarryPlan proposal) => proposal with { Deferred = proposal.Deferred.Concat(deferred).ToHashSet() };
        QuarryPlan? best = null;
        // Automatic tries every pattern; a specific method tries only the variants of that method.
        foreach (var (method, name, pattern) in Patterns(frame).Where(p => options.Method == QuarryMethod.Automatic || p.Method == options.Method))
        {
            cancellation.ThrowIfCancellationRequested();
            var proposal = WithDeferred(graph.Evaluate(frame, name, pattern, options));
            // The first proposal is always taken, and later ones replace it only when strictly
            // better, so ties keep the earlier pattern.
            if (best is null || BetterYield(proposal, best)) best = proposal;
        }
        if (options.TargetResource is not null && options.Method == QuarryMethod.Automatic)
        {
            // The keep predicate rejects every cell.
            var adaptive = WithDeferred(graph.Evaluate(frame, "adaptive", _ => false, options));
            if (BetterYield(adaptive, best!)) best = adaptive;
        }
        // Expected maps every mined or deferred cell to its resource, and Distinct prevents
        // duplicate keys in ToDictionary.
        return best! with { Expected = best!.Blocks.Concat(best.Deferred).Distinct().ToDictionary(p => p, p => Read(p).Resource) };
    }

    /// <summary>
    /// With a target resource, more kept cells wins, then fewer target cuts, then fewer mined
    /// cells. Otherwise the higher kept-to-mined ratio wins, then more kept cells.
    /// </summary>
    private static bool BetterYield(QuarryPlan candidate, QuarryPlan previous)
    {
        if (candidate.Options.TargetResource is not null)
        {
            if (candidate.Keep.Count != previous.Keep.Count) return candidate.Keep.Count > previous.Keep.Count;
            return candidate.TargetCuts != previous.TargetCuts ? candidate.TargetCuts < previous.TargetCuts : candidate.MiningCount < previous.MiningCount;
        }
        // A plan that keeps nothing beats only another plan that keeps nothing while mining less.
        if (candidate.Keep.Count == 0) return previous.Keep.Count == 0 && candidate.MiningCount < previous.MiningCount;
        if (previous.Keep.Count == 0) return true;
        // Compares the ratios by cross-multiplying in long. For example, 10 kept of 40 mined
        // against 6 of 20 gives 10·20 = 200 versus 6·40 = 240, so the candidate loses.
        var ratio = ((long)candidate.Keep.Count * previous.MiningCount).CompareTo((long)previous.Keep.Count * candidate.MiningCount);
        return ratio > 0 || ratio == 0 && candidate.Keep.Count > previous.Keep.Count;
    }

    /// <summary>Collects the rock connected to the roots, leaving out kept cells.</summary>
    public static HashSet<Cell> Flood(IReadOnlySet<Cell> rocks, IReadOnlySet<Cell> keep, IEnumerable<Cell> roots)
    {
        // Roots that are not rock or are kept are dropped before the search starts.
        var result = roots.Where(p => rocks.Contains(p) && !keep.Contains(p)).ToHashSet();
        var queue = new Queue<Cell>(result);
        while (queue.TryDequeue(out var p))
            foreach (var n in p.Neighbors())
                if (rocks.Contains(n) && !keep.Contains(n) && result.Add(n)) queue.Enqueue(n);
        return result;
    }

    private static IEnumerable<(QuarryMethod Method, string Name, Func<Cell, bool> Keeps)> Patterns(Frame frame)
    {
        // Yields eleven variants: two checkerboard parities, three diagonal offsets and six bench
        // variants from three offsets times two parities.
        for (var parity = 0; parity < 2; parity++)
        { var phase = parity; yield return (QuarryMethod.Checkerboard, "checker", p => p.Parity == phase); }
        for (var offset = 0; offset < 3; offset++)
        {
            var o = offset; yield return (QuarryMethod.Diagonal, "diagonal", p => Mod(p.X + p.Y + p.Z + o, 3) == 0);
            for (var alternate = 0; alternate < 2; alternate++)
            { var a = alternate; yield return (QuarryMethod.Benches, "benches", p => Mod(frame.Local(p).X + o, 3) != 0 && p.Parity == a); }
        }
    }

    /// <summary>
    /// Keeps the result non-negative for negative n. For example, Mod(-1, 3) gives (-1 + 3) % 3 =
    /// 2.
    /// </summary>
    private static int Mod(int n, int modulus) => (n % modulus + modulus) % modulus;
}
/// <summary>One section of a quarry area with its frame and size.</summary>
public sealed record QuarrySection(Frame Frame, QuarrySize Size);
/// <summary>The cells of a quarry built from one or more connected sections.</summary>
public sealed class QuarryArea
{
    public Frame Entrance => Sections[0].Frame;
    public IReadOnlyList<QuarrySection> Sections { get; }
    public IReadOnlySet<Cell> Cells { get; }
    public Cell Min { get; }
    public Cell Max { get; }

    private QuarryArea(QuarrySection[] sections, HashSet<Cell> cells)
    {
        Sections = sections;
        Cells = cells;
        // Min and Max bound the cells per axis, and they throw on an empty set.
        Min = new Cell(cells.Min(p => p.X), cells.Min(p => p.Y), cells.Min(p => p.Z));
        Max = new Cell(cells.Max(p => p.X), cells.Max(p => p.Y), cells.Max(p => p.Z));
    }

    /// <summary>Starts a quarry area with a single section.</summary>
    public static QuarryArea Start(Frame frame, QuarrySize size) =>
        new([new QuarrySection(frame, size)], frame.Volume(size).ToHashSet());

    /// <summary>Adds one section connected to the area, without changing prior cells.</summary>
    public QuarryArea Extend(Frame frame, QuarrySize size, bool protectEntrance)
    {
        // With protectEntrance set, cells behind the entrance frame, where local Z is below 0, are
        // left out.
        var added = frame.Volume(size).Where(p => !protectEntrance || Entrance.Local(p).Z >= 0).ToHashSet();
        if (added.Count == 0) throw new InvalidOperationException("entrance");
        // At least one added cell must overlap the area or touch it through a neighbour.
        if (!added.Any(p => Cells.Contains(p) || p.Neighbors().Any(Cells.Contains))) throw new InvalidOperationException("disconnected");
        var result = new HashSet<Cell>(Cells);
        result.UnionWith(added);
        // A section that adds no new cells returns this area unchanged and is not recorded in
        // Sections.
        if (result.Count == Cells.Count) return this;
        // The limit applies to the combined cell count, so an area at the limit rejects any
        // extension that adds cells.
        if (result.Count > QuarrySizes.MaxAreaCells) throw new InvalidOperationException("limit");
        return new QuarryArea([.. Sections, new QuarrySection(frame, size)], result);
    }
}
