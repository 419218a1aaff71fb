// Stand-in for the Unity engine (UnityEngine.dll). No engine runs here: objects live in memory,
// nothing is rendered, and the host drives the frames with PlayerLoop.RunFrame, pressing keys and
// buttons through Input for one frame at a time. Only the members that the plug-in uses are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps Unity objects in memory and drives them by hand. Each GameObject is added to a static
    /// list, which the Find methods and PlayerLoop.RunFrame search for active objects. RunFrame
    /// advances Time, sends Update and then OnGUI by reflection, and clears the labels and the
    /// pressed keys, so Input and GUI.Button answer only in the one frame after the host sets them.
    /// </summary>
    public class Object
    {
        // Every GameObject made so far; the Find methods look through the active ones.
        internal static readonly List<GameObject> All = new List<GameObject>();

        private bool _destroyed;

        public virtual string name { get; set; }

        public HideFlags hideFlags { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        public static bool operator ==(Object x, Object y)
        {
            return IsNull(x) || IsNull(y) ? IsNull(x) && IsNull(y) : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o._destroyed;
        }

        // A destroyed GameObject takes its components with it, as when its scene unloads.
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here, while Unity delays it until the end of the
            // current frame.
            obj._destroyed = true;
            if (!(obj is GameObject))
                return;
            GameObject gameObject = (GameObject)obj;
            All.Remove(gameObject);
            foreach (Component component in gameObject.components)
                component._destroyed = true;
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static Object FindObjectOfType(Type type)
        {
            Object[] found = FindObjectsOfType(type);
            return found.Length == 0 ? null : found[0];
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            for (int i = 0; i < All.Count; i++)
            {
                if (!All[i].activeInHierarchy)
                    continue;
                foreach (Component component in All[i].components)
                {
                    if (type.IsInstanceOfType(component))
                        found.Add(component);
                }
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        // As in Unity, a RectTransform among the given components takes the place of the Transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Only a RectTransform among the listed types has any effect in this stub; Unity adds
            // a component of each listed type.
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            All.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf { get { return _active; } }

        public bool activeInHierarchy { get { return _active; } }

        // Awake runs when a component is added to an active object, else when the object is activated.
        public void SetActive(bool value)
        {
            _active = value;
            for (int i = 0; value && i < components.Count; i++)
            {
                MonoBehaviour behaviour = components[i] as MonoBehaviour;
                if (behaviour != null)
                    behaviour.AwakeOnce();
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null && _active)
                behaviour.AwakeOnce();
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T)
                    return (T)component;
            }
            return null;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
    }

    public class MonoBehaviour : Component
    {
        private bool _awake;

        internal void AwakeOnce()
        {
            if (_awake)
                return;
            _awake = true;
            SendMessage("Awake");
        }

        // Calls a message method such as Update by name, as the engine does, when the type has it.
        internal void SendMessage(string methodName, params object[] args)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
                method.Invoke(this, args);
        }

        // Runs the routine, and each routine it yields, to its end at once.
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                IEnumerator inner = routine.Current as IEnumerator;
                if (inner != null)
                    StartCoroutine(inner);
            }
        }
    }

    // Stand-in only: the host's call that runs one frame of Unity's player loop.
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            CallOnActive("Update");
            GUI.labels.Clear();
            // OnGUI runs once a frame here, while Unity may call it several times per frame, once
            // for each GUI event.
            CallOnActive("OnGUI");
            Input.pressed.Clear();
        }

        private static void CallOnActive(string methodName)
        {
            foreach (Object found in Object.FindObjectsOfType(typeof(MonoBehaviour)))
            {
                MonoBehaviour behaviour = (MonoBehaviour)found;
                if (behaviour.gameObject.activeInHierarchy)
                    behaviour.SendMessage(methodName);
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }

        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920×1080 screen, unlike Unity, which reports the current window size.
        /// </summary>
        public static int width { get { return 1920; } }

        public static int height { get { return 1080; } }
    }

    public static class Input
    {
        // Keys and mouse buttons that the host pressed for the next frame; they are released after it.
        public static readonly List<KeyCode> pressed = new List<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        public static bool anyKey { get { return pressed.Count > 0; } }

        public static bool anyKeyDown { get { return pressed.Count > 0; } }

        public static bool GetKeyDown(KeyCode key)
        {
            return pressed.Contains(key);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return pressed.Contains(KeyCode.Mouse0 + button);
        }
    }

    public enum KeyCode
    {
        Space,
        Alpha1,
        Alpha2,
        Alpha3,
        Alpha4,
        Alpha5,
        Keypad1,
        Keypad2,
        Keypad3,
        Keypad4,
        Keypad5,
        Mouse0,
        Mouse1,
        Mouse2
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;

        /// <summary>
        /// Settable here for the host; in Unity the property is read-only.
        /// </summary>
        public static bool isFocused { get; set; } = true;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceivedThreaded;
            if (handler != null)
                handler(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Write(message, LogType.Log);
        }

        public static void LogError(object message)
        {
            Write(message, LogType.Error);
        }

        private static void Write(object message, LogType type)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine(text);
            Application.RaiseLog(text, Environment.StackTrace, type);
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return new Vector3(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t), Mathf.Lerp(a.z, b.z, t));
        }

        public static bool operator ==(Vector3 lhs, Vector3 rhs)
        {
            // Compares each coordinate exactly; Unity's Vector3 == counts vectors closer than
            // about 1e-5 as equal.
            return lhs.x == rhs.x && lhs.y == rhs.y && lhs.z == rhs.z;
        }

        public static bool operator !=(Vector3 lhs, Vector3 rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object other)
        {
            return other is Vector3 && this == (Vector3)other;
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode();
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Lerp(float a, float b, float t)
        {
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            return a + (b - a) * t;
        }

        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class RectOffset
    {
        /// <summary>
        /// The offsets are dropped here; Unity's RectOffset keeps them as left, right, top and
        /// bottom.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }

    public enum HideFlags
    {
        HideAndDontSave
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum TextAnchor
    {
        MiddleCenter
    }

    public enum FontStyle
    {
        Bold
    }

    // Nothing is drawn here, so a texture keeps no pixels.
    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public GUIStyleState onHover = new GUIStyleState();
        public GUIStyleState onActive = new GUIStyleState();
        public GUIStyleState onFocused = new GUIStyleState();
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public RectOffset border;
        public RectOffset padding;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            // Copies only these four settings; Unity's copy constructor copies the whole style,
            // including its states, border and padding.
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle box = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent();
    }

    public static class GUI
    {
        // Stand-in only: the texts that Label drew in the current OnGUI pass, for the host to read.
        public static readonly List<string> labels = new List<string>();

        public static int depth;
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static Color contentColor = Color.white;
        public static GUISkin skin = new GUISkin();

        // Nothing is drawn here.
        public static void DrawTexture(Rect position, Texture2D image)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            labels.Add(text);
        }

        // True when the host clicked inside the rect this frame. GUI rects count y from the top of
        // the screen, the mouse from the bottom.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Vector3 mouse = Input.mousePosition;
            float y = Screen.height - mouse.y;
            // Fires on the frame of the mouse press; Unity's GUI.Button returns true when the
            // button is released over the rect.
            return Input.GetMouseButtonDown(0) && mouse.x >= position.x && mouse.x < position.x + position.width &&
                   y >= position.y && y < position.y + position.height;
        }
    }
}
