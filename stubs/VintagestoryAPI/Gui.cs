// A stand-in for the game's GUI classes: nothing is drawn. A composer keeps the elements it is
// given, with their keys, state and callbacks, so that the host can list and work an open dialog.
namespace Vintagestory.API.Client;

public enum EnumDialogArea { None, CenterMiddle, RightTop }
public enum ElementSizing { Fixed, FitToChildren }
public enum EnumButtonStyle { Normal }
public delegate void SelectionChangedDelegate(string code, bool selected);

public static class GuiStyle
{
    public static double ElementToDialogPadding = 20;
}

public struct TextExtents
{
    public double Width, Height;
}

/// <summary>A font: text is measured as a plain width per character.</summary>
public class CairoFont
{
    public double UnscaledFontsize = 14;
    public static CairoFont WhiteSmallText() => new();
    public CairoFont WithFontSize(float size) { UnscaledFontsize = size; return this; }
    public TextExtents GetTextExtents(string text) => new()
    {
        Width = text.Length * UnscaledFontsize * 0.5 * Config.RuntimeEnv.GUIScale,
        Height = UnscaledFontsize * 1.2 * Config.RuntimeEnv.GUIScale
    };
}

public class TextDrawUtil
{
    /// <summary>The height of the text wrapped by words at the given width, in pixels.</summary>
    public double GetMultilineTextHeight(CairoFont font, string text, double width)
    {
        var extents = font.GetTextExtents(" ");
        int lines = 0;
        foreach (var line in text.Split('\n'))
        {
            lines++;
            double used = 0;
            foreach (var word in line.Split(' '))
            {
                double w = font.GetTextExtents(word).Width;
                if (used > 0 && used + extents.Width + w > width) { lines++; used = w; }
                else used += (used > 0 ? extents.Width : 0) + w;
            }
        }
        return lines * extents.Height;
    }
}

public class ElementBounds
{
    public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPaddingX, fixedPaddingY;
    public EnumDialogArea Alignment;
    public ElementSizing Sizing;
    public ElementBounds ParentBounds;
    public readonly List<ElementBounds> ChildBounds = [];
    /// <summary>Where <see cref="CalcWorldBounds"/> placed it on the screen, and its size, in pixels.</summary>
    public double absX, absY, OuterWidth, OuterHeight;

    public static ElementBounds Fixed(double x, double y, double width, double height) => Fixed(EnumDialogArea.None, x, y, width, height);
    public static ElementBounds Fixed(EnumDialogArea alignment, double x, double y, double width, double height) =>
        new() { Alignment = alignment, fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
    public ElementBounds WithSizing(ElementSizing sizing) { Sizing = sizing; return this; }
    public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
    public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }

    public void WithChild(ElementBounds child)
    {
        if (child.ParentBounds == this) return;
        child.ParentBounds = this;
        ChildBounds.Add(child);
    }

    /// <summary>Lays the bounds out within the parent's, or the frame where there is none.</summary>
    public void CalcWorldBounds(double frameWidth, double frameHeight)
    {
        double scale = Config.RuntimeEnv.GUIScale;
        if (Sizing == ElementSizing.FitToChildren)
        {
            foreach (var child in ChildBounds) child.CalcWorldBounds(frameWidth, frameHeight);
            fixedWidth = ChildBounds.Select(c => c.fixedX + c.OuterWidth / scale).DefaultIfEmpty(0).Max();
            fixedHeight = ChildBounds.Select(c => c.fixedY + c.OuterHeight / scale).DefaultIfEmpty(0).Max();
        }
        OuterWidth = (fixedWidth + 2 * fixedPaddingX) * scale;
        OuterHeight = (fixedHeight + 2 * fixedPaddingY) * scale;
        double left = ParentBounds is null ? 0 : ParentBounds.absX + ParentBounds.fixedPaddingX * scale;
        double top = ParentBounds is null ? 0 : ParentBounds.absY + ParentBounds.fixedPaddingY * scale;
        double width = ParentBounds?.OuterWidth ?? frameWidth, height = ParentBounds?.OuterHeight ?? frameHeight;
        absX = left + fixedX * scale + Alignment switch
        {
            EnumDialogArea.CenterMiddle => (width - OuterWidth) / 2,
            EnumDialogArea.RightTop => width - OuterWidth,
            _ => 0
        };
        absY = top + fixedY * scale + (Alignment == EnumDialogArea.CenterMiddle ? (height - OuterHeight) / 2 : 0);
        if (Sizing != ElementSizing.FitToChildren) foreach (var child in ChildBounds) child.CalcWorldBounds(frameWidth, frameHeight);
    }
}

/// <summary>One element of a composer; Kind says which, and Text what it shows.</summary>
public class GuiElement
{
    public string Kind, Key, Text;
    public ElementBounds Bounds;
}

public class GuiElementDynamicText : GuiElement
{
    public void SetNewText(string text) => Text = text;
}

public class GuiElementTextButton : GuiElement
{
    public bool Enabled = true;
    public ActionConsumable OnClick;
    /// <summary>A player's click: only an enabled button answers.</summary>
    public bool Click() => Enabled && OnClick();
}

public class GuiElementSwitch : GuiElement
{
    public bool On;
    public Action<bool> OnToggled;
    public void SetValue(bool on) => On = on;
    /// <summary>A player's click that sets the switch.</summary>
    public void Toggle(bool on) { On = on; OnToggled?.Invoke(on); }
}

public class GuiElementDropDown : GuiElement
{
    public string[] Values, Names;
    public int SelectedIndex;
    public double Scale = 1;
    public SelectionChangedDelegate OnSelectionChanged;

    /// <summary>A player's choice, by value or by the name shown; false where neither is listed.</summary>
    public bool Select(string choice)
    {
        int index = Array.IndexOf(Values, choice);
        if (index < 0) index = Array.IndexOf(Names, choice);
        if (index < 0) return false;
        SelectedIndex = index;
        OnSelectionChanged?.Invoke(Values[index], true);
        return true;
    }
}

public class GuiComposer : IDisposable
{
    private readonly ICoreClientAPI api;
    private readonly Stack<ElementBounds> parents = new();
    public readonly List<GuiElement> Elements = [];
    public string DialogName;
    public bool Disposed;
    public ElementBounds Bounds;

    private GuiComposer(ICoreClientAPI api) { this.api = api; }
    public static GuiComposer CreateEmpty(ICoreClientAPI api) => new(api);

    public GuiComposer Clear(ElementBounds bounds)
    {
        Elements.Clear(); parents.Clear();
        Bounds = bounds;
        parents.Push(bounds);
        return this;
    }

    private GuiComposer Add(GuiElement element, string kind, ElementBounds bounds, string key = null, string text = null)
    {
        element.Kind = kind; element.Key = key; element.Text = text; element.Bounds = bounds;
        parents.Peek().WithChild(bounds);
        Elements.Add(element);
        return this;
    }

    public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) =>
        Add(new(), "background", bounds);
    public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null) =>
        Add(new GuiElementTextButton { OnClick = () => { onClose?.Invoke(); return true; } }, "title", ElementBounds.Fixed(0, 0, 0, 31), "close", text);
    public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds) => Add(new(), "text", bounds, null, text);
    public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key) =>
        Add(new GuiElementDynamicText(), "text", bounds, key, text);
    public GuiComposer AddButton(string text, ActionConsumable onClick, ElementBounds bounds, CairoFont buttonFont = null,
        EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) =>
        Add(new GuiElementTextButton { OnClick = onClick }, "button", bounds, key, text);
    public GuiComposer AddSwitch(Action<bool> onToggle, ElementBounds bounds, string key, double size = 30, double padding = 4) =>
        Add(new GuiElementSwitch { OnToggled = onToggle }, "switch", bounds, key);
    public GuiComposer AddDropDown(string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged,
        ElementBounds bounds, CairoFont font, string key) =>
        Add(new GuiElementDropDown { Values = values, Names = names, SelectedIndex = selectedIndex, OnSelectionChanged = onSelectionChanged }, "dropdown", bounds, key);

    public GuiComposer BeginChildElements(ElementBounds bounds)
    {
        parents.Peek().WithChild(bounds);
        parents.Push(bounds);
        return this;
    }

    public GuiComposer EndChildElements()
    {
        parents.Pop();
        return this;
    }

    /// <summary>Lays the elements out in the frame; nothing is drawn.</summary>
    public GuiComposer Compose(bool focusFirstElement = true)
    {
        Bounds.CalcWorldBounds(api.Render.FrameWidth, api.Render.FrameHeight);
        return this;
    }

    private T Get<T>(string key) where T : GuiElement => Elements.OfType<T>().FirstOrDefault(e => e.Key == key);
    public GuiElementDynamicText GetDynamicText(string key) => Get<GuiElementDynamicText>(key);
    public GuiElementTextButton GetButton(string key) => Get<GuiElementTextButton>(key);
    public GuiElementSwitch GetSwitch(string key) => Get<GuiElementSwitch>(key);
    public GuiElementDropDown GetDropDown(string key) => Get<GuiElementDropDown>(key);
    public void Dispose() => Disposed = true;
}

public abstract class GuiDialog : IDisposable
{
    protected ICoreClientAPI capi;
    private bool opened;
    public GuiComposer SingleComposer { get; set; }
    public abstract string ToggleKeyCombinationCode { get; }
    public virtual bool PrefersUngrabbedMouse => false;
    public virtual bool Focusable => true;

    protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }
    public virtual bool ShouldReceiveMouseEvents() => true;
    public virtual bool ShouldReceiveKeyboardEvents() => true;
    public bool IsOpened() => opened;

    /// <summary>
    /// Opening here only adds the dialog to the host's list of opened GUIs. The game's TryOpen also
    /// calls the dialog's OnGuiOpened, which this stub has nothing like, so no open hook runs.
    /// </summary>
    public virtual bool TryOpen()
    {
        if (!opened && capi is ClientCoreAPI host) host.OpenedGuis.Add(this);
        opened = true;
        return true;
    }

    public virtual bool TryClose()
    {
        if (opened && capi is ClientCoreAPI host) host.OpenedGuis.Remove(this);
        opened = false;
        return true;
    }

    public virtual void Dispose() => SingleComposer?.Dispose();
}

public abstract class HudElement : GuiDialog
{
    protected HudElement(ICoreClientAPI capi) : base(capi) { }
}
