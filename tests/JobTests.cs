using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The scene and the engine stand-in are one live world, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public partial class JobTests
{
    readonly Scene scene = new Scene();

    /// <summary>
    /// xUnit builds a new instance for each test, and this first frame lays out the lattice before
    /// any assertion runs.
    /// </summary>
    public JobTests() => scene.Frame();

    // The view of a 1920×1080 screen at screen scale 10, and the hidden strip left of it.
    const float Right = 5f * 16f / 9f, Top = 5f, SimLeft = -Right - 1.5f;
    /// <summary>
    /// SimLeft ≈ −10.389 and the simulated width is ≈ 19.278, so StripLeft = 8.889 − 19.278/0.8 ≈
    /// −15.208.
    /// </summary>
    const float StripLeft = Right - (Right - SimLeft) / 0.8f;

    /// <summary>
    /// Looks up a UIManager field by name through reflection; a wrong name throws instead of
    /// failing quietly.
    /// </summary>
    string Label(string field) => ((TMPro.TextMeshProUGUI)typeof(UIManager).GetField(field).GetValue(scene.ui)).text;

    void Move(params (string slider, float value)[] moves)
    {
        // Each move must be accepted, so Move cannot be used on a locked slider.
        foreach (var (slider, value) in moves) Assert.Null(scene.Set("Slider_" + slider, value));
    }

    void Run(int frames)
    {
        // The button toggles, so Run only starts a run when the scene is paused.
        Assert.Null(scene.Press("Button_PlayPause"));
        scene.Frames(frames);
    }

    bool Inside(Vector4 p)
    {
        Transform t = scene.ui.Obstacle;
        float a = t.localRotation.eulerAngles.z * Mathf.Deg2Rad, dx = p.x - t.position.x, dy = p.y - t.position.y;
        // Undoes the obstacle's rotation and then its scale, which leaves unit shapes centred at
        // the origin.
        float x = (MathF.Cos(a) * dx + MathF.Sin(a) * dy) / t.localScale.x, y = (MathF.Cos(a) * dy - MathF.Sin(a) * dx) / t.localScale.y;
        switch ((int)scene.ui.Slider_ObjShape.value)
        {
            // The bounds sit just under the exact edges, r² = 0.25, half side 0.5 and √2/2 ≈
            // 0.7071, so a particle resting on the surface is not counted.
            case 1: return x * x + y * y < 0.249f;
            case 2: return Math.Max(Math.Abs(x), Math.Abs(y)) < 0.499f;
            case 3: return Math.Abs(x) + Math.Abs(y) < 0.706f;
        }
        // The airfoil: inside one of the made mesh's triangles.
        Mesh mesh = scene.ui.ObstacleMeshFilter.mesh;
        Vector3[] v = mesh.vertices;
        // The sign of the cross product tells which side of the edge from → to the point lies on.
        float Side(Vector3 from, Vector3 to) => (to.x - from.x) * (y - from.y) - (to.y - from.y) * (x - from.x);
        for (int i = 0; i < mesh.triangles.Length; i += 3)
        {
            Vector3 p0 = v[mesh.triangles[i]], p1 = v[mesh.triangles[i + 1]], p2 = v[mesh.triangles[i + 2]];
            float s0 = Side(p0, p1), s1 = Side(p1, p2), s2 = Side(p2, p0);
            // All three signs agree for a strictly inside point under either winding, and the 1e-6
            // margin puts edge points outside.
            if (Math.Min(s0, Math.Min(s1, s2)) > 1e-6f || Math.Max(s0, Math.Max(s1, s2)) < -1e-6f) return true;
        }
        return false;
    }

    [Fact]
    public void StartsPausedWithTheLatticeLaidOut()
    {
        Assert.Equal("開始", scene.PlayLabel);
        Assert.False(scene.ui.Button_Setting.interactable);
        Assert.Equal((-180f, 180f), (scene.ui.Slider_ObjRotate.minValue, scene.ui.Slider_ObjRotate.maxValue));
        Assert.Equal("物体形状：翼形", scene.ui.Text_ObjShapeValue.text);
        Assert.Equal("総粒子数：2000", scene.ui.Text_FluidParticlesValue.text);
        Assert.NotNull(scene.ui.ObstacleMeshFilter.mesh.vertices);

        Vector4[] particles = scene.Particles();
        Assert.Equal(2000, particles.Length);
        Assert.All(particles, p => Assert.InRange(p.y, -Top, Top + 1e-4f));
        Assert.Equal(StripLeft, particles.Min(p => p.x), 3);
        // The right-most column may overhang the view edge by at most 0.2.
        Assert.InRange(particles.Max(p => p.x), Right - 0.01f, Right + 0.2f);

        scene.Frames(3);
        Assert.Equal(particles, scene.Particles());
        // These sliders snap to whole numbers: 2500.4 becomes 2500 and 2.6 becomes 3.
        scene.ui.Slider_FluidParticles.value = 2500.4f;
        scene.ui.Slider_ObjShape.value = 2.6f;
        Assert.Equal((2500f, 3f), (scene.ui.Slider_FluidParticles.value, scene.ui.Slider_ObjShape.value));
    }

    [Fact]
    public void RunningMovesTheStreamPastTheObstacle()
    {
        Run(150);
        // 150 steps of 0.01 s.
        Assert.Equal("Time : 1.500 s", scene.ui.Text_ElapsedTime.text);
        Vector4[] particles = scene.Particles();
        Assert.All(particles, p =>
        {
            Assert.InRange(p.x, StripLeft, Right);
            Assert.InRange(p.y, -Top, Top);
            Assert.False(Inside(p));
        });
        // z and w are the velocities. The mean flow is the default speed of 1 along x, with little
        // drift up or down.
        Assert.InRange(particles.Average(p => p.z), 0.85f, 1.15f);
        Assert.InRange(particles.Average(p => p.w), -0.1f, 0.1f);
    }

    [Theory]
    [InlineData(1, 0f)]
    [InlineData(2, 0f)]
    [InlineData(3, 0f)]
    [InlineData(4, 35f)]
    public void NoParticleEntersAnyShape(int shape, float turn)
    {
        // The airfoil is also tried turned 35° to check the rotated mesh test.
        Move(("ObjShape", shape), ("ObjRotate", turn), ("ObjDeform", 1.5f), ("ObjSize", 2f));
        Run(60);
        Assert.DoesNotContain(scene.Particles(), Inside);
    }

    [Fact]
    public void PressureMapShowsTheGridAndIsHigherAheadOfTheObstacle()
    {
        Move(("ObjShape", 1f), ("ObjSize", 2f));
        Assert.Null(scene.Press("Button_Pressure"));
        Run(40);
        MeshRenderer background = scene.fluid.backgroundRenderer;
        Assert.True(background.enabled);
        Material map = background.sharedMaterial;
        Assert.Equal(new Vector4(SimLeft, Right, Top, -Top), map.GetVector("_Bounds"));
        int columns = map.GetInt("_GridResX"), rows = map.GetInt("_GridResY");
        var pressure = new float[map.GetBuffer("_PressureBuffer").count];
        Assert.Equal(columns * rows, pressure.Length);
        map.GetBuffer("_PressureBuffer").GetData(pressure);
        // Samples the middle row. The column is x's fraction of SimLeft..Right; for −1.6, that is
        // (−1.6 + 10.389)/19.278 ≈ 0.456 of the columns.
        float At(float x) => pressure[rows / 2 * columns + (int)((x - SimLeft) / (Right - SimLeft) * columns)];
        // With radius 1, ±1.6 are 0.6 m upstream and downstream of the ellipse.
        Assert.True(At(-1.6f) > 0f && At(-1.6f) > At(1.6f), $"ahead {At(-1.6f)}, behind {At(1.6f)}");

        Assert.Null(scene.Press("Button_Pressure"));
        Assert.False(background.enabled);
        scene.Frame();
        // Switched off, the map stays hidden after another frame.
        Assert.False(background.enabled);
    }

    [Fact]
    public void EachKernelCompilesAsHlsl()
    {
        string shader = Path.Combine(AppContext.BaseDirectory, "FluidCompute.compute");
        foreach (string kernel in new[] { "ClearGrid", "BuildGrid", "TransferToGrid", "CalculateDivergence", "SolvePressure", "ApplyPressure", "CSMain" })
        {
            // Compiles each entry point as HLSL (-D) to SPIR-V for the compute stage and throws
            // the output away. This needs glslangValidator on the path and a Unix /dev/null.
            var glslang = Process.Start(new ProcessStartInfo("glslangValidator", $"-D -V -S comp -e {kernel} -o /dev/null {shader}") { RedirectStandardOutput = true });
            string output = glslang.StandardOutput.ReadToEnd();
            glslang.WaitForExit();
            // The message carries the validator's output, so a failure shows the compile errors.
            Assert.True(glslang.ExitCode == 0, kernel + ": " + output);
        }
    }
}
