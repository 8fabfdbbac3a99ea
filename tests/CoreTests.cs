/*
 * Unit tests for the quarry planning core. TestWorld builds a dictionary snapshot of granite at y
 * 0 and below with air above, and PlannerTests hand it to Planner.Create. AdviceTests and
 * OverlayTests then pass the resulting plan, with the world's Read as the sampler, to
 * Advice.Analyze and GuideOverlay.Project. Several tests edit world.Cells after planning, setting
 * cells to air, unknown, obstacle or other rock, to copy mining or changes in the world before
 * analysing again, so each test builds its own world. AreaTests cover frames, sizes, area growth
 * and the boundary outline on their own, with no world.
 */
using QuarryGuide.Core;
using Xunit;

namespace QuarryGuide.Tests;

/// <summary>A small world held as a dictionary of samples, as the mod snapshots it: a rock quarry dug
/// downward from the surface at y 0, air above it, unknown outside the snapshot.</summary>
internal sealed class TestWorld
{
    /// <summary>
    /// The face normal points up (0,1,0). The frame's Into is opposite the normal, as the east
    /// frame test shows, so the volume runs downward from y 0.
    /// </summary>
    public readonly Frame Frame = Frame.FromFace(new(0, 0, 0), new(0, 1, 0));
    public readonly List<Cell> Volume;
    public readonly Dictionary<Cell, Sample> Cells = [];

    public TestWorld(QuarrySize size, Func<Cell, string>? resource = null)
    {
        Volume = [.. Frame.Volume(size)];
        // Every volume cell and each of its neighbours is sampled, so the snapshot reaches one
        // cell past the volume. Cells above y 0 are air, and the rest are rock holding the given
        // resource or granite.
        foreach (var cell in Volume)
            foreach (var p in cell.Neighbors().Append(cell))
                Cells[p] = p.Y > 0 ? Sample.Air : new(Material.Rock, Resource: resource?.Invoke(p) ?? "granite");
    }

    /// <summary>
    /// Entrances are the volume's first layer, where local depth Z is 0.
    /// </summary>
    public HashSet<Cell> Entrances => [.. Volume.Where(p => Frame.Local(p).Z == 0)];
    public Sample Read(Cell p) => Cells.GetValueOrDefault(p, new(Material.Unknown));
    public QuarryPlan Plan(PlanningOptions options = default, IReadOnlySet<Cell>? preserve = null) =>
        Planner.Create(Frame, Volume, Read, Entrances, default, options, preserve);
}

public class PlannerTests
{
    [Fact]
    public void CreateKeepsPillarsAndReachesEveryMinedCellFromTheEntrance()
    {
        var world = new TestWorld(new(5, 5, 3));
        var plan = world.Plan();
        Assert.Equal("checker", plan.Pattern);
        // These are the expected counts for this 5 by 5 by 3 world: 9 kept pillars and 32 mined
        // cells.
        Assert.Equal((9, 32), (plan.Keep.Count, plan.MiningCount));
        // xUnit's Subset takes the superset first, so this checks that every kept cell is one of
        // the plan's blocks.
        Assert.Subset(plan.Blocks, plan.Keep.ToHashSet());
        // The mined set must equal what a flood from the entrances reaches through the blocks
        // without crossing a kept cell, so no mined cell is cut off.
        Assert.Equal(plan.Mine.ToHashSet(), Planner.Flood(plan.Blocks, plan.Keep, world.Entrances));
        Assert.All(plan.Blocks, p => Assert.Equal("granite", plan.Expected[p]));
    }

    [Fact]
    public void CreateRefusesAnUndefinedMethodAndHonoursCancellation()
    {
        var world = new TestWorld(new(3, 3, 1));
        // The value 9 is not a defined QuarryMethod member.
        Assert.Throws<ArgumentOutOfRangeException>(() => world.Plan(new((QuarryMethod)9)));
        // The token is created already cancelled.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            Planner.Create(world.Frame, world.Volume, world.Read, world.Entrances, new CancellationToken(true)));
    }

    [Fact]
    public void AFixedMethodUsesItsPatternAndAutomaticPicksTheBestRatio()
    {
        var world = new TestWorld(new(5, 5, 3));
        var benches = world.Plan(new(QuarryMethod.Benches));
        var automatic = world.Plan();
        Assert.Equal("benches", benches.Pattern);
        // Keep/Mine ratios are compared by cross-multiplying in long, which avoids division. The
        // automatic plan's 9 for 32 beats, for example, 6 for 30, because 9·30 = 270 > 6·32 = 192.
        Assert.True((long)automatic.Keep.Count * benches.MiningCount > (long)benches.Keep.Count * automatic.MiningCount);
    }

    [Fact]
    public void ATargetResourceKeepsOnlyThatRockAndCountsItsCuts()
    {
        // C#'s % keeps the sign, so x+z = -3 gives 0 and andesite, and x+z = -1 gives -1 and
        // granite.
        var world = new TestWorld(new(5, 5, 3), p => (p.X + p.Z) % 3 == 0 ? "andesite" : "granite");
        var plan = world.Plan(new(TargetResource: "andesite"));
        Assert.NotEmpty(plan.Keep);
        Assert.All(plan.Keep, p => Assert.Equal("andesite", world.Read(p).Resource));
        Assert.Equal(plan.Mine.Count(p => world.Read(p).Resource == "andesite"), plan.TargetCuts);
        // The automatic choice keeps at least as much andesite as the fixed diagonal pattern.
        Assert.True(plan.Keep.Count >= world.Plan(new(QuarryMethod.Diagonal, TargetResource: "andesite")).Keep.Count);
    }

    [Fact]
    public void ManualAccessOpensOnlyThePillarsNeighboursAndReportsUnreachableCuts()
    {
        var world = new TestWorld(new(5, 5, 3));
        var plan = world.Plan(new(Access: AccessPolicy.Manual));
        // Every mined cell touches a kept cell.
        Assert.All(plan.Mine, p => Assert.Contains(p.Neighbors(), plan.Keep.Contains));
        // The unreachable count is the mined cells less those that a flood from the entrances
        // reaches.
        Assert.Equal(plan.Mine.Count() - Planner.Flood(plan.Blocks, plan.Keep, world.Entrances).Count, plan.UnreachableCuts);
        Assert.True(plan.UnreachableCuts > 0);
    }

    [Fact]
    public void FrontierAndPreservedCellsAreHeldBackAndReported()
    {
        var world = new TestWorld(new(5, 5, 3));
        var frontier = world.Plan(new(PreserveFrontier: true));
        // Every target leaning on rock outside the volume is deferred, and deferred cells keep their
        // expected resource.
        Assert.Equal(57, frontier.Deferred.Count);
        Assert.All(frontier.Deferred, p => Assert.Equal("granite", frontier.Expected[p]));
        Assert.Empty(frontier.Deferred.Intersect(frontier.Keep));

        var first = world.Plan();
        // The preserved set is taken from the first plan's pillars, limited to those whose six
        // neighbours all lie inside the volume.
        var inner = first.Keep.Where(p => p.Neighbors().All(world.Volume.Contains)).ToHashSet();
        var again = world.Plan(new(QuarryMethod.Diagonal), inner);
        // The superset comes first here, so every preserved inner cell must be kept again.
        Assert.Subset(again.Keep, inner);
        // A preserved cell on the volume's edge is deferred instead of kept.
        var edge = new Cell(-2, 0, 0);
        Assert.Contains(edge, world.Plan(preserve: new HashSet<Cell> { edge }).Deferred);
    }

    [Fact]
    public void NoEntranceGivesAWaitingPlan()
    {
        var world = new TestWorld(new(3, 3, 1));
        // An empty entrance set gives no place to start from.
        var plan = Planner.Create(world.Frame, world.Volume, world.Read, new HashSet<Cell>());
        Assert.Equal(("waiting", 0), (plan.Pattern, plan.Blocks.Count));
    }

    [Fact]
    public void FloodFollowsConnectedRockAroundKeptCells()
    {
        HashSet<Cell> rocks = [new(0, 0, 0), new(1, 0, 0), new(2, 0, 0), new(3, 0, 0), new(0, 5, 0)];
        // The flood from (0,0,0) reaches (1,0,0) and stops at the kept (2,0,0), so (3,0,0) and the
        // detached (0,5,0) are left out. The start (9,9,9) is not a rock and adds nothing.
        Assert.Equal(new HashSet<Cell> { new(0, 0, 0), new(1, 0, 0) },
            Planner.Flood(rocks, new HashSet<Cell> { new(2, 0, 0) }, [new(0, 0, 0), new(9, 9, 9)]));
    }
}

public class AdviceTests
{
    [Fact]
    public void AnalyzeRanksMinesAndOffersCollectOnceAKeptCellIsFree()
    {
        var world = new TestWorld(new(5, 5, 3));
        var plan = world.Plan();
        var advice = Advice.Analyze(plan, world.Read);
        // Before any digging, there is one Mine action for each planned mining cell, and each kept
        // cell has a supports entry.
        Assert.Equal(plan.MiningCount, advice.Actions.Count);
        Assert.All(advice.Actions, a => Assert.Equal(ActionKind.Mine, a.Kind));
        Assert.Equal(plan.Keep, advice.Supports.Keys.ToHashSet());
        Assert.False(advice.Incomplete || advice.Changed);

        // Setting cells to air copies mining them.
        foreach (var p in plan.Mine) world.Cells[p] = Sample.Air;
        // The kept pillars stand inside the volume, so mining every planned cell frees them all.
        var after = Advice.Analyze(plan, world.Read);
        Assert.Equal(plan.Keep, after.Actions.Select(a => a.Position).ToHashSet());
        Assert.All(after.Actions, a => Assert.Equal(ActionKind.Collect, a.Kind));

        var excluded = after.Actions[0].Position;
        // Candidates leaves out any cell that the predicate excludes.
        Assert.DoesNotContain(Advice.Candidates(plan, world.Read, p => p == excluded), a => a.Position == excluded);
    }

    [Fact]
    public void ActionsSpareTheTargetFirstThenFreeMoreThenGoShallower()
    {
        var world = new TestWorld(new(5, 5, 3), p => (p.X + p.Z) % 3 == 0 ? "andesite" : "granite");
        var plan = world.Plan(new(TargetResource: "andesite"));
        var actions = Advice.Analyze(plan, world.Read).Actions;
        Assert.Contains(actions, a => a.SacrificesTarget);
        // The expected order puts non-sacrificing actions first, because false sorts before true.
        // It then puts more released cells first, then more supports removed, then the shallower
        // local depth.
        Assert.Equal(actions.OrderBy(a => a.SacrificesTarget).ThenByDescending(a => a.Released).ThenByDescending(a => a.SupportsRemoved)
            .ThenBy(a => plan.Frame.Local(a.Position).Z), actions);
    }

    [Fact]
    public void UnknownCellsMarkIncompleteAndObstaclesOrChangedRockMarkAHazard()
    {
        var world = new TestWorld(new(3, 3, 2));
        var plan = world.Plan();
        var mined = plan.Mine.First();
        world.Cells[mined] = new(Material.Unknown);
        // An unknown sample on a planned cell makes the advice incomplete.
        Assert.True(Advice.Analyze(plan, world.Read).Incomplete);
        world.Cells[mined] = new(Material.Obstacle);
        // An obstacle on a planned cell counts as a change.
        Assert.True(Advice.Analyze(plan, world.Read).Changed);
        // Another rock where granite was expected is skipped and is a hazard; mined out to air it is not.
        world.Cells[mined] = new(Material.Rock, Resource: "basalt");
        var changed = Advice.Analyze(plan, world.Read);
        Assert.True(changed.Changed);
        Assert.DoesNotContain(mined, changed.Remaining);
        world.Cells[mined] = Sample.Air;
        Assert.False(Advice.Analyze(plan, world.Read).Changed);
    }

    [Fact]
    public void DeferredCellsCountAsRemainingButGetNoAction()
    {
        var world = new TestWorld(new(5, 5, 3));
        var plan = world.Plan(new(PreserveFrontier: true));
        var advice = Advice.Analyze(plan, world.Read);
        // The superset comes first here, so every deferred cell must be among the remaining ones.
        Assert.Subset(advice.Remaining.ToHashSet(), plan.Deferred);
        Assert.DoesNotContain(advice.Actions, a => plan.Deferred.Contains(a.Position));
    }
}

public class AreaTests
{
    private static readonly Frame Down = Frame.FromFace(new(0, 0, 0), new(0, 1, 0));

    [Fact]
    public void StartAndExtendGrowTheAreaOrRefuse()
    {
        var area = QuarryArea.Start(Down, new(3, 3, 2));
        // 3·3·2 gives 18 cells.
        Assert.Equal(18, area.Cells.Count);
        // The face at (2,0,0) points along +x, so this section runs back toward negative x, into
        // the area's side.
        var side = Frame.FromFace(new(2, 0, 0), new(1, 0, 0));
        var extended = area.Extend(side, new(3, 3, 2), protectEntrance: true);
        Assert.Equal(2, extended.Sections.Count);
        // The side section reaches above the entrance face, and those cells are left out.
        Assert.Equal(18 + 6, extended.Cells.Count);
        Assert.Equal(Down, extended.Entrance);
        // A section lying within the area gives back the same area object.
        Assert.Same(area, area.Extend(Down, new(3, 3, 1), true));

        Assert.Equal("entrance", Assert.Throws<InvalidOperationException>(() =>
            area.Extend(Frame.FromFace(new(0, 1, 0), new(0, -1, 0)), new(3, 3, 1), true)).Message);
        Assert.Equal("disconnected", Assert.Throws<InvalidOperationException>(() =>
            area.Extend(Frame.FromFace(new(9, 0, 0), new(1, 0, 0)), new(3, 3, 1), true)).Message);
        var large = QuarryArea.Start(Down, new(21, 21, 12));
        // Each step adds a 21·21·12 section, 5292 cells, below the area's Min. Three such steps
        // are expected to reach the "limit" refusal.
        QuarryArea Deeper(QuarryArea a) => a.Extend(Frame.FromFace(a.Min, new(0, 1, 0)), new(21, 21, 12), true);
        Assert.Equal("limit", Assert.Throws<InvalidOperationException>(() => Deeper(Deeper(Deeper(large)))).Message);
    }

    [Fact]
    public void BoundaryOutlinesTheAreaAndFlagsTheEntranceFace()
    {
        var edges = QuarryBoundary.Build(QuarryArea.Start(Down, new(3, 3, 1)));
        // A 3 by 3 by 1 box has 12 edges.
        Assert.Equal(12, edges.Count);
        Assert.Equal(4, edges.Count(e => e.Entrance));
        // The entrance edges lie at y 1, on the top of the cells at y 0.
        Assert.All(edges.Where(e => e.Entrance), e => Assert.Equal((1, 1), (e.Start.Y, e.End.Y)));
        // The dot product with (1,1,1) is 3 only for edges 3 long along a positive axis. These are
        // the eight horizontal edges, while the four vertical edges are 1 long.
        Assert.Equal(8, edges.Count(e => (e.End - e.Start).Dot(new(1, 1, 1)) == 3));
    }

    [Fact]
    public void FrameMapsLocalCoordinatesAndListsTheVolumeFrontFirst()
    {
        var east = Frame.FromFace(new(5, 0, 0), new(-1, 0, 0));
        // A face pointing west (-x) gives an Into of +x and a U of (0,0,-1).
        Assert.Equal((new Cell(1, 0, 0), new Cell(0, 0, -1)), (east.Into, east.U));
        Assert.Equal(new Cell(2, -1, 3), east.Local(east.At(2, -1, 3)));
        // A diagonal normal is rejected.
        Assert.Throws<ArgumentException>(() => Frame.FromFace(new(0, 0, 0), new(1, 1, 0)));
        var volume = east.Volume(new QuarrySize(3, 5, 2)).ToList();
        Assert.Equal(3 * 5 * 2, volume.Count);
        // The first 15 cells, 3·5, are the front layer at local Z 0.
        Assert.All(volume.Take(15), p => Assert.Equal(0, east.Local(p).Z));
        // ToList forces the lazy enumeration, which is where the even width 4 throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => east.Volume(new QuarrySize(4, 3, 1)).ToList());
    }

    [Fact]
    public void SizesAreOddWithinTheLimitsAndPresetsCycle()
    {
        Assert.True(new QuarrySize(21, 3, 12).IsValid);
        // These cases fail: an even or too-large width, a second dimension of 1, and a depth of 0
        // or 13.
        Assert.All(new QuarrySize[] { new(4, 3, 1), new(23, 3, 1), new(3, 1, 1), new(3, 3, 0), new(3, 3, 13) }, s => Assert.False(s.IsValid));
        Assert.Equal(new QuarrySize(7, 7, 4), QuarrySizes.Presets[0]);
        // NextIndex maps 1 to 2 and 2 to 0, wrapping back to the start, and maps -4 to 2.
        Assert.Equal([2, 0, 2], new[] { QuarrySizes.NextIndex(1), QuarrySizes.NextIndex(2), QuarrySizes.NextIndex(-4) });
    }
}

public class OverlayTests
{
    [Fact]
    public void ProjectMarksExposedCellsByRoleAndAlpha()
    {
        var world = new TestWorld(new(5, 5, 3));
        var plan = world.Plan();
        var advice = Advice.Analyze(plan, world.Read);
        var recommended = advice.Actions.First(a => a.Position.Y == 0).Position;
        var risky = advice.Actions.Last(a => a.Position.Y == 0).Position;
        // Marks are keyed by position. The predicate flags one cell as risky, and the last
        // argument names the recommended cell.
        var marks = GuideOverlay.Project(plan, advice, world.Read, p => p == risky, recommended).ToDictionary(m => m.Position);
        // Only the top layer is exposed to the air above.
        Assert.Equal(advice.Remaining.Where(p => p.Y == 0).ToHashSet(), marks.Keys.ToHashSet());
        Assert.Equal((OverlayRole.Mine, GuideOverlay.RecommendedAlpha), (marks[recommended].Role, marks[recommended].Alpha));
        Assert.Equal((OverlayRole.Mine, GuideOverlay.FootingAlpha), (marks[risky].Role, marks[risky].Alpha));
        Assert.Contains(marks.Values, m => m.Role == OverlayRole.Mine && m.Alpha == GuideOverlay.PlannedAlpha);
        Assert.All(plan.Keep.Where(p => p.Y == 0), p => Assert.Equal((OverlayRole.Keep, GuideOverlay.KeepAlpha), (marks[p].Role, marks[p].Alpha)));

        var frontier = world.Plan(new(PreserveFrontier: true));
        Assert.Contains(GuideOverlay.Project(frontier, Advice.Analyze(frontier, world.Read), world.Read, _ => false, null),
            m => m.Role == OverlayRole.Deferred && m.Alpha == 45);

        // Once every mined cell is air, only Collect marks on the kept pillars are left.
        foreach (var p in plan.Mine) world.Cells[p] = Sample.Air;
        var freed = GuideOverlay.Project(plan, Advice.Analyze(plan, world.Read), world.Read, _ => false, null);
        Assert.Equal(plan.Keep, freed.Select(m => m.Position).ToHashSet());
        Assert.All(freed, m => Assert.Equal(OverlayRole.Collect, m.Role));
    }
}
