/*
 * Shows a fixed text panel at the top right of the screen that never takes mouse or keyboard
 * input. Show rebuilds the composed panel only when the frame width, GUI scale or measured text
 * height changes. Otherwise it just swaps the dynamic text. Either way it then opens the element
 * if it is closed. The layout tuple, panel height and last text together act as the cache that
 * picks between these paths.
 */
using QuarryGuide.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace QuarryGuide;

/// <summary>Small non-blocking HUD panel so game input continues normally.</summary>
internal sealed class GuideHud : HudElement
{
    private (int Width, float Scale) layout;
    private double panelHeight;
    private string previous = "";

    public GuideHud(ICoreClientAPI api) : base(api) { }
    public override bool Focusable => false;
    public override bool ShouldReceiveMouseEvents() => false;
    public override bool ShouldReceiveKeyboardEvents() => false;
    public override string ToggleKeyCombinationCode => "quarryguide-visibility";

    public void Show(string text)
    {
        var next = (capi.Render.FrameWidth, RuntimeEnv.GUIScale);
        // Fast path: the screen layout and the text are unchanged, so nothing is measured or
        // recomposed.
        if (layout == next && text == previous && SingleComposer is not null)
        {
            if (!IsOpened()) TryOpen();
            return;
        }

        // Width is in unscaled units, clamped to 140..480; a 1920-pixel frame at GUI scale 2 gives
        // 960 - 36 = 924, which is capped to 480.
        double width = Math.Max(140, Math.Min(480, next.FrameWidth / next.GUIScale - 36));
        CairoFont font = CairoFont.WhiteSmallText().WithFontSize(15);
        // Text is measured at the inner width in physical pixels, converted back to unscaled
        // units, rounded up, and given 24 units of margin.
        double height = Math.Ceiling(
            capi.Gui.Text.GetMultilineTextHeight(font, text, (width - 24) * next.GUIScale) / next.GUIScale) + 24;
        if (layout != next || SingleComposer is null || height != panelHeight)
        {
            var bounds = ElementBounds.Fixed(EnumDialogArea.RightTop, -16, 110, width, height);
            var composer = GuiComposer.CreateEmpty(capi);
            composer.Clear(bounds);
            composer.AddShadedDialogBG(ElementBounds.Fixed(0, 0, width, height), false, 2, 0.82f)
                .AddDynamicText("", font, ElementBounds.Fixed(12, 10, width - 24, height - 20), "guide")
                .Compose();
            // The old composer is disposed only after the replacement has composed.
            SingleComposer?.Dispose();
            SingleComposer = composer;
            layout = next;
            panelHeight = height;
            // Clearing the text forces the block below to write the current text into the new,
            // empty composer.
            previous = "";
        }

        if (text != previous)
        {
            SingleComposer.GetDynamicText("guide").SetNewText(text);
            previous = text;
        }

        if (!IsOpened()) TryOpen();
    }

}
