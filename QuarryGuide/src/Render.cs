/*
 * Draws a quarry area's boundary as coloured lines in the world. BoundaryRenderer turns a
 * QuarryArea into a line mesh relative to its Min corner. SetArea uploads that mesh only when a
 * different area object arrives, and each AfterOIT frame draws it with a camera matrix translated
 * to that corner. BoundaryGlState records depth, blend, line-width and colour-mask state when it
 * is built, Configure sets what the lines need, and Dispose restores the recorded state. Any
 * exception sets failed, is reported, and stops all later uploads and draws.
 */
using QuarryGuide.Core;
using OpenTK.Graphics.OpenGL;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace QuarryGuide;

internal sealed class BoundaryGlState : IDisposable
{
    /// <summary>
    /// Holds one RGBA write mask for each draw buffer.
    /// </summary>
    private readonly bool[][] colorMasks;
    /// <summary>
    /// Field initializers read live GL state, so the object must be built before Configure changes
    /// anything.
    /// </summary>
    private readonly bool depth = GL.IsEnabled(EnableCap.DepthTest);
    private readonly bool mask = GL.GetBoolean(GetPName.DepthWritemask);
    private readonly bool blend = GL.IsEnabled(IndexedEnableCap.Blend, 0);
    private readonly int depthFunction = GL.GetInteger(GetPName.DepthFunc);
    private readonly float width = GL.GetFloat(GetPName.LineWidth);

    public BoundaryGlState()
    {
        colorMasks = new bool[GL.GetInteger(GetPName.MaxDrawBuffers)][];
        for (int i = 0; i < colorMasks.Length; i++)
        {
            colorMasks[i] = new bool[4];
            GL.GetBoolean(GetIndexedPName.ColorWritemask, i, colorMasks[i]);
        }
    }

    public void Configure()
    {
        GL.Enable(EnableCap.DepthTest);
        GL.DepthFunc(DepthFunction.Lequal);
        // Depth is tested but not written, so terrain hides the lines while the lines themselves
        // occlude nothing; blending is off, so they draw opaque.
        GL.DepthMask(false);
        GL.Disable(IndexedEnableCap.Blend, 0);
        GL.LineWidth(1f);
        // Only draw buffer 0 receives line colour; all other buffers are masked out.
        GL.ColorMask(0, true, true, true, true);
        for (int i = 1; i < colorMasks.Length; i++)
            GL.ColorMask(i, false, false, false, false);
    }

    public void Dispose()
    {
        GL.DepthMask(mask);
        GL.DepthFunc((DepthFunction)depthFunction);
        GL.LineWidth(width);
        if (depth) GL.Enable(EnableCap.DepthTest); else GL.Disable(EnableCap.DepthTest);
        if (blend) GL.Enable(IndexedEnableCap.Blend, 0); else GL.Disable(IndexedEnableCap.Blend, 0);
        for (int i = 0; i < colorMasks.Length; i++)
        {
            bool[] value = colorMasks[i];
            GL.ColorMask(i, value[0], value[1], value[2], value[3]);
        }
    }
}

internal sealed class BoundaryRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI api;
    private readonly Action<Exception> report;
    private readonly float[] modelView = new float[16];
    private MeshRef? mesh;
    /// <summary>
    /// Compared by reference, so an equal but newly built area still triggers an upload.
    /// </summary>
    private QuarryArea? uploaded;
    /// <summary>
    /// Vertices are stored relative to this corner, and the offset is reapplied at draw time.
    /// </summary>
    private Cell origin;
    private bool failed;
    public bool Visible { get; set; }
    public double RenderOrder => 0.95;
    public int RenderRange => 256;

    public BoundaryRenderer(ICoreClientAPI api, Action<Exception> report)
    {
        this.api = api;
        this.report = report;
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "quarryguide-boundary");
    }

    internal static MeshData BuildMesh(QuarryArea area)
    {
        var edges = QuarryBoundary.Build(area);
        // Each edge contributes two vertices and two indices.
        var mesh = new MeshData(edges.Count * 2, edges.Count * 2, false, false, true, true);
        mesh.SetMode(EnumDrawMode.Lines);
        int index = 0;
        foreach (var edge in edges)
        {
            // Entrance edges are drawn reddish, and all other edges pale yellow.
            int color = edge.Entrance
                ? ColorUtil.ColorFromRgba(239, 146, 126, 255)
                : ColorUtil.ColorFromRgba(245, 220, 139, 255);
            // Subtracting Min keeps coordinates small: an edge point at (100,64,200) with Min
            // (98,60,198) becomes (2,4,2).
            foreach (Cell point in new[] { edge.Start - area.Min, edge.End - area.Min })
            {
                mesh.AddVertexSkipTex(point.X, point.Y, point.Z, color);
                mesh.AddIndex(index++);
            }
        }

        return mesh;
    }

    public void SetArea(QuarryArea area)
    {
        if (failed || ReferenceEquals(area, uploaded)) return;
        try
        {
            // The new mesh is uploaded before the old one is released, so a failed upload leaves
            // the previous mesh in place.
            var next = api.Render.UploadMesh(BuildMesh(area));
            mesh?.Dispose();
            mesh = next;
            origin = area.Min;
            uploaded = area;
        }
        catch (Exception ex)
        {
            failed = true;
            report(ex);
        }
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        var player = api.World.Player?.Entity;
        // Draws only in dimension 0.
        if (!Visible || failed || mesh is null || player is null || player.Pos.Dimension != 0) return;
        try
        {
            IShaderProgram? previous = api.Render.CurrentActiveShader;
            IShaderProgram shader = api.Shader.GetProgram(23)!;
            // The using block restores GL state even when drawing throws; it runs after the inner
            // finally has restored the shaders.
            using var state = new BoundaryGlState();
            try
            {
                previous?.Stop();
                state.Configure();
                var cam = player.CameraPos;
                // Camera-origin matrix translated by origin minus camera position: Min at x=98
                // with the camera at x=100.5 shifts the mesh by -2.5.
                Array.Copy(api.Render.CameraMatrixOriginf, modelView, 16);
                Mat4f.Translate(modelView, modelView, (float)(origin.X - cam.X), (float)(origin.Y - cam.Y),
                    (float)(origin.Z - cam.Z));
                shader.Use();
                shader.UniformMatrix("projectionMatrix", api.Render.CurrentProjectionMatrix);
                shader.UniformMatrix("modelViewMatrix", modelView);
                api.Render.RenderMesh(mesh);
            }
            finally
            {
                shader.Stop();
                // The shader that was active before this frame is reactivated.
                previous?.Use();
            }
        }
        catch (Exception ex)
        {
            failed = true;
            report(ex);
        }
    }

    public void Dispose()
    {
        // Unregistering comes first, so no further frame can run against the released mesh.
        api.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT);
        mesh?.Dispose();
        mesh = null;
    }
}
