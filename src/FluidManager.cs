/*
 * Runs a 2D particle fluid on the GPU and draws it. InitializeSimulation lays particles out in a
 * staggered lattice and uploads them to particleBuffer. The lattice spans a region that starts
 * inletHideOffset left of the camera and then a bufferRatio margin further left. Each simulated
 * frame, Update sizes a uniform grid from the particle count and view area, and reallocates the
 * grid buffers when the cell count changes. It then sends parameters and dispatches seven kernels
 * in a fixed order: clear, build cell lists, transfer, divergence, 20 pressure passes, apply
 * pressure, move particles. Slider values from the UIManager on the same GameObject feed every
 * step. OnRenderObject draws the particles as points, and Update optionally feeds a pressure
 * heatmap to the background.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using TMPro;

public class FluidManager : MonoBehaviour
{
    #region Inspector
    
    [Header("--- References ---")]
    public ComputeShader fluidCompute; 
    public Material fluidRenderMat;   

    /// <summary>
    /// Fetched with GetComponent in Start, so UIManager must sit on this same GameObject; almost
    /// every method reads its sliders.
    /// </summary>
    private UIManager uiManager;

    [Header("--- Inflow Settings ---")]
    [Range(0.05f, 0.5f)] public float bufferRatio = 0.2f;

    [Header("--- View Settings ---")]
    [Range(0f, 5.0f)] public float inletHideOffset = 1.5f; // 유입구 숨김 오프셋

    [Header("--- Particle Appearance ---")]
    public Color particleColor = new Color(1f, 1f, 1f, 0.8f);
    public float particleSize = 0.04f;

    [Header("--- Heatmap Settings ---")]
    public MeshRenderer backgroundRenderer;

    #endregion

    #region Buffers
    /// <summary>
    /// Stride is four floats, matching ParticleData's two Vector2 fields; the layout must stay in
    /// step with the shader's _Particles struct.
    /// </summary>
    private ComputeBuffer particleBuffer;
    /// <summary>
    /// One int per grid cell; with particleNextBuffer (one int per particle) it forms the per-cell
    /// linked lists built by the BuildGrid kernel.
    /// </summary>
    private ComputeBuffer gridHeadBuffer;
    private ComputeBuffer particleNextBuffer;
    private ComputeBuffer gridVelocityBuffer;
    private ComputeBuffer gridVelocityOldBuffer;
    private ComputeBuffer gridWeightBuffer;
    private ComputeBuffer gridPressureBuffer;
    private ComputeBuffer gridDivergenceBuffer;
    /// <summary>
    /// Ping-pong partner of gridPressureBuffer; the two field references are swapped after every
    /// pressure pass.
    /// </summary>
    private ComputeBuffer gridPressureTempBuffer;
    #endregion

    #region Internal State
    /// <summary>
    /// Kernel indices looked up by name in InitializeSimulation and reused every frame.
    /// </summary>
    private int kernelClear;
    private int kernelBuild;
    private int kernelTransfer;
    private int kernelDiv;
    private int kernelPressure;
    private int kernelApply;
    private int kernelSim;

    /// <summary>
    /// Count the particle buffers were created with; ToggleSimulation compares it to the slider to
    /// decide whether to rebuild.
    /// </summary>
    private int particleCount;
    private int gridResX, gridResY;
    /// <summary>
    /// Lattice column count and spacing from InitializeSimulation, later passed to the shader as
    /// _Cols and _GridSpacing.
    /// </summary>
    private int cols;
    private float dx, dy;
    /// <summary>
    /// Sum of speed times dt over all simulated frames, reset to 0 on each initialization.
    /// </summary>
    private float totalFlowDistance;
    private float elapsedTime;

    private bool isSimulating;
    private bool showPressureMap;

    // 파티클 데이터 구조체
    struct ParticleData 
    { 
        public Vector2 position; 
        public Vector2 velocity; 
    }
    #endregion

    #region Lifecycle & Setup
    /// <summary>
    /// Builds the particles, then forces the paused state, hides the heatmap and puts the UI in its
    /// stopped state.
    /// </summary>
    void Start()
    {
        uiManager = GetComponent<UIManager>();
        InitializeSimulation();
        
        isSimulating = false;
        if (backgroundRenderer != null) backgroundRenderer.enabled = false;
        
        if (uiManager != null) uiManager.UpdateUIState(false);
    }

    /// <summary>
    /// Releases every buffer first, so repeated calls reallocate. If the UI or the particle slider
    /// is missing it returns with particleBuffer null, and Update and OnRenderObject then do
    /// nothing.
    /// </summary>
    public void InitializeSimulation()
    {
        ReleaseBuffers();
        elapsedTime = 0f;
        if (uiManager == null || uiManager.Slider_FluidParticles == null) return;

        // The slider value is truncated to an int.
        particleCount = (int)uiManager.Slider_FluidParticles.value;
        particleBuffer = new ComputeBuffer(particleCount, sizeof(float) * 4); 
        particleNextBuffer = new ComputeBuffer(particleCount, sizeof(int));
        totalFlowDistance = 0f;

        UpdateScreenBounds(out float simLeft, out float simRight, out float simTop, out float simBottom);
        
        float simViewLeftEdge = simLeft - inletHideOffset; // 왼쪽 유입구를 숨기기 위해 왼쪽 경계를 가상으로 확장
        float width = simRight - simViewLeftEdge;
        float height = simTop - simBottom;
        // Total horizontal span of the lattice, covering both the hidden margin and the extended
        // view width.
        float virtualWidth = width / (1f - bufferRatio);

        float aspect = virtualWidth / height;
        float hexRatio = 0.866f; 
        // 0.866 is about √3/2, the row height of a hexagonal packing. For example, 1000 particles
        // with aspect 2 give floor(sqrt(1000 / 2.309)) = 20 rows and ceil(1000 / 20) = 50 columns.
        int rows = Mathf.FloorToInt(Mathf.Sqrt(particleCount / (aspect / hexRatio)));
        cols = Mathf.CeilToInt((float)particleCount / rows);

        // Dividing by cols - 1 and rows - 1 puts the first and last column or row exactly on the
        // region's edges.
        dx = virtualWidth / (cols - 1);
        dy = height / (rows - 1);
        
        ParticleData[] data = new ParticleData[particleCount];
        float initialSpeed = uiManager.Slider_FluidSpeed.value;

        for (int i = 0; i < particleCount; i++)
        {
            // Particles fill row by row, so when cols * rows exceeds the count the top row is only
            // partly filled.
            int r = i / cols; 
            int c = i % cols;
            
            // Column 0 sits at the far left of the margin; the last column lands at
            // simViewLeftEdge + virtualWidth * (1 - bufferRatio), which equals simRight.
            float px = simViewLeftEdge - virtualWidth * bufferRatio + c * dx; 
            
            // Odd rows shift half a spacing right, giving the staggered hex pattern.
            if (r % 2 == 1) px += dx * 0.5f;

            data[i].position = new Vector2(px, simBottom + r * dy);
            // Every particle starts moving right at the current speed slider value.
            data[i].velocity = new Vector2(initialSpeed, 0f);
        }

        particleBuffer.SetData(data);

        kernelClear = fluidCompute.FindKernel("ClearGrid");
        kernelBuild = fluidCompute.FindKernel("BuildGrid");
        kernelTransfer = fluidCompute.FindKernel("TransferToGrid");
        kernelDiv = fluidCompute.FindKernel("CalculateDivergence");
        kernelPressure = fluidCompute.FindKernel("SolvePressure");
        kernelApply = fluidCompute.FindKernel("ApplyPressure");
        kernelSim = fluidCompute.FindKernel("CSMain");
    }

    /// <summary>
    /// Rebuilds only when starting and the particle slider has changed; changes made while running
    /// wait for the next start.
    /// </summary>
    public void ToggleSimulation()
    {
        if (!isSimulating && particleCount != (int)uiManager.Slider_FluidParticles.value)
        {
            InitializeSimulation();
        }

        isSimulating = !isSimulating;
        if (uiManager != null) uiManager.UpdateUIState(isSimulating);
    }

    /// <summary>
    /// Turning the map off hides it at once. Turning it on shows it from the next Update, and only
    /// once grid buffers exist, which needs at least one simulated frame since initialization.
    /// </summary>
    public void TogglePressureMap()
    {
        showPressureMap = !showPressureMap;
        if (!showPressureMap && backgroundRenderer != null) 
            backgroundRenderer.enabled = false;
    }
    #endregion

    #region Public Buttons Methods
    /// <summary>
    /// Only pauses; particles keep their positions and nothing is reallocated.
    /// </summary>
    public void StopAndEnterConditionMode()
    {
        isSimulating = false;
        if (uiManager != null) uiManager.UpdateUIState(false);
    }

    /// <summary>
    /// Only moves sliders. SetComputeParams reads them each simulated frame, so they apply without
    /// reinitializing; speed also sets the starting velocity at the next initialization.
    /// </summary>
    public void SetPresetWater() 
    {
        if (uiManager == null) return;
        uiManager.Slider_FluidDensity.value = 1.0f;
        uiManager.Slider_FluidViscosity.value = 0.5f;
        uiManager.Slider_FluidSpeed.value = 1.0f;
        uiManager.Slider_TimeStep.value = 0.01f;
    }

    public void SetPresetAir() 
    {
        if (uiManager == null) return;
        uiManager.Slider_FluidDensity.value = 0.1f;
        uiManager.Slider_FluidViscosity.value = 0.02f;
        uiManager.Slider_FluidSpeed.value = 2.5f;
        uiManager.Slider_TimeStep.value = 0.005f;
    }
    #endregion

    #region Main Update & Physics Loop
    /// <summary>
    /// Runs input, one simulation step when active, and render parameter updates. Render parameters
    /// are set even while paused, so particles stay drawn at their last positions.
    /// </summary>
    void Update()
    {
        // UI 참조가 없거나 버퍼가 아직 생성되지 않았다면 오류 방지를 위해 중단
        if (uiManager == null || particleBuffer == null) return;

        // 1. 입력 처리: UI 위가 아닐 때 마우스/터치 릴리즈 감지
        if (Pointer.current != null && Pointer.current.press.wasReleasedThisFrame) 
        {
            // This return ends the whole Update, so a release over UI also skips that frame's
            // simulation step and material updates.
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return;

            Vector2 screenPos = Pointer.current.position.ReadValue();
            // Depth -z of the camera places the point on the world plane z = 0 for a camera
            // looking along +z.
            Vector3 mPos = uiManager.MainCamera.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, -uiManager.MainCamera.transform.position.z));
            Collider2D hit = Physics2D.OverlapPoint(mPos);

            // Toggles when clicking empty space or a collider other than the obstacle, leaving
            // obstacle clicks to dragging. If Obstacle is null, any hit collider blocks the
            // toggle.
            if (hit == null || (uiManager.Obstacle != null && hit.transform != uiManager.Obstacle))
                ToggleSimulation();
        }

        // 2. 화면 경계 및 파라미터 계산 
        UpdateScreenBounds(out float sLeft, out float sRight, out float sTop, out float sBottom);

        if (isSimulating)
        {
            float simViewLeftEdge = sLeft - inletHideOffset; // 가상 유입구를 향해 왼쪽 경계를 확장

            // 가상 영역 기준으로 시뮬레이션 수행
            float width = sRight - simViewLeftEdge;
            float height = sTop - sBottom;
            // Recomputed every frame, so camera zoom or aspect changes take effect immediately.
            float virtualWidth = width / (1f - bufferRatio);

            float dt = uiManager.Slider_TimeStep.value;
            totalFlowDistance += uiManager.Slider_FluidSpeed.value * dt;
            elapsedTime += dt;
            uiManager.SetElapsedTime(elapsedTime);

            // Cell size is 1.6 times the square root of the area per particle, counting only the
            // share of particles outside the margin. For example, width 12, height 10, 1000
            // particles and ratio 0.2 give h ≈ 0.62, a 20 x 17 grid of 340 cells. The grid covers
            // only the extended view, not the margin.
            float h = Mathf.Sqrt(width * height / (particleCount * (1f - bufferRatio))) * 1.6f;	// 계산 정확도(커널 사이즈)
            gridResX = Mathf.CeilToInt(width / h);
            gridResY = Mathf.CeilToInt(height / h);
            // Max keeps the buffer size at least 1.
            int gridTotal = Mathf.Max(1, gridResX * gridResY);

            // Reallocates only when the cell count changes. A new resolution with the same product
            // reuses the existing buffers.
            if (gridHeadBuffer == null || gridHeadBuffer.count != gridTotal) 
                RebuildGridBuffers(gridTotal);

            // Must follow the grid resolution calculation, since it sends gridResX and gridResY.
            SetComputeParams(simViewLeftEdge, sRight, sTop, sBottom, virtualWidth, h);

            // 유체 시뮬레이션 파이프라인
            // 1. Grid 초기화: 분류용 공간 버퍼 및 압력 버퍼 리셋
            fluidCompute.SetBuffer(kernelClear, "_GridHeadBuffer", gridHeadBuffer);
            fluidCompute.SetBuffer(kernelClear, "_GridVelocityBuffer", gridVelocityBuffer);
            fluidCompute.SetBuffer(kernelClear, "_GridVelocityOldBuffer", gridVelocityOldBuffer);
            fluidCompute.SetBuffer(kernelClear, "_GridWeightBuffer", gridWeightBuffer);
            fluidCompute.SetBuffer(kernelClear, "_GridPressureBuffer", gridPressureBuffer);
            fluidCompute.SetBuffer(kernelClear, "_GridDivergenceBuffer", gridDivergenceBuffer);
            fluidCompute.SetBuffer(kernelClear, "_GridPressureTempBuffer", gridPressureTempBuffer);
            // Thread groups are rounded up to cover every cell, assuming 64 threads per group; for
            // example, 340 cells give 6 groups.
            fluidCompute.Dispatch(kernelClear, Mathf.CeilToInt(gridTotal / 64f), 1, 1);
            
            // 2. 분류 (Spatial Hashing): 파티클들을 그리드 셀에 할당 및 연결 리스트 빌드
            fluidCompute.SetBuffer(kernelBuild, "_Particles", particleBuffer);
            fluidCompute.SetBuffer(kernelBuild, "_GridHeadBuffer", gridHeadBuffer);
            fluidCompute.SetBuffer(kernelBuild, "_ParticleNextBuffer", particleNextBuffer);
            // One thread per particle rather than per cell.
            fluidCompute.Dispatch(kernelBuild, Mathf.CeilToInt(particleCount / 64f), 1, 1);
            
            // 3. 전달: 셀 분류와 별도로 파티클 속도를 그리드로 전달
            fluidCompute.SetBuffer(kernelTransfer, "_Particles", particleBuffer);
            fluidCompute.SetBuffer(kernelTransfer, "_GridHeadBuffer", gridHeadBuffer);
            fluidCompute.SetBuffer(kernelTransfer, "_ParticleNextBuffer", particleNextBuffer);
            fluidCompute.SetBuffer(kernelTransfer, "_GridVelocityBuffer", gridVelocityBuffer);
            fluidCompute.SetBuffer(kernelTransfer, "_GridVelocityOldBuffer", gridVelocityOldBuffer); 
            fluidCompute.SetBuffer(kernelTransfer, "_GridWeightBuffer", gridWeightBuffer);
            // Reads the head and next lists, so it must run after the build dispatch.
            fluidCompute.Dispatch(kernelTransfer, Mathf.CeilToInt(gridTotal / 64f), 1, 1);

            // 4. 압력 산출: 발산(Divergence) 계산 -> 압력(Pressure) 반복 연산 -> 압력 적용
            fluidCompute.SetBuffer(kernelDiv, "_GridVelocityBuffer", gridVelocityBuffer);
            fluidCompute.SetBuffer(kernelDiv, "_GridDivergenceBuffer", gridDivergenceBuffer);
            fluidCompute.Dispatch(kernelDiv, Mathf.CeilToInt(gridTotal / 64f), 1, 1);

            // A fixed 20 passes, with buffers rebound every pass because the swap changes which
            // object each field refers to.
            for (int i = 0; i < 20; i++) 
            { 
                fluidCompute.SetBuffer(kernelPressure, "_GridPressureBuffer", gridPressureBuffer);
                fluidCompute.SetBuffer(kernelPressure, "_GridPressureTempBuffer", gridPressureTempBuffer);
                fluidCompute.SetBuffer(kernelPressure, "_GridDivergenceBuffer", gridDivergenceBuffer);
                fluidCompute.Dispatch(kernelPressure, Mathf.CeilToInt(gridTotal / 64f), 1, 1);
                
                // 버퍼 스와핑 (SWAP)
                ComputeBuffer temp = gridPressureBuffer;
                gridPressureBuffer = gridPressureTempBuffer;
                // After the swap gridPressureBuffer names the latest result, so the apply step and
                // the heatmap read the final pass.
                gridPressureTempBuffer = temp;
            }

            fluidCompute.SetBuffer(kernelApply, "_GridPressureBuffer", gridPressureBuffer);
            fluidCompute.SetBuffer(kernelApply, "_GridVelocityBuffer", gridVelocityBuffer);
            fluidCompute.Dispatch(kernelApply, Mathf.CeilToInt(gridTotal / 64f), 1, 1);

            // 5. 입자 업데이트: 그리드 속도를 입자에 반영하고 이동
            fluidCompute.SetBuffer(kernelSim, "_Particles", particleBuffer);
            fluidCompute.SetBuffer(kernelSim, "_GridHeadBuffer", gridHeadBuffer);
            fluidCompute.SetBuffer(kernelSim, "_ParticleNextBuffer", particleNextBuffer); 
            fluidCompute.SetBuffer(kernelSim, "_GridVelocityBuffer", gridVelocityBuffer); 
            fluidCompute.SetBuffer(kernelSim, "_GridVelocityOldBuffer", gridVelocityOldBuffer); 
            fluidCompute.SetBuffer(kernelSim, "_GridWeightBuffer", gridWeightBuffer);
            fluidCompute.Dispatch(kernelSim, Mathf.CeilToInt(particleCount / 64f), 1, 1);
        }

        fluidRenderMat.SetBuffer("_Particles", particleBuffer);
        fluidRenderMat.SetFloat("_ParticleSize", particleSize);
        fluidRenderMat.SetColor("_ParticleColor", particleColor);
        // View bounds are the plain camera rectangle, while the simulation and heatmap use the
        // left-extended one.
        fluidRenderMat.SetVector("_ViewBounds", new Vector4(sLeft, sRight, sTop, sBottom));

        if (backgroundRenderer != null)
        {
            bool shouldShow = showPressureMap && gridPressureBuffer != null;
            backgroundRenderer.enabled = shouldShow;
            if (shouldShow)
            {
                // sharedMaterial edits the material asset shared by every renderer that uses it.
                Material mat = backgroundRenderer.sharedMaterial;
                mat.SetBuffer("_PressureBuffer", gridPressureBuffer);
                mat.SetInt("_GridResX", gridResX);
                mat.SetInt("_GridResY", gridResY);
                
                // 배경 히트맵 셰이더에도 시뮬레이션과 같은 확장 경계를 전달
                float simLeft = sLeft - inletHideOffset;
                // Uses the same left edge as the grid so heatmap cells line up with simulation
                // cells.
                mat.SetVector("_Bounds", new Vector4(simLeft, sRight, sTop, sBottom));
            }
        }
    }

    /// <summary>
    /// Values set on the ComputeShader apply to all of its kernels; this runs once per simulated
    /// frame.
    /// </summary>
    private void SetComputeParams(float simLeft, float camRight, float camTop, float camBottom, float virtualWidth, float h)
{
    fluidCompute.SetFloat("_DeltaTime", uiManager.Slider_TimeStep.value);
    fluidCompute.SetFloat("_FlowSpeed", uiManager.Slider_FluidSpeed.value);
    fluidCompute.SetFloat("_TotalFlowDistance", totalFlowDistance);
    fluidCompute.SetFloat("_VirtualWidth", virtualWidth);
    fluidCompute.SetVector("_Bounds", new Vector4(simLeft, camRight, camTop, camBottom)); 
    fluidCompute.SetInt("_ParticleCount", particleCount);
    // Viscosity over density, clamped to 0..1: the water preset gives 0.5 / 1 = 0.5 and the air
    // preset 0.02 / 0.1 = 0.2.
    fluidCompute.SetFloat("_Viscosity", Mathf.Clamp01(uiManager.Slider_FluidViscosity.value / uiManager.Slider_FluidDensity.value));
    fluidCompute.SetFloat("_SmoothingLength", h);
    fluidCompute.SetInt("_GridResX", gridResX);
    fluidCompute.SetInt("_GridResY", gridResY);
    fluidCompute.SetInt("_Cols", cols);
    fluidCompute.SetVector("_GridSpacing", new Vector2(dx, dy));

    // Without an obstacle none of the _Obj values are sent this frame.
    if (uiManager.Obstacle != null)
    {
        float objSize = uiManager.Slider_ObjSize.value;
        float deformation = uiManager.Slider_ObjDeform.value;
        
        fluidCompute.SetVector("_ObjPos", uiManager.Obstacle.position);
        // Deformation stretches only x: size 2 with deformation 1.5 gives a scale of (3, 2).
        fluidCompute.SetVector("_ObjScale", new Vector2(objSize * deformation, objSize));
        // The slider's degrees are negated and converted to radians.
        fluidCompute.SetFloat("_ObjRotation", -uiManager.Slider_ObjRotate.value * Mathf.Deg2Rad);
        fluidCompute.SetInt("_ObjShape", Mathf.RoundToInt(uiManager.Slider_ObjShape.value));
        fluidCompute.SetFloat("_ObjFriction", uiManager.Slider_ObjFriction.value);
    }
}

    /// <summary>
    /// Releases the old grid buffers before allocating, so sizes always match gridTotal; velocity
    /// cells hold two floats, the rest one value.
    /// </summary>
    private void RebuildGridBuffers(int gridTotal)
    {
        ReleaseGridBuffers();
        gridHeadBuffer = new ComputeBuffer(gridTotal, sizeof(int));
        gridVelocityBuffer = new ComputeBuffer(gridTotal, sizeof(float) * 2);
        gridVelocityOldBuffer = new ComputeBuffer(gridTotal, sizeof(float) * 2);
        gridWeightBuffer = new ComputeBuffer(gridTotal, sizeof(float));
        gridPressureBuffer = new ComputeBuffer(gridTotal, sizeof(float));
        gridDivergenceBuffer = new ComputeBuffer(gridTotal, sizeof(float)); 
        gridPressureTempBuffer = new ComputeBuffer(gridTotal, sizeof(float)); 

        if (backgroundRenderer != null)
            backgroundRenderer.sharedMaterial.SetBuffer("_PressureBuffer", gridPressureBuffer);
    }

    /// <summary>
    /// Nulling after release lets the null checks in Update see that the buffers are gone.
    /// </summary>
    private void ReleaseGridBuffers()
    {
        gridHeadBuffer?.Release(); gridVelocityBuffer?.Release(); gridVelocityOldBuffer?.Release();
        gridWeightBuffer?.Release(); gridPressureBuffer?.Release(); gridDivergenceBuffer?.Release();
        gridPressureTempBuffer?.Release();
        gridHeadBuffer = gridVelocityBuffer = gridVelocityOldBuffer = gridWeightBuffer = 
        gridPressureBuffer = gridDivergenceBuffer = gridPressureTempBuffer = null;
    }

    /// <summary>
    /// Used by InitializeSimulation and OnDestroy.
    /// </summary>
    private void ReleaseBuffers()
    {
        particleBuffer?.Release(); particleNextBuffer?.Release();
        ReleaseGridBuffers();
        particleBuffer = particleNextBuffer = null;
    }

    /// <summary>
    /// Draws particleCount points with pass 0 of the particle material, every frame, even while
    /// paused.
    /// </summary>
    void OnRenderObject() 
    {
        if (particleBuffer == null) return;
        fluidRenderMat.SetPass(0);
        Graphics.DrawProceduralNow(MeshTopology.Points, particleCount, 1);
    }

    /// <summary>
    /// Assumes an orthographic camera: half width is orthographicSize * aspect, so size 5 at 16:9
    /// gives about 8.89.
    /// </summary>
    private void UpdateScreenBounds(out float left, out float right, out float top, out float bottom)
    {
        Vector3 camPos = uiManager.MainCamera.transform.position;
        float halfHeight = uiManager.MainCamera.orthographicSize;
        top = camPos.y + halfHeight;
        bottom = camPos.y - halfHeight;
        left = camPos.x - halfHeight * uiManager.MainCamera.aspect;
        right = camPos.x + halfHeight * uiManager.MainCamera.aspect;
    }

    void OnDestroy() => ReleaseBuffers();
    #endregion
}
