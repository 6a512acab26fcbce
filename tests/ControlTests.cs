/*
 * Drives the scene through its UI controls and pointer input, and checks what each control
 * changes: labels, obstacle shape and transform, camera, scale bar, play state, locking and
 * particle drawing. Every test starts from the paused lattice that the JobTests constructor lays
 * out. The helpers Move, Run and Label come from the other half of the class. Clicks, drags and
 * pinches are given in pixels on a 1920×1080 screen, where screen scale 10 gives 108 px a metre.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public partial class JobTests
{
    [Fact]
    public void ObstacleSlidersShapeTurnAndSizeTheObstacle()
    {
        // Deform 2 stretches x by the size, so x = 1.5 × 2 = 3 and y = 1.5. A slider turn of 30
        // shows up as −30 about z.
        Move(("ObjDeform", 2f), ("ObjSize", 1.5f), ("ObjRotate", 30f), ("ObjFriction", 0.5f));
        Assert.Equal(new Vector3(3f, 1.5f, 1f), scene.ui.Obstacle.localScale);
        Assert.Equal(-30f, scene.ui.Obstacle.localRotation.eulerAngles.z);
        Assert.Equal(new[] { "物体変形：2.00", "物体回転：30 °", "物体大きさ：1.50 m", "表面摩擦：0.50" },
            new[] { "Text_ObjDeformValue", "Text_ObjRotateValue", "Text_ObjSizeValue", "Text_ObjFrictionValue" }.Select(Label));

        MeshFilter filter = scene.ui.ObstacleMeshFilter;
        Mesh airfoil = filter.mesh;
        // The made airfoil has 202 vertices and 600 indices, which is 200 triangles. It is held
        // before the loop so that the last case can check that shape 4 brings back this same mesh.
        Assert.Equal((202, 600), (airfoil.vertices.Length, airfoil.triangles.Length));
        // The diamond reuses the cube mesh, turned 45° on the mesh filter's own transform, while
        // the obstacle's rotation is left as it was.
        foreach (var (shape, label, mesh, turn) in new[] { (1, "楕円", scene.ui.SphereMesh, 0f), (2, "長方形", scene.ui.CubeMesh, 0f), (3, "ひし形", scene.ui.CubeMesh, 45f), (4, "翼形", airfoil, 0f) })
        {
            scene.Set("Slider_ObjShape", shape);
            Assert.Equal(("物体形状：" + label, mesh, turn), (Label("Text_ObjShapeValue"), filter.mesh, filter.transform.localRotation.eulerAngles.z));
        }
    }

    [Fact]
    public void FluidAndViewSlidersSetLabelsCameraAndScaleBar()
    {
        Move(("FluidSpeed", 2f), ("FluidViscosity", 0.25f), ("FluidDensity", 0.5f), ("FluidParticles", 3000f), ("ScreenScale", 20f), ("TimeStep", 0.005f));
        Assert.Equal(new[] { "流体速度：2.0 m/s", "流体粘性：0.250 Pa・s", "流体密度：0.50 g/cm3", "総粒子数：3000", "画面スケール：20.0 m", "時間ステップ：0.005 s" },
            new[] { "FluidSpeed", "FluidViscosity", "FluidDensity", "FluidParticles", "ScreenScale", "TimeStep" }.Select(k => Label("Text_" + k + "Value")));
        // The orthographic size is half the screen scale: 20 m of view height gives 10.
        Assert.Equal(10f, scene.ui.MainCamera.orthographicSize);
        // 1080 px over 20 m is 54 px a metre, so the bar is one metre long.
        Assert.Equal(54f, scene.ui.ScaleBar_Line.sizeDelta.x);
    }

    [Fact]
    public void PlayPauseLocksControlsAndRelaysAChangedCountOnStart()
    {
        // While paused, a new count is only stored. The lattice keeps its 2000 particles until
        // play starts.
        scene.Set("Slider_FluidParticles", 1000f);
        scene.Frame();
        Assert.Equal(2000, scene.Particles().Length);

        Run(1);
        Assert.Equal("停止", scene.PlayLabel);
        Assert.Equal(1000, scene.Particles().Length);
        // Set returns null when the change is taken, and otherwise a message whose last word is
        // checked here.
        Assert.Equal(new[] { "locked", "locked", "locked" },
            new[] { "Slider_FluidParticles", "Slider_ScreenScale", "Slider_TimeStep" }.Select(s => scene.Set(s, 1f)?.Split(' ').Last()));
        Assert.Equal(new[] { false, false, true }, new[] { scene.ui.Button_Water, scene.ui.Button_Air, scene.ui.Button_Setting }.Select(b => b.interactable));
        // Fluid speed stays adjustable while running.
        Assert.Null(scene.Set("Slider_FluidSpeed", 2f));

        Assert.Null(scene.Press("Button_PlayPause"));
        Assert.Equal("開始", scene.PlayLabel);
        Assert.Equal(new[] { true, true, false }, new[] { scene.ui.Button_Water, scene.ui.Button_Air, scene.ui.Button_Setting }.Select(b => b.interactable));
        Assert.True(scene.ui.Slider_FluidParticles.interactable);
    }

    [Fact]
    public void EachFrameDrawsOnePointPerParticleRunningOrPaused()
    {
        foreach (bool running in new[] { false, true })
        {
            if (running) Run(0);
            Vector4[] before = scene.Particles();
            // Clearing the record first means the next check only passes if this very frame drew.
            Graphics.lastDraw = default;
            scene.Frame();
            Material material = scene.fluid.fluidRenderMat;
            Assert.Equal((material, MeshTopology.Points, 2000), Graphics.lastDraw);
            Assert.Equal(2000, material.GetBuffer("_Particles").count);
            Assert.Equal((0.04f, 0.8f), (material.GetFloat("_ParticleSize"), material.GetColor("_ParticleColor").a));
            // The bounds are left, right, top and bottom: about (−8.889, 8.889, 5, −5) at the
            // default scale.
            Assert.Equal(new Vector4(-Right, Right, Top, -Top), material.GetVector("_ViewBounds"));
            // Positions change across the frame only while running. When paused, the same points
            // are drawn again.
            Assert.Equal(running, !before.SequenceEqual(scene.Particles()));
        }
    }

    [Fact]
    public void ResetLaysTheLatticeAgainAndSettingStops()
    {
        Vector4[] start = scene.Particles();
        // Setting is disabled while paused, so the press is refused with this message.
        Assert.Equal("Button_Setting is locked", scene.Press("Button_Setting"));
        Run(10);
        Assert.Null(scene.Press("Button_Setting"));
        Assert.Equal(("開始", false), (scene.PlayLabel, scene.ui.Button_Setting.interactable));
        Vector4[] stopped = scene.Particles();
        // After Setting stops the run, further frames leave the particles where they were.
        scene.Frames(2);
        Assert.Equal(stopped, scene.Particles());

        Run(10);
        Assert.Null(scene.Press("Button_Reset"));
        Assert.Equal("開始", scene.PlayLabel);
        // Reset only pauses; the lattice is laid out again on the next frame, so positions are
        // compared after it.
        scene.Frame();
        Assert.Equal(start, scene.Particles());
        Run(1);
        // The clock restarts from zero, and one step of the default 0.01 s reads 0.010.
        Assert.Equal("Time : 0.010 s", scene.ui.Text_ElapsedTime.text);
    }

    [Fact]
    public void PresetsSetTheFluidSliders()
    {
        Assert.Null(scene.Press("Button_Air"));
        Assert.Equal(new[] { "流体密度：0.10 g/cm3", "流体粘性：0.020 Pa・s", "流体速度：2.5 m/s", "時間ステップ：0.005 s" },
            new[] { "FluidDensity", "FluidViscosity", "FluidSpeed", "TimeStep" }.Select(k => Label("Text_" + k + "Value")));
        Assert.Null(scene.Press("Button_Water"));
        // Water brings back density 1, viscosity 0.5, speed 1 and step 0.01.
        Assert.Equal((1f, 0.5f, 1f, 0.01f), (scene.ui.Slider_FluidDensity.value, scene.ui.Slider_FluidViscosity.value, scene.ui.Slider_FluidSpeed.value, scene.ui.Slider_TimeStep.value));
    }

    [Fact]
    public void ClickOnEmptySpaceTogglesButNotOnTheObstacleOrThePanel()
    {
        // Empty space toggles play.
        scene.Click(1500f, 900f);
        Assert.Equal("停止", scene.PlayLabel);
        // The obstacle at the centre and the panel strip on the left both swallow the click.
        scene.Click(960f, 540f);
        scene.Click(200f, 540f);
        Assert.Equal("停止", scene.PlayLabel);
        scene.Click(1500f, 200f);
        Assert.Equal("開始", scene.PlayLabel);
    }

    [Fact]
    public void DragKeepsTheGrabOffsetAndTheObstacleInsideTheView()
    {
        // 108 px a metre about the screen's centre.
        scene.Drag(980f, 540f, 1280f, 756f);
        Vector3 moved = scene.ui.Obstacle.position;
        Assert.Equal((2.778f, 2f), (moved.x, moved.y), (a, b) => Mathf.Abs(a.Item1 - b.Item1) < 1e-3f && Mathf.Abs(a.Item2 - b.Item2) < 1e-3f);
        // 324 px more would put the centre at y = 5. It is held at 5 − 0.5 − √2/2 ≈ 3.793 instead.
        scene.Drag(1260f, 756f, 1260f, 1080f);
        Assert.Equal(5f - 0.5f - Mathf.Sqrt(2f) / 2f, scene.ui.Obstacle.position.y, 3);
    }

    [Fact]
    public void WheelAndPinchResizeWithinTheSliderAndTheViewCap()
    {
        // 100 units of wheel add 0.05 to the size from the default 1.
        scene.Frame(false, 100f);
        Assert.Equal(1.05f, scene.ui.Slider_ObjSize.value, 3);
        // Spreading two fingers from 100 to 300 px adds 1.0, and the pinch does not toggle play.
        scene.Pinch(960f, 540f, 100f, 300f);
        Assert.Equal(2.05f, scene.ui.Slider_ObjSize.value, 3);
        Assert.Equal("開始", scene.PlayLabel);
        scene.Frame(false, 10000f);
        // Large wheel movements stop at the slider's limits, 3 and 0.2.
        Assert.Equal(3f, scene.ui.Slider_ObjSize.value);
        scene.Frame(false, -10000f);
        Assert.Equal(0.2f, scene.ui.Slider_ObjSize.value, 3);

        // 3 m off the centre line only 1.5 m of the view is left, and the diagonal must fit twice that.
        scene.Drag(960f, 540f, 960f, 864f);
        scene.Pinch(960f, 864f, 100f, 1000f);
        Assert.Equal(3f / Mathf.Sqrt(2f), scene.ui.Slider_ObjSize.value, 3);
    }
}
