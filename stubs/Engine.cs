// Stands in for the Unity engine: the live scene, the player loop, the maths types and a plain
// renderer that records what it is given and draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static T FindAnyObjectByType<T>() where T : Object =>
            PlayerLoop.Components().OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            PlayerLoop.scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            // Only OnEnable is sent; Unity calls Awake first, and this stub never sends Awake.
            if (component is MonoBehaviour behaviour) PlayerLoop.Send(behaviour, "OnEnable");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() =>
            GetComponent<T>() is T own ? own
            : transform.children.Select(c => c.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
    }

    public class MonoBehaviour : Component { }
    public class ScriptableObject : Object { }
    public class Texture2D : Object { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        /// <summary>
        /// A plain field: a child's position neither follows its parent nor changes when parented,
        /// unlike Unity, where world position derives from the parent chain.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Quaternion localRotation;

        public Transform parent
        {
            get => parentTransform;
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    // The player loop as Unity runs it, calling each behaviour's private messages by name.
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();

        internal static IEnumerable<Component> Components() => scene.SelectMany(o => o.components);
        static List<MonoBehaviour> Behaviours() => Components().OfType<MonoBehaviour>().ToList();

        internal static void Send(MonoBehaviour behaviour, string message) =>
            behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);

        public static void Frame()
        {
            var behaviours = Behaviours();
            foreach (var b in behaviours) if (started.Add(b)) Send(b, "Start");
            foreach (var b in behaviours) Send(b, "Update");
            foreach (var b in behaviours) Send(b, "OnRenderObject");
        }

        // Ends the scene: every behaviour is disabled and destroyed, and the next scene starts empty.
        public static void Quit()
        {
            foreach (var b in Behaviours()) { Send(b, "OnDisable"); Send(b, "OnDestroy"); }
            scene.Clear();
            started.Clear();
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Assignable here; Unity's Screen.width and height are read-only.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public class Camera : Component
    {
        public float orthographicSize = 5f;
        public float aspect => (float)Screen.width / Screen.height;
        /// <summary>
        /// The first camera in the scene, unlike Unity, which looks for the MainCamera tag.
        /// </summary>
        public static Camera main => FindAnyObjectByType<Camera>();

        // An orthographic camera over the whole screen; z is the distance in front of it.
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            // The camera's rotation is ignored, unlike Unity.
            Vector3 c = transform.position;
            return new Vector3(c.x + (p.x / Screen.width - 0.5f) * 2f * orthographicSize * aspect,
                c.y + (p.y / Screen.height - 0.5f) * 2f * orthographicSize, c.z + p.z);
        }
    }

    public abstract class Collider2D : Component
    {
        public abstract bool OverlapPoint(Vector2 point);
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = new Vector2(1f, 1f);

        public override bool OverlapPoint(Vector2 point)
        {
            float a = -transform.localRotation.eulerAngles.z * Mathf.Deg2Rad;
            float dx = point.x - transform.position.x, dy = point.y - transform.position.y;
            float x = (dx * MathF.Cos(a) - dy * MathF.Sin(a)) / transform.localScale.x;
            float y = (dx * MathF.Sin(a) + dy * MathF.Cos(a)) / transform.localScale.y;
            return Math.Abs(x) <= size.x / 2f && Math.Abs(y) <= size.y / 2f;
        }
    }

    public static class Physics2D
    {
        public static Collider2D OverlapPoint(Vector2 point) =>
            PlayerLoop.Components().OfType<Collider2D>().FirstOrDefault(c => c.OverlapPoint(point));
    }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        public int[] triangles;

        // Normals only light the mesh, and the stand-in renderer draws nothing.
        public void RecalculateNormals() { }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class MeshRenderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader, unlike Unity, which returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    // Keeps what it is given and hands it back.
    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) => name = shader.name;

        public void SetBuffer(string key, ComputeBuffer value) => values[key] = value;
        public void SetFloat(string key, float value) => values[key] = value;
        public void SetInt(string key, int value) => values[key] = value;
        public void SetColor(string key, Color value) => values[key] = value;
        public void SetVector(string key, Vector4 value) => values[key] = value;
        public ComputeBuffer GetBuffer(string key) => (ComputeBuffer)values.GetValueOrDefault(key);
        public float GetFloat(string key) => (float)values[key];
        public int GetInt(string key) => (int)values[key];
        public Color GetColor(string key) => (Color)values[key];
        public Vector4 GetVector(string key) => (Vector4)values[key];

        public bool SetPass(int pass)
        {
            // The pass index is ignored and the call always succeeds; it only records this
            // material for the next draw.
            Graphics.pass = this;
            return true;
        }
    }

    public enum MeshTopology { Triangles, Quads, Lines, LineStrip, Points }

    public static class Graphics
    {
        internal static Material pass;
        public static (Material material, MeshTopology topology, int count) lastDraw;

        /// <summary>
        /// Draws nothing, unlike Unity; it keeps the pass material and vertex count times instance
        /// count in lastDraw.
        /// </summary>
        public static void DrawProceduralNow(MeshTopology topology, int vertexCount, int instanceCount = 1) =>
            lastDraw = (pass, topology, vertexCount * instanceCount);
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    // Only turns about z occur, so the angles themselves are kept.
    public struct Quaternion
    {
        /// <summary>
        /// Angles stay as given, unlike Unity's eulerAngles, which come back in 0..360, so a turn
        /// of −90 reads −90 here.
        /// </summary>
        public Vector3 eulerAngles;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static float Distance(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y).magnitude;
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector4(Vector2 v) => new Vector4(v.x, v.y, 0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }
}
