/*
 * Ranks the next mining steps for a quarry plan from live block samples: Analyze filters the
 * planned and deferred cells and counts supports of kept target cells, then builds sorted Collect
 * or Mine actions for the non-deferred ones. Candidates reruns Analyze and drops excluded
 * positions.
 */
using System.Collections.Immutable;

namespace QuarryGuide.Core;

public sealed record MiningAction(Cell Position, ActionKind Kind, int Released, int SupportsRemoved, bool SacrificesTarget = false);

public sealed record QuarryAdvice(IReadOnlyList<MiningAction> Actions, IReadOnlyList<Cell> Remaining,
  IReadOnlyDictionary<Cell, int> Supports, bool Incomplete, bool Changed);

public static class Advice {
  public static IReadOnlyList<MiningAction> Candidates(QuarryPlan plan, Func<Cell, Sample> read,
    Func<Cell, bool> excluded) => [.. Analyze(plan, read).Actions.Where(a => !excluded(a.Position))];

  public static QuarryAdvice Analyze(QuarryPlan plan, Func<Cell, Sample> read) {
    var incomplete = false;
    var hazard = false;
    var remaining = new List<Cell>();
    var keeps = new Dictionary<Cell, int>();
    foreach (var cell in plan.Blocks.Concat(plan.Deferred)) {
      // Unknown material marks the result incomplete; an obstacle, or a non-air cell whose
      // resource differs from a non-null expected value, sets the flag returned as Changed.
      var sample = read(cell); incomplete |= sample.Material == Material.Unknown; hazard |= sample.Material == Material.Obstacle;
      if (plan.Expected.TryGetValue(cell, out var expected) && expected is not null && expected != sample.Resource) {
        hazard |= sample.Material != Material.Air; continue;
      }
      if (!sample.CanExcavate(plan.Options)) continue;
      remaining.Add(cell);
      if (plan.Keep.Contains(cell) && sample.IsTarget(plan.Options))
        keeps[cell] = Relief.Supports(cell, read);
    }
    var actions = new List<MiningAction>();
    foreach (var cell in remaining) {
      if (plan.Deferred.Contains(cell)) continue;
      if (plan.Keep.Contains(cell)) {
        // A kept cell is collected only when its support count is zero; kept cells with no
        // recorded count default to 6, so they are never collected.
        if (keeps.GetValueOrDefault(cell, 6) == 0) actions.Add(new(cell, ActionKind.Collect, 0, 0));
        continue;
      }
      var target = plan.Options.TargetResource is not null && read(cell).IsTarget(plan.Options);
      var live = 0; var released = 0;
      // SupportsRemoved counts all adjacent kept cells, while Released counts only those with
      // exactly one support left.
      foreach (var neighbor in cell.Neighbors()) if (keeps.TryGetValue(neighbor, out var supports)) {
        live++; if (supports == 1) released++;
      }
      actions.Add(new(cell, ActionKind.Mine, released, live, target));
    }
    // Collections come first, then mines that spare the target, more releases, more supports
    // removed, and finally shallower local depth.
    return new([.. actions.OrderByDescending(a => a.Kind == ActionKind.Collect).ThenBy(a => a.SacrificesTarget).ThenByDescending(a => a.Released)
      .ThenByDescending(a => a.SupportsRemoved).ThenBy(a => plan.Frame.Local(a.Position).Z)], remaining, keeps, incomplete, hazard);
  }
}
