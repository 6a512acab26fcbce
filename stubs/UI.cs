// Stands in for Unity's UI packages: UnityEngine.UI, UnityEngine.Events, TMPro and UnityEngine.EventSystems.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        event Action listeners;
        public void AddListener(Action call) => listeners += call;
        public void Invoke() => listeners?.Invoke();
    }

    public class UnityEvent<T0>
    {
        event Action<T0> listeners;
        public void AddListener(Action<T0> call) => listeners += call;
        public void Invoke(T0 arg) => listeners?.Invoke(arg);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Slider : Selectable
    {
        float current, min, max = 1f;
        bool whole;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        public float minValue { get => min; set { min = value; Set(current); } }
        public float maxValue { get => max; set { max = value; Set(current); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(current); } }
        public float value { get => current; set => Set(value); }

        void Set(float input)
        {
            float next = Mathf.Clamp(input, min, max);
            if (whole) next = MathF.Round(next);
            if (next == current) return;
            current = next;
            onValueChanged.Invoke(current);
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component
    {
        public string text = "";
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        // The screen rectangles, in pixels, that the scene's UI covers.
        public readonly List<Rect> uiRects = new List<Rect>();

        void OnEnable() => current = this;

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        public bool IsPointerOverGameObject(int pointerId)
        {
            Pointer pointer = pointerId < 0 ? Mouse.current : Touchscreen.current;
            // Tests the pointer's position against the fixed uiRects instead of raycasting UI
            // elements as Unity does; any id of 0 or more reads the touchscreen's single position.
            return pointer != null && uiRects.Exists(r => r.Contains(pointer.position.ReadValue()));
        }
    }
}
