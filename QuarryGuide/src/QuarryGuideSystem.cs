/*
 * Runs only on the client and turns a chosen block area into a background mining plan, then keeps
 * showing block highlights, a boundary and a HUD hint while the player digs. Hotkeys and the chat
 * command both go through Guard, which shuts the guide down after the first exception. Request
 * reads every area cell and its neighbours on the game thread, starts Planner.Create on a task and
 * stores the new area, target and resource list as pending. Tick, every 300 ms, commits the
 * pending state once the task finishes and then calls Update to rebuild advice and repaint.
 * Wherever pending and committed values both exist, the pending one is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using QuarryGuide.Core;

namespace QuarryGuide;

public sealed class QuarryGuideSystem : ModSystem
{
    /// <summary>
    /// area is the committed area whose plan is shown; pendingArea is the one currently being
    /// calculated and is null when nothing is running.
    /// </summary>
    private ICoreClientAPI api; private QuarryPlan plan; private QuarryArea area; private QuarryArea pendingArea;
    /// <summary>
    /// Earlier committed areas. Tick pushes one only when an extension replaces a different area,
    /// and Undo pops one only after its re-request has started.
    /// </summary>
    private readonly Stack<QuarryArea> history = [];
    private GuideHud hud; private GuideOptionsDialog optionsDialog; private BoundaryRenderer boundary;
    private GuideSettings settings = new(); private ResourceChoice[] resources = [], pendingResources = [];
    /// <summary>
    /// failed is set by Guard after any exception and blocks every guarded action until OnReady
    /// clears it on the next level finalize.
    /// </summary>
    private long tickListener; private bool ready, active, failed, pendingExtension; private int dimension, pendingDimension;
    private string target, pendingTarget;
    private Task<QuarryPlan> pendingPlan; private CancellationTokenSource pendingCancellation;
    /// <summary>
    /// Position of the block advised on the previous update, used to keep the advice from jumping
    /// between equally good blocks.
    /// </summary>
    private Cell? lastRecommended;
    /// <summary>
    /// The last painted cells and colours, so Paint can skip a repaint when nothing changed.
    /// </summary>
    private List<Cell> previousCells = [];
    private List<int> previousColors = [];
    /// <summary>
    /// Every HighlightBlocks call uses this one slot, so each paint replaces the previous set and
    /// painting empty lists clears it.
    /// </summary>
    private const int HighlightSlot = 38169;
    /// <summary>
    /// The order must match the actions array in StartClientSide, which pairs them by index.
    /// </summary>
    private static readonly string[] Hotkeys = ["quarryguide-extend", "quarryguide-visibility", "quarryguide-size", "quarryguide-options"];

    internal static string L(string key, params object[] args) => Lang.Get("quarryguide:" + key, args);
    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Client;

    public override void StartClientSide(ICoreClientAPI client)
    {
        api = client;
        // A null result or a load exception both leave the default settings in place, and a load
        // exception is also logged; Normalize runs either way.
        try { settings = client.LoadModConfig<GuideSettings>("quarryguide.json") ?? new(); }
        catch (Exception e) { client.Logger.Warning("[Quarry Guide] Settings: {0}", e.Message); }
        settings.Normalize();
        // All four hotkeys share F9 and differ only by modifier: none, Shift, Ctrl or Alt.
        client.Input.RegisterHotKey(Hotkeys[0], L("extend-key"), GlKeys.F9, HotkeyType.GUIOrOtherControls);
        client.Input.RegisterHotKey(Hotkeys[1], L("toggle"), GlKeys.F9, HotkeyType.GUIOrOtherControls, shiftPressed: true);
        client.Input.RegisterHotKey(Hotkeys[2], L("size-key"), GlKeys.F9, HotkeyType.GUIOrOtherControls, ctrlPressed: true);
        client.Input.RegisterHotKey(Hotkeys[3], L("options-title"), GlKeys.F9, HotkeyType.GUIOrOtherControls, altPressed: true);
        Action[] actions = [Extend, Toggle, CycleSize, OpenOptions];
        // The action is copied into a local before the lambda captures it. Capturing actions[i]
        // directly would read i when the key is pressed, after the loop has left it at 4, which is
        // past the end of the array.
        for(int i = 0; i < Hotkeys.Length; i++) { var action = actions[i]; client.Input.SetHotKeyHandler(Hotkeys[i], _ => { Guard(action); return true; }); }

        client.ChatCommands.Create("quarryguide").WithDescription("Quarry Guide: extend | toggle | new | undo | stop | size | options")
            .WithArgs(client.ChatCommands.Parsers.OptionalWord("action"))
            .HandleWith(args =>
            {
                Guard(() =>
                {
                    // A missing argument becomes an empty string, which the switch treats as
                    // extend.
                    string action = (args[0] as string ?? "").ToLowerInvariant();
                    switch(action)
                    {
                        case "extend" or "": Extend(); break;
                        case "toggle": Toggle(); break;
                        case "new": NewQuarry(api.World.Player.CurrentBlockSelection); break;
                        case "undo": Undo(); break;
                        case "stop": Hide(); break;
                        case "size": CycleSize(); break;
                        case "options": OpenOptions(); break;
                        default: client.ShowChatMessage(L("help")); break;
                    }
                });
                // The command always reports success; failures surface through Guard's chat
                // message instead.
                return TextCommandResult.Success();
            });
        client.Event.LevelFinalize += OnReady; client.Event.LeaveWorld += OnLeave;
        // While the guide is hidden and nothing is being calculated, each tick does only this
        // check.
        tickListener = client.Event.RegisterGameTickListener(_ => { if(active || pendingPlan != null) Guard(Tick); }, 300);
    }

    private void OnReady() { ready = true; failed = false; }
    /// <summary>
    /// Checks run in order. The first one fails silently, and each later failure posts its own chat
    /// message.
    /// </summary>
    private bool Available()
    {
        if(!ready || api?.World.Player?.Entity is null) return false;
        if(api.World.Player.Entity.Pos.Dimension != 0) { api.ShowChatMessage(L("dimension")); return false; }
        // Reads the GameVersion.OverallVersion constant by reflection. If the type or field is
        // missing, the result is "unknown", which then fails the comparison below.
        var version = typeof(ModSystem).Assembly.GetType("Vintagestory.API.Config.GameVersion")?
            .GetField("OverallVersion", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.GetRawConstantValue() as string ?? "unknown";
        if(version != "1.22.7") { api.ShowChatMessage(L("version", version)); return false; }
        if(CaveIns()) { api.ShowChatMessage(L("caveins")); return false; }
        return true;
    }
    /// <summary>
    /// Cave-ins count as on only when falling blocks are allowed and caveIns is exactly "on".
    /// </summary>
    private bool CaveIns()
        => api.World.Config.GetBool("allowFallingBlocks", false) && api.World.Config.GetString("caveIns", "off") == "on";
    /// <summary>
    /// Null when there is no selection, no face, or the block is outside dimension 0. Otherwise the
    /// frame starts at the selected cell and uses the face's normal vector.
    /// </summary>
    private static Frame? SelectionFrame(BlockSelection selected)
        => selected?.Position is null || selected.Face is null || selected.Position.dimension != 0 ? null
        : Frame.FromFace(NativeWorld.CellOf(selected.Position), new(selected.Face.Normali.X, selected.Face.Normali.Y, selected.Face.Normali.Z));
    private void NewQuarry(BlockSelection selected)
    {
        if(!Available()) return;
        var selection = SelectionFrame(selected);
        if(selection is null) { api.ShowChatMessage(L("aim")); return; }
        var sample = new NativeWorld(api, 0).Read(selection.Value.Origin);
        // Only a rock block with a resource code can start a quarry, and that code becomes the
        // target.
        if(sample.Material != Material.Rock || sample.Resource is null) { api.ShowChatMessage(L("aim")); return; }
        BeginQuarryAt(selection.Value, sample.Resource);
    }
    private void BeginQuarryAt(Frame frame, string resource)
    {
        // History is cleared only when the request is accepted, so a failed new quarry keeps the
        // existing undo steps.
        if(Request(QuarryArea.Start(frame, settings.GetSize()), resource)) history.Clear();
    }
    private void Extend()
    {
        if(!Available()) return;
        // With no area at all, Extend behaves like starting a new quarry.
        if(area is null && pendingArea is null) { NewQuarry(api.World.Player.CurrentBlockSelection); return; }
        var selection = SelectionFrame(api.World.Player.CurrentBlockSelection);
        if(selection is null) { api.ShowChatMessage(L("extend-aim")); return; }
        // Extending from the pending area lets repeated presses build on each other before the
        // calculation finishes.
        var source = pendingArea ?? area;
        QuarryArea extended;
        try
        {
            extended = source.Extend(selection.Value, settings.GetSize(), settings.ProtectEntrance);
            // When Extend returns an area equal to the source, the aimed face added nothing, for
            // example when aiming at a block already inside the area. The origin is then stepped
            // along Into until it leaves the area's cells, and the extension is retried once.
            if(source == extended)
            {
                var origin = selection.Value.Origin;
                while(source.Cells.Contains(origin)) origin += selection.Value.Into;
                extended = source.Extend(selection.Value with { Origin = origin }, settings.GetSize(), settings.ProtectEntrance);
            }
        }
        catch(InvalidOperationException e) when(e.Message is "limit" or "disconnected" or "entrance")
        { api.ShowChatMessage(L("extend-" + e.Message, QuarrySizes.MaxAreaCells)); return; }
        // Keeps the pending target if there is one. preserve carries the current plan's kept cells
        // over when the target is unchanged.
        Request(extended, pendingTarget ?? target, extension: true, preserve: true);
    }
    private void Toggle()
    {
        if(active) Hide();
        else if(area != null || pendingArea != null)
        {
            active = true; SetBoundary(pendingArea ?? area);
            // With no calculation running, the overlay is rebuilt right away instead of on the
            // next tick.
            if(pendingPlan == null) Update();
        }
        else api?.ShowChatMessage(L("no-area"));
    }
    private void CycleSize()
    {
        settings.SizeIndex = QuarrySizes.NextIndex(settings.SizeIndex);
        settings.SetSize(QuarrySizes.Presets[settings.SizeIndex]);
        SaveSettings();
        api.ShowChatMessage(L("size-next", settings.GetSize()));
    }
    private void SaveSettings()
    {
        try { api.StoreModConfig(settings, "quarryguide.json"); }
        catch(Exception e) { api.Logger.Warning("[Quarry Guide] Save settings: {0}", e.Message); api.ShowChatMessage(L("options-save-failed")); }
    }
    private void OpenOptions()
    {
        // Unlike Available, this check returns silently and skips the version, dimension and
        // cave-in checks.
        if(!ready || api?.World.Player?.Entity is null) { return; }
        if(optionsDialog?.IsOpened() == true) { optionsDialog.TryClose(); return; }
        optionsDialog?.Dispose();
        var current = pendingArea ?? area;
        var selectedResource = pendingTarget ?? target;
        var aimed = api.World.Player.CurrentBlockSelection?.Clone();
        // When neither a selection nor an area exists, the null comparison with 0 is true, so the
        // dialog treats the surface as horizontal.
        bool horizontalSurface = (SelectionFrame(aimed) ?? current?.Entrance)?.Into.Y != 0;
        // On save, the current area is replanned with the new settings and preserve false, so no
        // kept cells are pinned. The resource passed in is the value the dialog's setter last
        // wrote into selectedResource.
        optionsDialog = new GuideOptionsDialog(api, settings, current is not null, horizontalSurface, updated =>
        {
            settings = updated;
            SaveSettings();
            if(current is not null && selectedResource is not null) Request(current, selectedResource, preserve: false);
            else api.ShowChatMessage(L("options-saved"));
        }, action => Guard(action), pendingPlan is null ? resources : pendingResources, selectedResource, value => selectedResource = value,
           SelectionFrame(aimed) is null ? null : () => NewQuarry(aimed),
           history.Count > 0 ? Undo : null);
        optionsDialog.Open();
    }
    private void Undo()
    {
        if(history.Count == 0 || !Available()) return;
        // Peek first and Pop only on success, so a refused request keeps the history entry.
        if(Request(history.Peek(), target, preserve: true)) history.Pop();
    }
    /// <summary>
    /// Returns false and changes nothing when the guide is unavailable or any area cell is
    /// unloaded. Otherwise it cancels any running plan, replaces all pending state and returns
    /// true.
    /// </summary>
    private bool Request(QuarryArea requested, string resource, bool extension = false, bool preserve = false)
    {
        if(!Available()) return false;
        var world = new NativeWorld(api, 0);
        var options = settings.GetOptions(resource);
        // The snapshot holds the area cells plus their neighbours, so the planner never touches
        // the world from its thread; cells outside it read as Unknown.
        var snapshot = new Dictionary<Cell, Sample>();
        // Each resource code gets its label from the first cell where it appears.
        var resources = new Dictionary<string, ResourceChoice>(StringComparer.Ordinal);
        var entrances = new HashSet<Cell>();
        foreach(var cell in requested.Cells)
        {
            var sample = world.Read(cell);
            if(sample.Material == Material.Unknown) { api.ShowChatMessage(L("unloaded")); return false; }
            snapshot[cell] = sample;
            if(sample.Material == Material.Rock && sample.Resource is { } code && !resources.ContainsKey(code))
                resources[code] = new(code, world.Name(cell));
            // An entry point is a diggable block the player can see, or an air cell lying on
            // the entrance face plane (local Z of 0).
            if((sample.CanExcavate(options) && world.Visible(cell)) || sample.Material == Material.Air && requested.Entrance.Local(cell).Z == 0)
                entrances.Add(cell);
            // TryAdd keeps an area cell's own reading if it was already stored.
            foreach(var neighbor in cell.Neighbors()) snapshot.TryAdd(neighbor, world.Read(neighbor));
        }
        var player = api.World.Player.Entity;
        // Math.Floor maps a negative position such as -0.5 to cell -1, where a plain cast would
        // give 0.
        var playerCell = new Cell((int)Math.Floor(player.Pos.X), (int)Math.Floor(player.Pos.Y), (int)Math.Floor(player.Pos.Z));
        // The player's own cell also counts as an entrance when it is inside the area and holds
        // air.
        if(requested.Cells.Contains(playerCell) && snapshot[playerCell].Material == Material.Air) entrances.Add(playerCell);
        if(!resources.ContainsKey(resource))
            resources[resource] = this.resources.FirstOrDefault(r => r.Code == resource) ?? new(resource, resource);
        // Kept cells are pinned only when preserving and the target resource is the same as the
        // current plan's.
        var pinned = preserve && plan?.Options.TargetResource == resource ? plan.Keep.ToHashSet() : null;
        // Must come before the pending fields are set, because CancelPlanning clears them.
        CancelPlanning();
        pendingArea = requested; pendingTarget = resource; pendingExtension = extension;
        pendingResources = [.. resources.Values.OrderBy(r => r.Label, StringComparer.CurrentCultureIgnoreCase)];
        pendingDimension = 0; pendingCancellation = new CancellationTokenSource();
        var token = pendingCancellation.Token;
        pendingPlan = Task.Run(() => Planner.Create(requested.Entrance, [.. requested.Cells],
            p => snapshot.GetValueOrDefault(p, new(Material.Unknown)), entrances, token, options, pinned), token);
        // active is set before Show, which does nothing while inactive.
        active = true; SetBoundary(requested);
        Show(L("calculating-area", requested.Cells.Count));
        return true;
    }

    private void Tick()
    {
        // Losing the player or leaving dimension 0 stops both planning and display.
        if(!ready || api?.World.Player?.Entity is null || api.World.Player.Entity.Pos.Dimension != 0) { Stop(); return; }
        if(pendingPlan is not null)
        {
            if(!pendingPlan.IsCompleted) return;
            var task = pendingPlan; pendingPlan = null;
            pendingCancellation?.Dispose(); pendingCancellation = null;
            // GetResult rethrows a planner failure, which Guard turns into a full shutdown.
            var newPlan = task.GetAwaiter().GetResult();
            // Only an extension that actually changes the area pushes the old one; new quarries,
            // option changes and undo do not.
            if(pendingExtension && area != null && area != pendingArea) history.Push(area);
            area = pendingArea; pendingArea = null;
            target = pendingTarget; pendingTarget = null; resources = pendingResources; dimension = pendingDimension;
            // lastRecommended is cleared because it refers to the old plan.
            plan = newPlan; lastRecommended = null;
            if(active) api.ShowChatMessage(L("started-target", TargetName(), plan.Keep.Count, plan.MiningCount));
            if(active && plan.Options.Access == AccessPolicy.Manual)
                api.ShowChatMessage(L("manual-estimate", plan.UnreachableCuts));
        }
        if(active) Update();
    }
    private string TargetName() => resources.FirstOrDefault(r => r.Code == target)?.Label ?? target ?? "";
    private void Update()
    {
        if(!active || !ready || api?.World.Player?.Entity is null || plan is null || area is null) return;
        if(api.World.Player.Entity.Pos.Dimension != dimension) { Stop(); return; }
        if(boundary is not null) boundary.Visible = settings.ShowBoundary;
        // Highlights are cleared while cave-ins are on.
        if(CaveIns()) { Paint([], []); Show(L("caveins")); return; }
        var world = new NativeWorld(api, dimension);
        var advice = Advice.Analyze(plan, world.Read);
        if(advice.Incomplete) { Paint([], []); Show(L("unloaded")); return; }
        // A cell is a resting place if it is footing itself, or if it borders a kept footing cell
        // whose Supports value is exactly 1. A cell missing from Supports reads as 6, so it never
        // matches.
        bool Rest(Cell p) => world.IsFooting(p) || p.Neighbors().Any(n => plan.Keep.Contains(n) && advice.Supports.GetValueOrDefault(n, 6) == 1 && world.IsFooting(n));
        bool Usable(MiningAction a) => !Rest(a.Position) && world.Visible(a.Position) && world.CanMine(a.Position);
        MiningAction[] usable = [.. advice.Actions.Where(Usable)];
        var best = usable.FirstOrDefault();
        // If the previous position still has an action equal in kind, target sacrifice, release
        // count and removed supports, that action is kept instead of the first one in the list.
        if(best is not null && lastRecommended is { } previous)
        {
            var action = usable.FirstOrDefault(a => a.Position == previous && a.Kind == best.Kind && a.SacrificesTarget == best.SacrificesTarget && a.Released == best.Released && a.SupportsRemoved == best.SupportsRemoved);
            if(action is not null) best = action;
        }
        lastRecommended = best?.Position;
        var overlay = GuideOverlay.Project(plan, advice, world.Read, Rest, best?.Position);
        var cells = new List<Cell>(overlay.Count); var colors = new List<int>(overlay.Count);
        foreach(var item in overlay)
        {
            cells.Add(item.Position);
            // Keep and deferred cells are blue, collect cells green and all other roles orange,
            // each with the overlay's alpha.
            colors.Add(item.Role switch
            {
                OverlayRole.Keep or OverlayRole.Deferred => ColorUtil.ColorFromRgba(77, 176, 223, item.Alpha),
                OverlayRole.Collect => ColorUtil.ColorFromRgba(83, 224, 137, item.Alpha),
                _ => ColorUtil.ColorFromRgba(255, 175, 57, item.Alpha)
            });
        }
        Paint(cells, colors);
        // reserve counts remaining cells that the plan marks as deferred.
        var reserve = advice.Remaining.Count(plan.Deferred.Contains);
        var recommendation = best is null ? L(advice.Changed ? "changed" : "move")
            : L(best.Kind == ActionKind.Collect ? "collect" : "mine", best.Released);
        // Once nothing is left in Supports, the message is reserve if deferred cells remain and
        // done otherwise.
        if(advice.Supports.Count == 0) recommendation = L(reserve > 0 ? "reserve" : "done");
        var selected = api.World.Player.CurrentBlockSelection;
        if(selected?.Position is not null)
        {
            var cell = NativeWorld.CellOf(selected.Position);
            // Hints for the aimed block override the general one. For example, a Supports value of
            // 2 shows keep with 4. The footing check comes last, so it wins over the others.
            if(plan.Deferred.Contains(cell)) recommendation = L("reserve");
            else if(advice.Supports.TryGetValue(cell, out int needed) && needed > 0) recommendation = L("keep", 6 - needed);
            if(plan.Blocks.Contains(cell) && Rest(cell)) recommendation = L("footing");
        }
        // Actions exist but none of them can be mined, so the player is told to use a pickaxe.
        if(best is null && advice.Actions.Count > 0 && !advice.Actions.Any(a => world.CanMine(a.Position)))
            recommendation = L("pickaxe");
        string resource = L(plan.Options.Access == AccessPolicy.Manual ? "status-resource-manual" : "status-resource",
            TargetName(), advice.Supports.Count, reserve);
        Show(resource + "\n" + recommendation + "\n" + L("area-status", area.Cells.Count, QuarrySizes.MaxAreaCells));
    }
    private void SetBoundary(QuarryArea current)
    {
        // Created once; render errors are logged and announced in chat.
        boundary ??= new BoundaryRenderer(api, error => { api.Logger.Error("[Quarry Guide] Boundary: {0}", error); api.ShowChatMessage(L("boundary-failed")); });
        boundary.SetArea(current);
        boundary.Visible = active && settings.ShowBoundary;
    }
    private void Show(string message) { if(!active) return; hud ??= new GuideHud(api); hud.Show(message); }
    private void Paint(List<Cell> cells, List<int> colors)
    {
        // The call is skipped when the cells and colours match the last paint.
        if(api?.World.Player is null || (previousCells.SequenceEqual(cells) && previousColors.SequenceEqual(colors))) return;
        api.World.HighlightBlocks(api.World.Player, HighlightSlot,
            [.. cells.Select(p => new BlockPos(p.X, p.Y, p.Z, dimension))], colors);
        previousCells = cells; previousColors = colors;
    }
    /// <summary>
    /// Hiding clears the highlights and HUD but keeps the area and plan, so Toggle can show them
    /// again.
    /// </summary>
    private void Hide() { active = false; if(boundary is not null) boundary.Visible = false;
        try { Paint([], []); } catch(Exception e) { api?.Logger.Warning("[Quarry Guide] Clear overlay: {0}", e.Message); }
        hud?.TryClose(); }
    private void CancelPlanning()
    {
        pendingCancellation?.Cancel(); pendingCancellation?.Dispose(); pendingCancellation = null;
        // An abandoned task that faults later has its exception observed here. The continuation
        // does not run for tasks that complete normally or are cancelled.
        pendingPlan?.ContinueWith(task => _ = task.Exception, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        pendingPlan = null; pendingArea = null; pendingTarget = null;
    }
    private void Stop() { CancelPlanning(); Hide(); }
    /// <summary>
    /// After the first failure, every later call returns at once until OnReady clears failed.
    /// </summary>
    private void Guard(Action action) { if(failed) return; try { action(); } catch(Exception e) { failed = true; Stop(); optionsDialog?.TryClose(); api?.Logger.Error("[Quarry Guide] {0}", e); api?.ShowChatMessage(L("failed")); } }
    private void OnLeave()
    {
        // Leaving the world drops the area, plan, history and all UI objects.
        Stop(); ready = false; plan = null; area = null; target = null; history.Clear(); resources = []; optionsDialog?.TryClose(); optionsDialog?.Dispose(); optionsDialog = null; hud?.Dispose(); hud = null; boundary?.Dispose(); boundary = null;
        previousCells = []; previousColors = [];
    }
    public override void Dispose()
    {
        OnLeave();
        if(api is not null)
        {
            api.Event.UnregisterGameTickListener(tickListener);
            api.Event.LevelFinalize -= OnReady; api.Event.LeaveWorld -= OnLeave;
            // The handlers are replaced with ones that return false, so key presses no longer call
            // into this instance.
            foreach(string hotkey in Hotkeys) api.Input.SetHotKeyHandler(hotkey, _ => false);
        }
        base.Dispose();
    }
}
