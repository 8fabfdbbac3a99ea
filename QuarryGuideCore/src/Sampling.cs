namespace QuarryGuide.Core;

/// <summary>
/// What was perceived at a position. <c>Air</c> means it was looked at and found empty. The <c>SolidFaces</c>
/// hold one bit per entry of <see cref="Cell.Directions"/>.
/// </summary>
public readonly record struct Sample(Material Material, int SolidFaces = 0b111111, string? Resource = null)
{
    /// <summary>
    /// Rock is always diggable; loose material only with ClearOverburden, since &amp;&amp; binds
    /// before ||.
    /// </summary>
    public bool CanExcavate(PlanningOptions options) =>
        Material == Material.Rock || Material == Material.Loose && options.ClearOverburden;

    /// <summary>
    /// The wanted stone for the goal. With no ore in the goal, any rock counts.
    /// </summary>
    public bool IsTarget(PlanningOptions options) =>
        Material == Material.Rock && (options.TargetResource is null || Resource == options.TargetResource);

    /// <summary>Whether the face toward <paramref name="direction"/> is solid. An unknown sample, or a direction
    /// that is not one of the six, counts as solid.</summary>
    public bool SolidToward(Cell direction)
    {
        var index = Array.IndexOf(Cell.Directions, direction);
        // A default Material means never sampled, so each face counts as solid.
        return Material == default || index < 0 || (SolidFaces & (1 << index)) != 0;
    }

    /// <summary>
    /// No face bits are set, so air never supports a neighbour.
    /// </summary>
    public static Sample Air { get; } = new(Material.Air, 0);
}

/// <summary>How many of a cell's six faces meet solid material that could support it.</summary>
public static class Relief
{
    public static int Supports(Cell rock, Func<Cell, Sample> read)
    {
        var total = 0;
        // The touching face points back toward this cell, hence the reversed direction; totals run
        // 0 to 6.
        foreach (var direction in Cell.Directions)
            if (read(rock + direction).SolidToward(direction * -1)) total++;
        return total;
    }
}

/// <summary>One overlay mark: a cell, its role and its alpha.</summary>
public readonly record struct OverlayMark(Cell Position, OverlayRole Role, int Alpha);

public static class GuideOverlay
{
    public const int PlannedAlpha = 105, FootingAlpha = 85, RecommendedAlpha = 145, KeepAlpha = 65;

    /// <summary>
    /// Marks each remaining cell that has at least one exposed face; cells enclosed on every side are left out.
    /// </summary>
    public static IReadOnlyList<OverlayMark> Project(
        QuarryPlan plan, QuarryAdvice advice, Func<Cell, Sample> read,
        Func<Cell, bool> footingRisk, Cell? recommended)
    {
        var marks = new List<OverlayMark>();
        foreach (var position in advice.Remaining)
        {
            // A cell is marked only if some neighbour shows a non-solid face toward it.
            var exposed = false;
            foreach (var direction in Cell.Directions)
                if (!read(position + direction).SolidToward(direction * -1)) { exposed = true; break; }
            if (!exposed) continue;

            // Deferred outranks keep; a kept cell with no recorded support defaults to 6, giving
            // Keep, not Collect.
            var role = plan.Deferred.Contains(position) ? OverlayRole.Deferred
                : !plan.Keep.Contains(position) ? OverlayRole.Mine
                : advice.Supports.GetValueOrDefault(position, 6) == 0 ? OverlayRole.Collect : OverlayRole.Keep;
            // Footing risk outranks the recommendation: a risky recommended target gets 85, not
            // 145.
            var alpha = role == OverlayRole.Deferred ? 45
                : role == OverlayRole.Keep ? KeepAlpha
                : footingRisk(position) ? FootingAlpha
                : position == recommended ? RecommendedAlpha : PlannedAlpha;
            marks.Add(new OverlayMark(position, role, alpha));
        }
        return marks;
    }
}
