/*
 * GuideSettings holds a quarry's size, planning method, access policy and four toggles, and
 * Normalize pulls out-of-range values back to a preset or a default. GuideOptionsDialog edits a
 * copy of these settings. Open sizes the layout to the screen and builds dropdowns and switches
 * whose callbacks write into the draft through the guard delegate, then wires four buttons. Button
 * actions are queued to the main thread through Later and run only while the dialog is open and
 * not disposed. Apply normalizes the draft, closes, passes any chosen target to setTarget and
 * hands a fresh copy to apply, so the dialog does not edit the caller's object.
 */
using QuarryGuide.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace QuarryGuide;

public sealed class GuideSettings
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int Depth { get; set; }
    public int SizeIndex { get; set; } = QuarrySizes.DefaultIndex;
    public QuarrySize GetSize() => new(Width, Height, Depth);
    public QuarryMethod Method { get; set; }
    public AccessPolicy Access { get; set; }
    public bool ClearOverburden { get; set; } = true;
    public bool PreserveFrontier { get; set; } = true;
    public bool ProtectEntrance { get; set; } = true;
    public bool ShowBoundary { get; set; } = true;
    /// <summary>
    /// The target is passed through as given and stays null when the caller supplies none.
    /// </summary>
    public PlanningOptions GetOptions(string? target = null) =>
        new(Method, Access, target, ClearOverburden, PreserveFrontier);
    /// <summary>
    /// Every property is an int, bool or enum, so the shallow clone is an independent copy.
    /// </summary>
    public GuideSettings Copy() => (GuideSettings)MemberwiseClone();
    public void SetSize(QuarrySize size) { Width = size.Width; Height = size.Height; Depth = size.Depth; }
    /// <summary>
    /// The index is clamped first so that the preset fallback reads a valid entry; enum fields
    /// holding undefined numeric values fall back to Automatic and Connected.
    /// </summary>
    public void Normalize()
    {
        SizeIndex = QuarrySizes.ValidIndex(SizeIndex);
        if (!GetSize().IsValid) SetSize(QuarrySizes.Presets[SizeIndex]);
        if (!Enum.IsDefined(Method)) Method = QuarryMethod.Automatic;
        if (!Enum.IsDefined(Access)) Access = AccessPolicy.Connected;
    }
}

internal sealed record ResourceChoice(string Code, string Label);

internal sealed class GuideOptionsDialog : GuiDialog
{
    private readonly GuideSettings draft;
    /// <summary>
    /// currentArea picks the footnote text; horizontalSurface relabels the second dimension from
    /// height to length.
    /// </summary>
    private readonly bool currentArea, horizontalSurface;
    private readonly Action<GuideSettings> apply;
    /// <summary>
    /// Every user-triggered change and deferred action is run through guard rather than being
    /// called directly.
    /// </summary>
    private readonly Action<Action> guard;
    private readonly IReadOnlyList<ResourceChoice>? resources;
    private readonly Action<string>? setTarget;
    private readonly Action? restart, undo;
    /// <summary>
    /// The target lives outside the draft because GuideSettings has no target field; it reaches the
    /// caller only through setTarget on Apply.
    /// </summary>
    private string? chosenTarget;
    private bool disposed;
    /// <summary>
    /// Starts at 1 and is recomputed in Open; B and Font multiply every size by it.
    /// </summary>
    private double scale;

    private static string L(string key) => QuarryGuideSystem.L(key);

    public override string ToggleKeyCombinationCode => "quarryguide-options";
    public override bool PrefersUngrabbedMouse => true;

    public GuideOptionsDialog(ICoreClientAPI api, GuideSettings settings, bool currentArea,
        bool horizontalSurface, Action<GuideSettings> apply, Action<Action> guard,
        IReadOnlyList<ResourceChoice>? resources = null, string? target = null, Action<string>? setTarget = null,
        Action? restart = null, Action? undo = null) : base(api)
    {
        this.currentArea = currentArea;
        this.horizontalSurface = horizontalSurface;
        this.apply = apply;
        this.guard = guard;
        this.resources = resources;
        this.setTarget = setTarget;
        this.restart = restart;
        this.undo = undo;
        draft = settings.Copy();
        scale = 1;
        chosenTarget = target;
    }

    /// <summary>
    /// Maps positions on a 580-by-410 design grid to scaled bounds, shifted down 44 units to leave
    /// room for the title bar.
    /// </summary>
    private ElementBounds B(double x, double y, double width, double height = 32) =>
        ElementBounds.Fixed(x * scale, 44 + y * scale, width * scale, height * scale);

    private CairoFont Font(float size = 14) => CairoFont.WhiteSmallText().WithFontSize((float)(size * scale));

    public void Open()
    {
        draft.Normalize();
        double guiScale = RuntimeEnv.GUIScale;
        double pad = GuiStyle.ElementToDialogPadding;
        // Fits the 580x410 design into the frame minus margins, never above 1; if 464 units of
        // width are available, the width term is 464 / 580 = 0.8, and the smaller of the two terms
        // wins.
        scale = Math.Min(1, Math.Min((capi.Render.FrameWidth / guiScale - 16 - 2 * pad) / 580,
            (capi.Render.FrameHeight / guiScale - 60 - 2 * pad) / 410));
        // Refuses to build when the frame gives a non-finite scale or when the effective on-screen
        // scale would drop below 0.65.
        if (!double.IsFinite(scale) || scale * guiScale < .65)
            throw new InvalidOperationException("Options viewport too small.");
        var mainBounds = new ElementBounds().WithSizing(ElementSizing.FitToChildren)
           .WithAlignment(EnumDialogArea.CenterMiddle);
        var dlgBounds = ElementBounds.Fixed(0, 0, 580 * scale, 44 + 410 * scale).WithFixedPadding(pad);
        SingleComposer = GuiComposer.CreateEmpty(capi);
        SingleComposer.Clear(mainBounds);
        SingleComposer.DialogName = ToggleKeyCombinationCode;
        SingleComposer.AddShadedDialogBG(dlgBounds, true, 5, .75f)
            .AddDialogTitleBar(L("options-title"), () => Later(() => TryClose()), Font(17))
            .BeginChildElements(dlgBounds)
            .AddStaticText(L("options-orientation"), Font(13), B(0, 0, 580, 25))
            .AddStaticText(L("options-width"), Font(14), B(0, 31, 180))
            .AddStaticText(L(horizontalSurface ? "options-length" : "options-height"), Font(14), B(200, 31, 180))
            .AddStaticText(L("options-depth"), Font(14), B(400, 31, 180));
        // Width and height choices are the odd numbers 3, 5, … up to 2·MaxRadius+1.
        var widths = Enumerable.Range(1, QuarrySizes.MaxRadius).Select(n => n * 2 + 1).ToArray();
        Numbers("width", widths, draft.Width, 0, value => draft.Width = value);
        Numbers("height", widths, draft.Height, 200, value => draft.Height = value);
        Numbers("depth", Enumerable.Range(1, QuarrySizes.MaxDepth).ToArray(), draft.Depth, 400, value => draft.Depth = value);
        SingleComposer.AddStaticText(L("options-target"), Font(14), B(0, 105, 164))
            .AddStaticText(L("options-method"), Font(14), B(0, 147, 164))
            .AddStaticText(L("options-access"), Font(14), B(0, 189, 164));
        // The list pattern matches only a non-null list with at least one entry.
        if (resources is [_, ..])
        {
            var codes = resources.Select(r => r.Code).ToArray();
            // A target missing from the list makes IndexOf return -1, which is clamped so the
            // first entry is shown.
            Drop("target", codes, resources.Select(r => Fit(r.Label, 342)).ToArray(), Math.Max(0,
                    Array.IndexOf(codes, chosenTarget)), B(200, 100, 380), value => chosenTarget = value);
        }
        else
            SingleComposer.AddStaticText(L("options-target-aim"), Font(13), B(200, 105, 380));

        var methods = Enum.GetValues<QuarryMethod>();
        // The enum's numeric value is used directly as the dropdown position.
        Drop("method", methods.Select(m => m.ToString()).ToArray(), methods.Select(m => L("method-" + m)).ToArray(),
            (int)draft.Method, B(200, 142, 380), value => draft.Method = Enum.Parse<QuarryMethod>(value));
        var accessPolicies = Enum.GetValues<AccessPolicy>();
        Drop("access", accessPolicies.Select(p => p.ToString()).ToArray(),
            accessPolicies.Select(p => L("access-" + p)).ToArray(), (int)draft.Access, B(200, 184, 380), value =>
            {
                draft.Access = Enum.Parse<AccessPolicy>(value);
                // The hint under the dropdown is rewritten as soon as a new policy is picked.
                SingleComposer.GetDynamicText("access-hint").SetNewText(L("access-hint-" + draft.Access));
            });
        SingleComposer.AddDynamicText(L("access-hint-" + draft.Access), Font(13), B(0, 226, 580, 38), "access-hint");
        Switch("overburden", "options-overburden", draft.ClearOverburden, 0, 271,
            value => draft.ClearOverburden = value);
        Switch("frontier", "options-frontier", draft.PreserveFrontier, 302, 271,
            value => draft.PreserveFrontier = value);
        Switch("entrance", "options-entrance", draft.ProtectEntrance, 0, 307,
            value => draft.ProtectEntrance = value);
        Switch("boundary", "options-boundary", draft.ShowBoundary, 302, 307,
            value => draft.ShowBoundary = value);
        SingleComposer.AddStaticText(L(currentArea ? "options-current" : "options-next"), Font(12), B(0, 341, 580, 25))
            .AddButton(L("options-restart"), () =>
            {
                // The action is deferred to a later main-thread task instead of closing the dialog
                // inside its own click callback.
                Later(() =>
                {
                    TryClose();
                    restart?.Invoke();
                });
                return true;
            }, B(0, 378, 140), Font(13), style: EnumButtonStyle.Normal, key: "restart")
            .AddButton(L("options-undo"), () =>
            {
                Later(() =>
                {
                    TryClose();
                    undo?.Invoke();
                });
                return true;
            }, B(152, 378, 148), Font(13), style: EnumButtonStyle.Normal, key: "undo")
            .AddButton(L("options-cancel"), () =>
            {
                Later(() => TryClose());
                return true;
            }, B(312, 378, 120), Font(13), style: EnumButtonStyle.Normal, key: "cancel")
            .AddButton(L("options-apply"), () =>
            {
                Later(() =>
                {
                    // Normalizing again means apply only ever receives values that pass the size
                    // and enum checks.
                    draft.Normalize();
                    TryClose();
                    if (chosenTarget != null) setTarget?.Invoke(chosenTarget);
                    // A copy is passed, so the receiver does not share the dialog's draft object.
                    apply(draft.Copy());
                });
                return true;
            }, B(444, 378, 136), Font(13), style: EnumButtonStyle.Normal, key: "apply")
            .EndChildElements().Compose(false);
        // Restart and Undo stay greyed out when the caller supplied no callback for them.
        SingleComposer.GetButton("restart").Enabled = restart is not null;
        SingleComposer.GetButton("undo").Enabled = undo is not null;
        TryOpen();
    }

    private void Numbers(string key, int[] values, int selected, double x, Action<int> changed) =>
        Drop(key, values.Select(n => n.ToString()).ToArray(), values.Select(n => n.ToString()).ToArray(),
            Array.IndexOf(values, selected), B(x, 56, 180), value => changed(int.Parse(value)));

    /// <summary>
    /// Each pass drops two characters and appends an ellipsis, a net loss of one character, until
    /// the physical-pixel extent fits; "Granite" becomes "Grani…" after one pass, and the loop
    /// stops at one character.
    /// </summary>
    private string Fit(string text, double width)
    {
        CairoFont font = Font();
        while (text.Length > 1 && font.GetTextExtents(text).Width > width * scale * RuntimeEnv.GUIScale)
            text = text[..^2] + "…";
        return text;
    }

    private void Switch(string key, string label, bool value, double x, double y, Action<bool> changed)
    {
        SingleComposer.AddSwitch(on =>
            {
                // Toggles that arrive after disposal are ignored.
                if (!disposed) guard(() => changed(on));
            }, B(x, y, 22, 22), key, (int)Math.Max(12, 22 * scale), 2)
            .AddStaticText(L(label), Font(13), B(x + 31, y, 245, 25));
        // The initial state is set after the switch is added, because AddSwitch is not given it.
        SingleComposer.GetSwitch(key).SetValue(value);
    }

    private void Drop(string key, string[] values, string[] labels, int selected,
        ElementBounds bounds, Action<string> changed)
    {
        SingleComposer.AddDropDown(values, labels, selected, (value, on) =>
            {
                // Only selection events (on is true) change the draft.
                if (!disposed && on) guard(() => changed(value));
            }, bounds, Font(14), key);
        // Passes the dialog scale to the dropdown.
        SingleComposer.GetDropDown(key).Scale = scale;
    }

    private void Later(Action action)
    {
        capi.Event.EnqueueMainThreadTask(() =>
        {
            // Checked when the task runs, since the dialog may have closed or been disposed after
            // the task was queued.
            if (!disposed && IsOpened()) guard(action);
        }, "quarryguide-options-action");
    }

    public override void Dispose()
    {
        // Set before base disposal so that queued tasks and late callbacks see it.
        disposed = true;
        base.Dispose();
    }
}
