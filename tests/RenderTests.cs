/*
 * Checks the boundary outline in two parts. It first tests the mesh built from a small area. It
 * then draws a real frame in an OpenGL window, which must leave the GL state as it found it and
 * report a failed draw only once.
 */
using OpenTK;
using OpenTK.Graphics.OpenGL;
using QuarryGuide.Core;
using Vintagestory.API.MathTools;
using Xunit;

namespace QuarryGuide.Tests;

public class RenderTests
{
    [Fact]
    public void BuildMeshGivesEachEdgeTwoVerticesAndTheEntranceItsColour()
    {
        var mesh = BoundaryRenderer.BuildMesh(QuarryArea.Start(Frame.FromFace(new(10, 64, -5), new(0, 1, 0)), new(3, 3, 1)));
        // A box has 12 edges, and two vertices per edge gives 24, with one index per vertex.
        Assert.Equal((24, 24), (mesh.VerticesCount, mesh.IndicesCount));
        var entrance = BitConverter.GetBytes(ColorUtil.ColorFromRgba(239, 146, 126, 255));
        // Eight vertices, so four edges, carry the entrance colour.
        Assert.Equal(8, Enumerable.Range(0, 24).Count(v => mesh.Rgba.Skip(v * 4).Take(4).SequenceEqual(entrance)));
        // Vertices are relative to the area's lowest corner.
        Assert.Equal(0, mesh.xyz.Take(72).Min());
    }

    /// <summary>
    /// Snapshots every setting the outline draw might touch. The colour masks for all draw buffers
    /// are turned into strings so the tuple compares by value.
    /// </summary>
    private static object State()
    {
        var masks = Enumerable.Range(0, GL.GetInteger(GetPName.MaxDrawBuffers)).Select(i =>
        {
            var mask = new bool[4];
            GL.GetBoolean(GetIndexedPName.ColorWritemask, i, mask);
            return string.Concat(mask.Select(on => on ? 1 : 0));
        });
        return (GL.IsEnabled(EnableCap.DepthTest), GL.GetBoolean(GetPName.DepthWritemask), GL.IsEnabled(IndexedEnableCap.Blend, 0),
            GL.GetInteger(GetPName.DepthFunc), GL.GetFloat(GetPName.LineWidth), string.Join(",", masks));
    }

    [Fact]
    public void AFrameDrawsTheOutlineRestoresTheGlStateAndReportsAFailureOnce()
    {
        using var window = new GameWindow(320, 180);
        window.MakeCurrent();
        using var game = new Game();
        (game.Api.Render.FrameWidth, game.Api.Render.FrameHeight) = (320, 180);
        game.Planned();
        // Non-default values are set first, so resetting to defaults instead of restoring the
        // previous state would be caught.
        GL.Enable(IndexedEnableCap.Blend, 0);
        GL.DepthFunc(DepthFunction.Greater);
        GL.LineWidth(3);
        GL.ColorMask(1, true, false, true, false);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        var before = State();
        game.Api.Event.Render(0);
        Assert.Equal(before, State());
        var pixels = new byte[320 * 180 * 4];
        GL.ReadPixels(0, 0, 320, 180, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
        // Any byte above 100 shows that something was drawn over the cleared frame.
        Assert.Contains(pixels, p => p > 100);

        // Disposing the uploaded meshes makes the next two frames fail, and the failure must reach
        // chat only once.
        game.Api.Render.Uploaded.ForEach(mesh => mesh.Dispose());
        game.Api.Event.Render(0);
        game.Api.Event.Render(0);
        Assert.Single(game.Api.ChatLines, Game.L("boundary-failed"));
    }
}
