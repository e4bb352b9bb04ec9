// Stand-in for Unity's engine (UnityEngine), which can't be had here: only the members that src/
// and the example call, written from those callers, plus the frame loop that the example drives
// in the engine's place. Nothing is rendered; the GUI records what it draws as lines of text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Supplies the vectors, input, GUI and objects that the frame loop in PlayerLoop works on.
    /// Creating a GameObject puts it in PlayerLoop.Scene. Each RunFrame advances Time, calls Start
    /// once and then Update on each MonoBehaviour still attached to an object in Scene, resumes due
    /// coroutines, clears GUI.Screen and calls OnGUI, then clears the one-frame input and GUI.Click
    /// and GUI.Typed. Message methods are found by name through reflection. Destroy takes an object
    /// out of Scene and calls OnDestroy on its components; DestroyScene does this for all of them
    /// and resets the loop.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        // A vector too short to have a direction normalizes to zero.
        public Vector2 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 ClampMagnitude(Vector2 v, float max) => v.magnitude > max ? v.normalized * max : v;

        // Unsigned angle in degrees.
        public static float Angle(Vector2 a, Vector2 b)
        {
            float d = a.magnitude * b.magnitude;
            return d < 1e-10f ? 0f : MathF.Acos(Math.Clamp((a.x * b.x + a.y * b.y) / d, -1f, 1f)) * 180f / MathF.PI;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        public static Vector2 operator /(Vector2 a, float f) => new Vector2(a.x / f, a.y / f);
        /// <summary>
        /// Compares exactly, unlike Unity, whose Vector2 equality treats vectors within a tiny
        /// distance of each other as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        // Steps toward target by at most maxDelta, never past it.
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta)
        {
            var d = target - current;
            float m = d.magnitude;
            return m <= maxDelta || m == 0f ? target : current + d * (maxDelta / m);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // The shortest rotation that turns from into to; opposite vectors turn half way about z.
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            float w = from.magnitude * to.magnitude + from.x * to.x + from.y * to.y + from.z * to.z;
            if (w < 1e-6f) return new Quaternion(0f, 0f, 1f, 0f);
            var q = new Quaternion(from.y * to.z - from.z * to.y, from.z * to.x - from.x * to.z, from.x * to.y - from.y * to.x, w);
            float n = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public override string ToString() => $"RGBA({r:F2}, {g:F2}, {b:F2}, {a:F2})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Round(float f) => MathF.Round(f);
    }

    public static class Random
    {
        static readonly System.Random Rng = new System.Random();
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);

        // A uniform point in the unit disc.
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, 2f * MathF.PI), radius = MathF.Sqrt(Range(0f, 1f));
                return new Vector2(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
            }
        }
    }

    // Play time advances a fixed frame a frame, so runs are repeatable; only the realtime clock is real.
    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float deltaTime => 1f / 60f;
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        internal static void Advance() => time += deltaTime;
    }

    public enum KeyCode { A, D, S, W, Space }

    // The example sets this state in the player's place; presses last one frame.
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool MouseDown;
        public static Vector3 mousePosition;

        /// <summary>
        /// Any axis name other than "Horizontal" reads W and S here, unlike Unity, which throws for
        /// an axis that is not set up.
        /// </summary>
        public static float GetAxisRaw(string axis) => axis == "Horizontal"
            ? (Held.Contains(KeyCode.D) ? 1f : 0f) - (Held.Contains(KeyCode.A) ? 1f : 0f)
            : (Held.Contains(KeyCode.W) ? 1f : 0f) - (Held.Contains(KeyCode.S) ? 1f : 0f);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool GetMouseButtonDown(int button) => button == 0 && MouseDown;
    }

    public static class GUI
    {
        public static bool enabled = true;
        // What the host clicks or types for the next frame, and the lines drawn in the last one.
        public static string Click, Typed;
        public static readonly List<string> Screen = new List<string>();
    }

    public class GUILayoutOption { }

    public static class GUILayout
    {
        public static void BeginArea(Rect area) { }
        public static void EndArea() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Screen.Add(text);

        // A click goes to the first button whose label starts with it; a disabled one takes it and does nothing.
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Screen.Add("[" + text + "]" + (GUI.enabled ? "" : " (disabled)"));
            if (GUI.Click == null || !text.StartsWith(GUI.Click, StringComparison.Ordinal)) return false;
            GUI.Click = null;
            return GUI.enabled;
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            if (GUI.Typed != null && GUI.enabled)
            {
                text = GUI.Typed.Length > maxLength ? GUI.Typed.Substring(0, maxLength) : GUI.Typed;
                GUI.Typed = null;
            }
            GUI.Screen.Add("field: " + text);
            return text;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public static class Application
    {
        public static string persistentDataPath =>
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gate0")).FullName;
        public static void Quit() => PlayerLoop.Quitting = true;
    }

    public class Object
    {
        public virtual string name { get; set; }

        // A clone gets fresh instances of the original's component types, so no two share a field.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The clone keeps the original's name and none of its component field values, unlike
            // Unity, which appends "(Clone)" and copies serialized fields; a clone's
            // SpriteRenderer colour, for example, starts white.
            var go = new GameObject(original.name);
            foreach (var c in original.Components)
                if (!(c is Transform)) go.Add(c.GetType());
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.transform.localScale = original.transform.localScale;
            return go;
        }

        /// <summary>
        /// Destroys at once, unlike Unity, which waits until the end of the frame; removing a
        /// component here calls no OnDestroy, and an object not in Scene, such as a prefab, is left
        /// alone.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component c) { c.gameObject.Components.Remove(c); return; }
            var go = (GameObject)obj;
            if (!PlayerLoop.Scene.Remove(go)) return;
            foreach (var component in go.Components.ToArray()) PlayerLoop.Call(component, "OnDestroy");
        }
    }

    public enum PrimitiveType { Quad }

    // A new GameObject is in the scene; the example takes prefabs out of it.
    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            PlayerLoop.Scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new() => (T)Add(typeof(T));

        internal Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components)
                if (c is T t) return t;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            go.AddComponent<Collider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
    }

    public class MonoBehaviour : Component
    {
        // Runs to the first yield now, like Unity; the frame loop resumes it when it is due.
        public void StartCoroutine(IEnumerator routine) => PlayerLoop.Step(this, routine);
    }

    public class WaitForSeconds
    {
        public readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class Camera : Component
    {
        public static Camera main => PlayerLoop.Scene.Find(go => go.tag == "MainCamera")?.GetComponent<Camera>();
        // Screen and world are one plane here, so a screen point is the world point.
        public Vector3 ScreenToWorldPoint(Vector3 position) => position;
    }

    public class Collider : Component { }

    public class Material
    {
        public Color color = Color.white;
    }

    public class Renderer : Component
    {
        Material _material;
        public Material material => _material ?? (_material = new Material());
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D
    {
        readonly int _width;
        readonly Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { _width = width; _pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;
        // Nothing to upload: there is no GPU here.
        public void Apply() { }
    }

    public class Sprite
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Rect, pivot and pixels per unit are ignored; Unity uses them to cut and place the
        /// sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    // The engine's frame loop, driven by the example in the Unity player's place.
    public static class PlayerLoop
    {
        public static readonly List<GameObject> Scene = new List<GameObject>();
        public static bool Quitting { get; internal set; }

        static readonly HashSet<Component> Started = new HashSet<Component>();
        static readonly List<(MonoBehaviour owner, IEnumerator routine, float due)> Routines = new List<(MonoBehaviour, IEnumerator, float)>();

        // Start once before the first Update, then Update, due coroutines and OnGUI, on every behaviour.
        public static void RunFrame()
        {
            Time.Advance();
            foreach (var b in Behaviours())
            {
                if (!Alive(b)) continue;
                if (Started.Add(b)) Call(b, "Start");
                Call(b, "Update");
            }
            var due = Routines.FindAll(r => r.due <= Time.time);
            Routines.RemoveAll(r => r.due <= Time.time);
            foreach (var r in due)
                if (Alive(r.owner)) Step(r.owner, r.routine);
            GUI.Screen.Clear();
            foreach (var b in Behaviours())
                if (Alive(b)) Call(b, "OnGUI");
            Input.Pressed.Clear();
            Input.MouseDown = false;
            GUI.Click = GUI.Typed = null;
        }

        // What quitting does: every object is destroyed, and the loop is ready for a new scene.
        public static void DestroyScene()
        {
            foreach (var go in Scene.ToArray()) Object.Destroy(go);
            Routines.Clear();
            Started.Clear();
            Quitting = false;
        }

        internal static void Step(MonoBehaviour owner, IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            float due = routine.Current is WaitForSeconds w ? Time.time + w.Seconds : Time.time;
            Routines.Add((owner, routine, due));
        }

        internal static void Call(Component c, string method) =>
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);

        static MonoBehaviour[] Behaviours() => Scene.SelectMany(go => go.Components.OfType<MonoBehaviour>()).ToArray();

        static bool Alive(Component c) => Scene.Contains(c.gameObject) && c.gameObject.Components.Contains(c);
    }
}
