/*
 * Connects inspector sliders and buttons to a FluidManager on the same GameObject and keeps the
 * scene in step with the slider values. Start looks up the FluidManager, sets up the sliders and
 * their change listeners, builds the airfoil mesh, wires each button to a FluidManager call, and
 * then refreshes everything once. Any slider change re-runs UpdateAllUI, which reads every value
 * straight from the sliders and rewrites the labels, the obstacle transform and mesh, the camera
 * size and the scale bar. UpdateUIState and SetElapsedTime are public and are not called from
 * within this class.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;

public class UIManager : MonoBehaviour
{
    [Header("--- UI Sliders ---")]
    public Slider Slider_ObjShape;
    public TextMeshProUGUI Text_ObjShapeValue;
    public Slider Slider_ObjDeform;
    public TextMeshProUGUI Text_ObjDeformValue;
    public Slider Slider_ObjRotate;
    public TextMeshProUGUI Text_ObjRotateValue;
    public Slider Slider_ObjSize;
    public TextMeshProUGUI Text_ObjSizeValue;
    public Slider Slider_ObjFriction;
    public TextMeshProUGUI Text_ObjFrictionValue;

    public Slider Slider_FluidSpeed;
    public TextMeshProUGUI Text_FluidSpeedValue;
    public Slider Slider_FluidViscosity;
    public TextMeshProUGUI Text_FluidViscosityValue;
    public Slider Slider_FluidDensity;
    public TextMeshProUGUI Text_FluidDensityValue;
    public Slider Slider_FluidParticles; // 総粒子数
    public TextMeshProUGUI Text_FluidParticlesValue;
    public Slider Slider_ScreenScale;
    public TextMeshProUGUI Text_ScreenScaleValue;
    public Slider Slider_TimeStep;
    public TextMeshProUGUI Text_TimeStepValue;

    [Header("--- Controls ---")]
    public TextMeshProUGUI Text_ElapsedTime; // 経過時間
    public RectTransform ScaleBar_Line; // 1m 分の長さを表すスケールバー
    public Button Button_PlayPause;
    public Button Button_Water;
    public Button Button_Air;
    public Button Button_Reset;
    public Button Button_Setting;
    public Button Button_Pressure; // 圧力マップ表示
    public Camera MainCamera; // オルソグラフィック設定のカメラ

    [Header("--- Object References ---")]
    public Transform Obstacle; // 物体の回転と大きさ
    public MeshFilter ObstacleMeshFilter;
    public Mesh SphereMesh; 
    public Mesh CubeMesh;
    /// <summary>
    /// Built once in Start and assigned to the obstacle only when the shape slider reads 4.
    /// </summary>
    private Mesh airfoilMesh;

    /// <summary>
    /// Taken from the same GameObject in Start and used by every button listener.
    /// </summary>
    private FluidManager fluidManager;

    void Start()
    {
        fluidManager = GetComponent<FluidManager>();
        InitializeSliders();

        // 翼形メッシュをプログラムで生成する
        CreateAirfoilMesh();

        if (Button_PlayPause != null)
            Button_PlayPause.onClick.AddListener(() => fluidManager.ToggleSimulation());
        
        if (Button_Reset != null)
            Button_Reset.onClick.AddListener(() =>
            {
                // Stops the run before reinitializing, so the reset leaves the simulation stopped
                // in condition mode.
                fluidManager.StopAndEnterConditionMode();
                fluidManager.InitializeSimulation();
            });

        if (Button_Setting != null)
            Button_Setting.onClick.AddListener(() => fluidManager.StopAndEnterConditionMode());

        if (Button_Pressure != null)
            Button_Pressure.onClick.AddListener(() => fluidManager.TogglePressureMap());
        
        if (Button_Water != null)
            Button_Water.onClick.AddListener(() => fluidManager.SetPresetWater());

        if (Button_Air != null)
            Button_Air.onClick.AddListener(() => fluidManager.SetPresetAir());

        UpdateAllUI();
    }

    private void InitializeSliders()
    {
        // Whole numbers keep the int cast of the shape value in UpdateAllUI exact.
        if (Slider_ObjShape != null) Slider_ObjShape.wholeNumbers = true; // 形状をint化
        if (Slider_FluidParticles != null) Slider_FluidParticles.wholeNumbers = true; // 総粒子数をint化
        if (Slider_ObjRotate != null)
        {
            // The angle is negated in UpdateAllUI, so positive values turn the obstacle clockwise.
            Slider_ObjRotate.minValue = -180;
            Slider_ObjRotate.maxValue = 180;
        }

        // Every listener ignores the new value and re-runs the whole refresh.
        if (Slider_ObjShape != null) Slider_ObjShape.onValueChanged.AddListener((_) => UpdateAllUI());
        if (Slider_ObjDeform != null) Slider_ObjDeform.onValueChanged.AddListener((_) => UpdateAllUI());
        if (Slider_ObjRotate != null) Slider_ObjRotate.onValueChanged.AddListener((_) => UpdateAllUI());
        if (Slider_ObjSize != null) Slider_ObjSize.onValueChanged.AddListener((_) => UpdateAllUI());
        if (Slider_ObjFriction != null) Slider_ObjFriction.onValueChanged.AddListener((_) => UpdateAllUI());
        if (Slider_FluidSpeed != null) Slider_FluidSpeed.onValueChanged.AddListener((_) => UpdateAllUI());
        if (Slider_FluidViscosity != null) Slider_FluidViscosity.onValueChanged.AddListener((_) => UpdateAllUI());
        if (Slider_FluidDensity != null) Slider_FluidDensity.onValueChanged.AddListener((_) => UpdateAllUI());
        if (Slider_FluidParticles != null) Slider_FluidParticles.onValueChanged.AddListener((_) => UpdateAllUI());
        if (Slider_ScreenScale != null) Slider_ScreenScale.onValueChanged.AddListener((_) => UpdateAllUI());
        if (Slider_TimeStep != null) Slider_TimeStep.onValueChanged.AddListener((_) => UpdateAllUI());
    }

    public void UpdateUIState(bool isSimulating)
    {
        // シミュレーション開始・中にパラメータスライダー操作を制限する機能

        if (Slider_FluidParticles != null) Slider_FluidParticles.interactable = !isSimulating;
        if (Slider_ScreenScale != null) Slider_ScreenScale.interactable = !isSimulating;
        if (Slider_TimeStep != null) Slider_TimeStep.interactable = !isSimulating;

        if (Button_Water != null) Button_Water.interactable = !isSimulating;
        if (Button_Air != null) Button_Air.interactable = !isSimulating;
        // Enabled only while running, the opposite of the controls above, since it stops the run.
        if (Button_Setting != null) Button_Setting.interactable = isSimulating;

        if (Button_PlayPause != null)
        {
            // Looked up again on every call rather than cached.
            TextMeshProUGUI btnText = Button_PlayPause.GetComponentInChildren<TextMeshProUGUI>();
            if (btnText != null)
                btnText.text = isSimulating ? "停止" : "開始";
        }
    }

    public void UpdateAllUI()
    {
        // Only the shape slider stops the whole refresh. The lines below read the other sliders
        // whenever their label, Obstacle or MainCamera is assigned.
        if (Slider_ObjShape == null) return;
        int shapeInt = (int)Slider_ObjShape.value;
        // Values 3, 2 and 1 get their own names, and any other value, 0 or 4, is labelled 翼形.
        string shapeStr = shapeInt == 3 ? "ひし形" : (shapeInt == 2 ? "長方形" : (shapeInt == 1 ? "楕円" : "翼形"));
        if (Text_ObjShapeValue != null) Text_ObjShapeValue.text = "物体形状：" + shapeStr;
        if (Text_ObjDeformValue != null) Text_ObjDeformValue.text = "物体変形：" + Slider_ObjDeform.value.ToString("F2");
        if (Text_ObjRotateValue != null) Text_ObjRotateValue.text = "物体回転：" + Slider_ObjRotate.value.ToString("F0") + " °";
        if (Text_ObjSizeValue != null) Text_ObjSizeValue.text = "物体大きさ：" + Slider_ObjSize.value.ToString("F2") + " m";
        if (Text_ObjFrictionValue != null) Text_ObjFrictionValue.text = "表面摩擦：" + Slider_ObjFriction.value.ToString("F2");

        if (Text_FluidSpeedValue != null) Text_FluidSpeedValue.text = "流体速度：" + Slider_FluidSpeed.value.ToString("F1") + " m/s";
        if (Text_FluidViscosityValue != null) Text_FluidViscosityValue.text = "流体粘性：" + Slider_FluidViscosity.value.ToString("F3") + " Pa・s";
        if (Text_FluidDensityValue != null) Text_FluidDensityValue.text = "流体密度：" + Slider_FluidDensity.value.ToString("F2") + " g/cm3";
        if (Text_FluidParticlesValue != null) Text_FluidParticlesValue.text = "総粒子数：" + Slider_FluidParticles.value.ToString("F0");
        if (Text_ScreenScaleValue != null) Text_ScreenScaleValue.text = "画面スケール：" + Slider_ScreenScale.value.ToString("F1") + " m";
        if (Text_TimeStepValue != null) Text_TimeStepValue.text = "時間ステップ：" + Slider_TimeStep.value.ToString("F3") + " s";

        if (Obstacle != null)
        {
            float size = Slider_ObjSize.value;
            float deform = Slider_ObjDeform.value;
            // Deform stretches only the width, for example size 2 and deform 1.5 give a scale of
            // (3, 2, 1).
            Obstacle.localScale = new Vector3(size * deform, size, 1f);
            Obstacle.localRotation = Quaternion.Euler(0, 0, -Slider_ObjRotate.value);

            if (ObstacleMeshFilter != null)
            {
                // Value 4 uses the generated airfoil, 1 the sphere, and every other value,
                // including 2 and 3, the cube.
                if (shapeInt == 4)
                    ObstacleMeshFilter.mesh = airfoilMesh;
                else
                    ObstacleMeshFilter.mesh = (shapeInt == 1) ? SphereMesh : CubeMesh;

                // ひし形はメッシュをZ軸で45度回転させる
                float rotZ = (shapeInt == 3) ? 45f : 0f; // Unityでは反時計回りにプラス
                // Set on every refresh, so a shape other than 3 resets this rotation to 0.
                ObstacleMeshFilter.transform.localRotation = Quaternion.Euler(0f, 0f, rotZ);
            }
        }

        if (MainCamera != null)
        {
            // 画面スケールをオルソグラフィックカメラのサイズに反映させる
            MainCamera.orthographicSize = Slider_ScreenScale.value / 2f;
        }

        // Runs after the camera update because the bar also depends on the screen scale.
        UpdateScaleBar();
    }

    private void CreateAirfoilMesh()
    {
        airfoilMesh = new Mesh();
        int resolution = 100; // X軸方向に分割する細かさ
        // Upper-surface points fill indices 0 to resolution and lower-surface points fill the
        // second half. Each of the 100 gaps between stations becomes a quad of two triangles.
        Vector3[] vertices = new Vector3[(resolution + 1) * 2];
        int[] triangles = new int[resolution * 6];

        for (int i = 0; i <= resolution; i++)
        {
            // The chord runs from x = 0 at the leading edge to x = 1.
            float x = (float)i / resolution;
            
            // These are the NACA four-digit camber line and thickness polynomials. The camber
            // branches meet at x = 0.4, where both give 0.04. The thickness is 0 at x = 0 and
            // about 0.0021 at x = 1, so the surfaces meet at the nose and leave a tiny gap at the
            // tail.
            float yc = (x < 0.4f) ? 0.25f * (0.8f * x - x * x) : (1f / 9f) * (0.2f + 0.8f * x - x * x);
            float yt = 0.2969f * Mathf.Sqrt(x) - 0.126f * x - 0.3516f * x * x + 0.2843f * x * x * x - 0.1015f * x * x * x * x;

            // Camber and thickness are both divided by 0.172 and halved. The lower surface
            // subtracts the thickness that the upper surface adds.
            float y_upper = yc / 0.172f * 0.5f + yt / 0.172f * 0.5f;
            float y_lower = yc / 0.172f * 0.5f - yt / 0.172f * 0.5f;

            // Subtracting 0.5 centers the chord on the origin, from -0.5 to 0.5, so rotation and
            // scaling act about its middle.
            vertices[i] = new Vector3(x - 0.5f, y_upper, 0f);
            vertices[i + resolution + 1] = new Vector3(x - 0.5f, y_lower, 0f);

            if (i < resolution)
            {
                int v0 = i, v1 = i + 1;
                int v2 = i + resolution + 1, v3 = i + resolution + 2;

                // Each pair of upper points (v0, v1) and the lower points below them (v2, v3) form
                // the quad as (v0, v1, v2) and (v1, v3, v2).
                triangles[i * 6 + 0] = v0;
                triangles[i * 6 + 1] = v1;
                triangles[i * 6 + 2] = v2;
                triangles[i * 6 + 3] = v1;
                triangles[i * 6 + 4] = v3;
                triangles[i * 6 + 5] = v2;
            }
        }

        airfoilMesh.vertices = vertices;
        airfoilMesh.triangles = triangles;
        // Normals are rebuilt after the vertices and triangles are set, because they are derived
        // from both.
        airfoilMesh.RecalculateNormals(); // 法線を計算する
    }

    private void UpdateScaleBar()
    {
        if (ScaleBar_Line == null) return;

        // The visible height in meters equals the slider value, so 1080 divided by it gives the
        // width of one meter, for example 108 at a scale of 10.
        float pixelPerMeter = 1080f / Slider_ScreenScale.value;
        ScaleBar_Line.sizeDelta = new Vector2(pixelPerMeter, ScaleBar_Line.sizeDelta.y);
    }

    public void SetElapsedTime(float time)
    {
        if (Text_ElapsedTime != null)
        {
            // Three decimals match the time-step label.
            Text_ElapsedTime.text = "Time : " + time.ToString("F3") + " s";
        }
    }
}
