// The host's part, as Unity would do it: the scene that a Unity scene file would hold, built in
// code and wired the same way, the player loop that runs it, and the input of mouse, touch and UI
// clicks given frame by frame.
using System;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

/// <summary>
/// Builds the simulation scene in code: a camera, an event system whose UI covers the left 400 px,
/// an obstacle with a collider and a mesh child, and one object holding UIManager and FluidManager,
/// whose public fields are filled by reflection from fixed name lists. Input is given by setting
/// mouse and touch state and then running PlayerLoop frames, so a click, drag or pinch spans
/// several frames with press edges between them. Buttons and sliders are driven through their
/// events. Describe reads the UI fields, obstacle, camera and last particle draw back as text.
/// Every GameObject joins PlayerLoop's static scene list, so a new Scene first clears the last one.
/// </summary>
public class Scene
{
    public readonly UIManager ui;
    public readonly FluidManager fluid;
    readonly Mouse mouse = new Mouse();
    readonly Touchscreen touchscreen = new Touchscreen();

    public Scene()
    {
        // The scene list is static and each GameObject joins it when built, so an earlier Scene's
        // behaviours are sent OnDisable and OnDestroy and dropped first.
        PlayerLoop.Quit();
        Screen.width = 1920;
        Screen.height = 1080;
        Pointer.current = Mouse.current = mouse;
        mouse.position.value = new Vector2(960f, 540f);
        Touchscreen.current = touchscreen;
        Touch.touches = new Touch[0];

        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 0f, -10f);
        // On a 1920×1080 screen the view is 10 units tall and about 17.78 wide, so screen (960,
        // 540) maps to world (0, 0) and screen x 1920 to world x 8.89.
        camera.orthographicSize = 5f;
        // The UI panel covers the left 400 px.
        new GameObject("EventSystem").AddComponent<EventSystem>().uiRects.Add(new Rect(0f, 0f, 400f, 1080f));

        var obstacle = new GameObject("Obstacle");
        obstacle.AddComponent<ObstacleController>();
        // Physics2D.OverlapPoint tests points against this box, 1×1 before the obstacle's scale
        // and turn.
        obstacle.AddComponent<BoxCollider2D>();
        var obstacleMesh = new GameObject("ObstacleMesh");
        obstacleMesh.transform.parent = obstacle.transform;

        // AddComponent sends OnEnable at once, so both managers get any OnEnable before the fields
        // below are set; Start waits for the first Frame, after all wiring.
        var manager = new GameObject("Simulation");
        ui = manager.AddComponent<UIManager>();
        fluid = manager.AddComponent<FluidManager>();

        // Each row gives key, minimum, maximum and start; the key names both the slider field and
        // its value label field.
        var sliders = new (string key, float min, float max, float start)[]
        {
            ("ObjShape", 1f, 4f, 4f), ("ObjDeform", 0.5f, 3f, 1f), ("ObjRotate", 0f, 1f, 0f), ("ObjSize", 0.2f, 3f, 1f),
            ("ObjFriction", 0f, 1f, 0.2f), ("FluidSpeed", 0f, 5f, 1f), ("FluidViscosity", 0.01f, 1f, 0.5f),
            ("FluidDensity", 0.1f, 2f, 1f), ("FluidParticles", 500f, 10000f, 2000f), ("ScreenScale", 5f, 20f, 10f),
            ("TimeStep", 0.001f, 0.02f, 0.01f),
        };
        foreach (var (key, min, max, start) in sliders)
        {
            var slider = new GameObject("Slider_" + key).AddComponent<Slider>();
            // Max goes before min so min never exceeds max, since a new slider spans 0..1 and
            // every max here is above 0. Each setter reclamps: FluidParticles goes 0, then 500
            // when min is set, then 2000.
            slider.maxValue = max;
            slider.minValue = min;
            slider.value = start;
            // UIManager needs public fields with exactly these names; a missing one makes GetField
            // return null and SetValue throw.
            typeof(UIManager).GetField("Slider_" + key).SetValue(ui, slider);
            typeof(UIManager).GetField("Text_" + key + "Value").SetValue(ui, new GameObject(key).AddComponent<TextMeshProUGUI>());
        }
        foreach (string key in new[] { "PlayPause", "Water", "Air", "Reset", "Setting", "Pressure" })
            typeof(UIManager).GetField("Button_" + key).SetValue(ui, new GameObject("Button_" + key).AddComponent<Button>());
        var playLabel = new GameObject("Label");
        playLabel.AddComponent<TextMeshProUGUI>();
        // As a child of the play button, this label is what PlayLabel finds through
        // GetComponentInChildren.
        playLabel.transform.parent = ui.Button_PlayPause.transform;

        ui.Text_ElapsedTime = new GameObject("ElapsedTime").AddComponent<TextMeshProUGUI>();
        ui.ScaleBar_Line = new GameObject("ScaleBar").AddComponent<RectTransform>();
        ui.ScaleBar_Line.sizeDelta = new Vector2(108f, 4f);
        ui.MainCamera = camera;
        ui.Obstacle = obstacle.transform;
        ui.ObstacleMeshFilter = obstacleMesh.AddComponent<MeshFilter>();
        ui.SphereMesh = new Mesh { name = "Sphere" };
        ui.CubeMesh = new Mesh { name = "Cube" };

        // The compute source is read from beside the executable and compiled as the ComputeShader
        // is built, so a missing or untranslatable file fails here.
        string shader = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "FluidCompute.compute"));
        fluid.fluidCompute = new ComputeShader(shader) { name = "FluidCompute" };
        fluid.fluidRenderMat = new Material(Shader.Find("Custom/FluidParticles"));
        fluid.backgroundRenderer = new GameObject("Background").AddComponent<MeshRenderer>();
        fluid.backgroundRenderer.sharedMaterial = new Material(Shader.Find("Custom/PressureHeatmap"));
    }

    // One frame with the mouse held or not and the wheel turned by scroll.
    public void Frame(bool pressed = false, float scroll = 0f)
    {
        // Press edges compare with the last frame, so Frame(true) after Frame(false) is a press
        // and the reverse a release; the scroll lasts this frame only.
        mouse.press.Set(pressed);
        mouse.scroll.value = new Vector2(0f, scroll);
        PlayerLoop.Frame();
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Frame();
    }

    void MoveMouse(float x, float y)
    {
        // Pinch leaves the touchscreen current, so a mouse move takes the pointer back.
        Pointer.current = mouse;
        mouse.position.value = new Vector2(x, y);
    }

    public void Click(float x, float y)
    {
        MoveMouse(x, y);
        Frame(true);
        Frame();
    }

    public void Drag(float x0, float y0, float x1, float y1)
    {
        MoveMouse(x0, y0);
        Frame(true);
        // Ten held frames each step a tenth of the way: drag 0 0 100 0 passes x = 10, 20 … 100 and
        // releases there, twelve frames in all.
        for (int i = 1; i <= 10; i++)
        {
            MoveMouse(x0 + (x1 - x0) * i / 10f, y0 + (y1 - y0) * i / 10f);
            Frame(true);
        }
        Frame();
    }

    // Two touches about (x, y) land d0 px apart, spread to d1 px over ten frames, then lift.
    public void Pinch(float x, float y, float d0, float d1)
    {
        Pointer.current = touchscreen;
        touchscreen.position.value = new Vector2(x, y);
        // Twelve frames: 0 begins, 1 to 10 move, 11 ends with the press released. For d0 100 and
        // d1 300, frame 5 has d = 200, touches at x − 100 and x + 100.
        for (int i = 0; i <= 11; i++)
        {
            float d = d0 + (d1 - d0) * Math.Min(i, 10) / 10f;
            var phase = i == 0 ? TouchPhase.Began : i == 11 ? TouchPhase.Ended : TouchPhase.Moved;
            Touch.touches = new[]
            {
                new Touch { phase = phase, screenPosition = new Vector2(x - d / 2f, y) },
                new Touch { phase = phase, screenPosition = new Vector2(x + d / 2f, y) },
            };
            touchscreen.press.Set(i < 11);
            Frame();
        }
        // Clearing touches and restoring the mouse means later commands see no touch.
        Touch.touches = new Touch[0];
        Pointer.current = mouse;
    }

    object Field(string name) => typeof(UIManager).GetField(name)?.GetValue(ui);

    // Clicks a button as the UI would; an error line when there is none or it is locked.
    public string Press(string name)
    {
        // An unknown name gives null and a field of another type fails too, so pressing a slider's
        // name reports no button.
        if (Field(name) is not Button button) return "no button " + name;
        if (!button.interactable) return name + " is locked";
        // Listeners run at once, with no frame, so only what they change directly shows in the
        // next Describe.
        button.onClick.Invoke();
        return null;
    }

    public string Set(string name, float value)
    {
        if (Field(name) is not Slider slider) return "no slider " + name;
        if (!slider.interactable) return name + " is locked";
        // The slider clamps to its range and fires onValueChanged only on a change: set
        // Slider_ObjSize 10 gives 3.
        slider.value = value;
        return null;
    }

    // The particles of the last draw: position and velocity in each Vector4.
    public Vector4[] Particles()
    {
        // lastDraw holds the material of the last SetPass and the vertex count times instances,
        // read here as one particle each.
        var (material, _, count) = Graphics.lastDraw;
        var particles = new Vector4[count];
        ComputeBuffer buffer = material?.GetBuffer("_Particles");
        // With no _Particles buffer, or a released one, the array stays zeros of that count.
        if (buffer != null && buffer.IsValid()) buffer.GetData(particles);
        return particles;
    }

    public string PlayLabel => ui.Button_PlayPause.GetComponentInChildren<TextMeshProUGUI>().text;

    // What the screen shows.
    public string Describe()
    {
        var s = new StringBuilder();
        // Fields come in the order reflection gives; sliders print up to three decimals, a text
        // field as an indented line, other field types not at all.
        foreach (var field in typeof(UIManager).GetFields())
        {
            switch (field.GetValue(ui))
            {
                case Slider slider: s.AppendLine($"{field.Name} {slider.value:0.###}{(slider.interactable ? "" : " (locked)")}"); break;
                case Button button: s.AppendLine($"{field.Name}{(button.interactable ? "" : " (locked)")}"); break;
                case TextMeshProUGUI label: s.AppendLine("  " + label.text); break;
            }
        }
        Transform obstacle = ui.Obstacle;
        s.AppendLine($"play button: {PlayLabel}");
        // Adding 0f turns −0 into 0 so an unturned obstacle prints 0; a mesh with no name, or
        // none, prints as made.
        s.AppendLine($"obstacle: at ({obstacle.position.x:0.00}, {obstacle.position.y:0.00}) scale ({obstacle.localScale.x:0.00}, {obstacle.localScale.y:0.00}) turn {obstacle.localRotation.eulerAngles.z + 0f:0.#}° mesh {ui.ObstacleMeshFilter.mesh?.name ?? "made"} turned {ui.ObstacleMeshFilter.transform.localRotation.eulerAngles.z:0}°");
        s.AppendLine($"camera size {ui.MainCamera.orthographicSize:0.##}, 1 m scale bar {ui.ScaleBar_Line.sizeDelta.x:0.#} px, pressure map {(fluid.backgroundRenderer.enabled ? "shown" : "hidden")}");
        Vector4[] p = Particles();
        // The particle line appears only when the last draw counted at least one vertex.
        if (p.Length > 0)
            s.AppendLine($"particles drawn: {p.Length}, mean position ({p.Average(v => v.x):0.00}, {p.Average(v => v.y):0.00}), mean velocity ({p.Average(v => v.z):0.00}, {p.Average(v => v.w):0.00})");
        return s.ToString();
    }
}
