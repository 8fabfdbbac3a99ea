namespace QuarryGuide.Core;

/// <summary>
/// The planned cell set for one quarry attempt.
/// </summary>
public sealed record QuarryPlan(
    Frame Frame,
    HashSet<Cell> Blocks,
    HashSet<Cell> Keep,
    string Pattern,
    int AccessCuts)
{
    public Frame Frame { get; init; } = Frame;
    public HashSet<Cell> Blocks { get; init; } = Blocks;
    public HashSet<Cell> Keep { get; init; } = Keep;
    public string Pattern { get; init; } = Pattern;
    public int AccessCuts { get; init; } = AccessCuts;
    /// <summary>The goal the blocks were shaped for.</summary>
    public PlanningOptions Options { get; init; }
    public int UnreachableCuts { get; init; }
    public int TargetCuts { get; init; }
    public HashSet<Cell> Deferred { get; init; } = [];
    public HashSet<Cell> Transit { get; init; } = [];
    public IReadOnlyDictionary<Cell, string> Expected { get; init; } = new Dictionary<Cell, string>();

    /// <summary>The blocks that are not kept.</summary>
    public IEnumerable<Cell> Mine => Blocks.Where(p => !Keep.Contains(p));

    /// <summary>
    /// Equals the count of Mine only while every kept cell is also in Blocks.
    /// </summary>
    public int MiningCount => Blocks.Count - Keep.Count;

    /// <summary>
    /// Share of blocks kept, 0 when there are none; 3 kept of 10 gives 0.3.
    /// </summary>
    public double Yield => Blocks.Count == 0 ? 0 : (double)Keep.Count / Blocks.Count;
}
