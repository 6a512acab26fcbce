/*
 * Lets the user drag the GameObject with a pointer and resize it through UIManager's object-size
 * slider. Mouse scroll or a two-finger pinch drives the resizing. Update skips input while the
 * pointer is over UI unless a drag is already under way, then runs movement and scaling in that
 * order. Both clamp against the camera's orthographic size so the object stays inside the vertical
 * view. Enhanced touch is turned on while the component is enabled so activeTouches is filled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using EnhancedTouch = UnityEngine.InputSystem.EnhancedTouch;

public class ObstacleController : MonoBehaviour
{
    [Header("Settings")]
    public float scaleSpeed = 0.05f;

    [Header("Touch Settings")]
    public float pinchSensitivity = 0.005f; 

    private Camera mainCamera;
    /// <summary>
    /// Set when a press lands on this object's collider and cleared on release or when a pinch
    /// starts; while true, input over UI is still handled.
    /// </summary>
    private bool isDragging = false;
    private Vector3 dragOffset; 
    private UIManager uiManager;

    // 두 손가락 배율 조절을 위한 변수
    private float initialPinchDist;
    private Vector2 touchStartPos;
    public float dragThreshold = 10f;

    void OnEnable() => EnhancedTouchSupport.Enable();
    void OnDisable() => EnhancedTouchSupport.Disable();

    void Start()
    {
        mainCamera = Camera.main;
        uiManager = FindAnyObjectByType<UIManager>();
    }

    void Update()
    {
        if (EventSystem.current != null)
        {
            if (Pointer.current != null)
            {
                // Touch pointers are queried with id 0 and the mouse with -1.
                int pointerId = (Pointer.current.device is Touchscreen) ? 0 : -1;
                if (EventSystem.current.IsPointerOverGameObject(pointerId)) 
          {
                    if (!isDragging) return;
                }
            }
        }

        HandleMovement();
        HandleScaling();
    }

    void HandleMovement()
    {
        var pointer = Pointer.current;
        if (pointer == null) return;

        Vector2 inputPos = pointer.position.ReadValue();
        bool isPressed = pointer.press.wasPressedThisFrame;
        bool isHeld = pointer.press.isPressed;
        bool isReleased = pointer.press.wasReleasedThisFrame;

        if (isPressed)
        {
            touchStartPos = inputPos;
            
            Vector3 worldMousePos = GetMouseWorldPosition(inputPos);
            
            // OverlapPoint returns one collider, so a drag starts only when that collider belongs
            // to this object.
            Collider2D hit = Physics2D.OverlapPoint(worldMousePos);

            if (hit != null && hit.transform == transform) 
            {
                isDragging = true;
                // Keeps the grab point under the cursor so the object does not jump to its pivot.
                dragOffset = transform.position - worldMousePos;
            }
        }

        if (isDragging && isHeld)
        {
            Vector3 planeCursor = GetMouseWorldPosition(inputPos) + dragOffset;
            
            // 카메라 vision 내에서 움직이도록
            float CamSize = mainCamera.orthographicSize;
            float maxSpawnFrac = CamSize * 0.1f;
            float buffer = new Vector2(transform.localScale.x, transform.localScale.y).magnitude * 0.5f;
            // Allowed y is 90% of the half view height minus half the scale diagonal: size 5 and
            // scale (2, 1) give 5 - 0.5 - 1.118 ≈ 3.38.
            float maxSpawnRange = CamSize - maxSpawnFrac - buffer;
            if (maxSpawnRange < 0) maxSpawnRange = 0;
            
            // Only y is clamped, and around world y 0 rather than the camera's y.
            planeCursor.y = Mathf.Clamp(planeCursor.y, -maxSpawnRange, +maxSpawnRange);

            transform.position = planeCursor;
        }

        if (isReleased) 
        {
            isDragging = false;
        }
    }

    void HandleScaling()
    {
        // 1. PC 마우스 스크롤 (축소/확대)
        var mouse = Mouse.current;
        if (mouse != null)
        {
            float scrollY = mouse.scroll.ReadValue().y;
            // A scroll reading of 120 with the default speed changes the size by 120 * 0.05 * 0.01
            // = 0.06.
            if (scrollY != 0) ApplyScaleToSlider(scrollY * scaleSpeed * 0.01f);
        }
        
        var activeTouches = EnhancedTouch.Touch.activeTouches;

        // 2. 모바일 두 손가락 핀치 줌 (휘발성 에러 방지 로직 사용)
        if (activeTouches.Count >= 2)
        {
            // [중요] 버퍼를 직접 가리키던 t1, t2 변수를 안전한 지역 변수로 복사(struct)해서 가져옵니다.
            EnhancedTouch.Touch touch0 = activeTouches[0];
            // Uses the first and last active touches, ignoring any in between.
            EnhancedTouch.Touch touch1 = activeTouches[activeTouches.Count - 1];

            isDragging = false; // 두 손가락 사용 중에는 드래그 해제

            // Resetting the baseline when the newer finger lands makes the first pinch frame
            // change nothing.
            if (touch1.phase == UnityEngine.InputSystem.TouchPhase.Began)
                initialPinchDist = Vector2.Distance(touch0.screenPosition, touch1.screenPosition);

            if (touch0.phase != UnityEngine.InputSystem.TouchPhase.Ended && touch1.phase != UnityEngine.InputSystem.TouchPhase.Ended)
            {
                float currentDist = Vector2.Distance(touch0.screenPosition, touch1.screenPosition);
                // 100 pixels of spread at the default sensitivity adds 0.5 to the size.
                float delta = (currentDist - initialPinchDist) * pinchSensitivity;
                ApplyScaleToSlider(delta);
                initialPinchDist = currentDist; // 기준 거리 갱신
            }
        }
    }

    /// <summary>
    /// The object's diagonal is size * sqrt(deform² + 1), and half of it must fit in the free
    /// vertical room. For example, size 5, y 1 and deform 1 give room 3.5 and a limit of 7 / 1.414
    /// ≈ 4.95; the slider maximum caps it further.
    /// </summary>
    void ApplyScaleToSlider(float delta)
    {
        if (uiManager != null && uiManager.Slider_ObjSize != null)
        {
            float CamSize = mainCamera.orthographicSize;
            float maxSpawnFrac = CamSize * 0.1f;
            float deformation = uiManager.Slider_ObjDeform.value;
            float objDistanceY = Mathf.Abs(transform.position.y); // 수직 단면 C(카메라 센터 - obj pivotPoint)
            float maxSpawnRange = CamSize - maxSpawnFrac - objDistanceY;
            if (maxSpawnRange < 0.01f) maxSpawnRange = 0.01f;
            float limitDiagonal = maxSpawnRange * 2f / Mathf.Sqrt(deformation * deformation + 1f);
            float newVal = uiManager.Slider_ObjSize.value + delta;
            newVal = Mathf.Clamp(newVal, uiManager.Slider_ObjSize.minValue, Mathf.Min(uiManager.Slider_ObjSize.maxValue, limitDiagonal));
            uiManager.Slider_ObjSize.value = newVal;
        }
    }

    Vector3 GetMouseWorldPosition(Vector2 screenPos)
    {
        // Same depth rule as FluidManager, mapping the screen point onto world z = 0.
        Vector3 mousePos = new Vector3(screenPos.x, screenPos.y, -mainCamera.transform.position.z); 
        return mainCamera.ScreenToWorldPoint(mousePos);
    }
}
