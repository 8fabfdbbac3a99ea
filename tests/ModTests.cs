using System.Text.RegularExpressions;
using Newtonsoft.Json;
using QuarryGuide.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Xunit;

namespace QuarryGuide.Tests;

/// <summary>Does the game's part as the example does: the stand-in client and world, the mod loaded
/// into them, typed commands and keys in, chat, HUD and highlights out.</summary>
internal sealed class Game : IDisposable
{
    static Game() => Lang.LoadAssets(Path.Combine(AppContext.BaseDirectory, "assets"));
    public readonly string Folder;
    public readonly ClientCoreAPI Api;
    public readonly QuarryGuideSystem Mod = new();

    /// <summary>Starts with the given settings file; by default the smallest preset, 7 x 7 x 4.</summary>
    public Game(string? settings = "{\"SizeIndex\": 0}", string? folder = null)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("quarryguide").FullName;
        Api = new(Folder);
        if (settings is not null) Api.StoreModConfig(JsonConvert.DeserializeObject(settings), "quarryguide.json");
        Assert.True(Mod.ShouldLoad(EnumAppSide.Client));
        Mod.StartClientSide(Api);
        Api.Event.TriggerLevelFinalize();
    }

    public static string L(string key, params object[] args) => QuarryGuideSystem.L(key, args);
    /// <summary>Matches the string of a key with any arguments.</summary>
    internal static string Like(string key) => "^" + Regex.Escape(L(key, "\u0001", "\u0001", "\u0001")).Replace("\u0001", ".*") + "$";
    public string? Chat => Api.ChatLines.LastOrDefault();
    public string? Hud => Api.OpenedGuis.OfType<HudElement>().FirstOrDefault()?.SingleComposer.GetDynamicText("guide").Text;
    public string[] HudLines => Hud?.Split('\n') ?? [];
    public List<int> Colors => Api.World.Highlights.Values.SelectMany(h => h.Colors).ToList();
    public GuiComposer? Dialog => Api.OpenedGuis.FirstOrDefault(g => g is not HudElement)?.SingleComposer;
    public GuideSettings Saved => Api.LoadModConfig<GuideSettings>("quarryguide.json");

    public string? Type(string line) { Api.ChatCommands.Execute(line); Api.Event.RunMainThreadTasks(); return Chat; }
    public string? Key(bool shift = false, bool ctrl = false, bool alt = false)
    {
        Api.Input.Press(GlKeys.F9, shift, ctrl, alt);
        Api.Event.RunMainThreadTasks();
        return Chat;
    }
    public void Aim(int x, int y, int z, string face = "up") =>
        Api.World.Player.CurrentBlockSelection = new() { Position = new(x, y, z), Face = BlockFacing.FromCode(face) };
    public void Tick(int count = 1) { while (count-- > 0) Api.Event.Tick(); }

    /// <summary>Starts a quarry at the rock under the player's feet and lets it plan.</summary>
    public Game Planned()
    {
        Aim(512, 100, 512);
        Type(".quarryguide new");
        Tick(2);
        Assert.Matches(Like("started-target"), Chat);
        return this;
    }

    public void Dispose() { Mod.Dispose(); if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
}

public class PlayerTests
{
    [Fact]
    public void InvalidSettingsAreNormalisedAndTheCycledSizeIsLoadedAtTheNextStart()
    {
        using var game = new Game("{\"Width\": 4, \"Method\": 9, \"Access\": 5, \"SizeIndex\": 7}");
        Assert.False(game.Mod.ShouldLoad(EnumAppSide.Server));
        Assert.Equal(4, game.Api.Input.HotKeys.Values.Count(h => h.Keys.KeyCode == GlKeys.F9));
        Assert.Equal(Game.L("size-next", "21 x 21 x 12"), game.Key(ctrl: true));
        Assert.Equal((21, 2, QuarryMethod.Automatic, AccessPolicy.Connected), (game.Saved.Width, game.Saved.SizeIndex, game.Saved.Method, game.Saved.Access));
        using var next = new Game(null, game.Folder);
        Assert.Equal(Game.L("size-next", "7 x 7 x 4"), next.Type(".quarryguide size"));
    }

    [Fact]
    public void AnUnknownWordGetsHelpAndNothingToShowSaysSo()
    {
        using var game = new Game();
        Assert.Equal(Game.L("help"), game.Type(".quarryguide dig"));
        Assert.Equal(Game.L("no-area"), game.Key(shift: true));
        Assert.Equal(Game.L("aim"), game.Type(".quarryguide new"));
    }

    [Fact]
    public void ANewQuarryAtTheAimedRockPlansThenGuidesEachTick()
    {
        using var game = new Game();
        game.Aim(512, 100, 512);
        game.Key();
        Assert.Equal(Game.L("calculating-area", 196), game.Hud);
        game.Tick(2);
        Assert.Matches(Game.Like("started-target"), game.Chat);
        Assert.Contains("Granite", game.Chat);
        Assert.Equal(Game.L("area-status", 196, 16000), game.HudLines[2]);
        Assert.Matches(Game.Like("status-resource"), game.HudLines[0]);
        // Standing on the aimed block, the guide says to step off it.
        Assert.Equal(Game.L("footing"), game.HudLines[1]);
        Assert.Contains(ColorUtil.ColorFromRgba(255, 175, 57, 145), game.Colors);
        Assert.Contains(game.Colors, c => c == ColorUtil.ColorFromRgba(77, 176, 223, 65));
    }
}
