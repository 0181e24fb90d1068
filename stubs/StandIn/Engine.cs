// Stand-in for the Unity engine core (UnityEngine): the object model, the lifecycle messages, a frame
// loop that the host drives, Time, Input, Screen, Cursor, the math types and RectTransform geometry.
// It renders nothing; it is a plain stand-in so the plugin's code runs outside the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
  public class Object {
    static int nextId;
    readonly int id = ++nextId;
    string objectName = "";
    internal bool destroyed;
    public virtual string name { get { return objectName; } set { objectName = value; } }
    public int GetInstanceID() { return id; }
    public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
    // A destroyed object compares equal to null, as in the engine.
    public static bool operator ==(Object a, Object b) { bool an = !a, bn = !b; return an || bn ? an && bn : ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) { return !(a == b); }
    public override bool Equals(object other) { return other is Object o ? this == o : other == null && !this; }
    public override int GetHashCode() { return id; }
    public static void Destroy(Object target) { Engine.QueueDestroy(target); }
    /// <summary>Components of type T on active GameObjects, in creation order.</summary>
    public static T[] FindObjectsOfType<T>() where T : Object {
      // Only components are searched, so FindObjectsOfType<GameObject>() gives an empty array in
      // this stub. Unity returns the active GameObjects.
      return Engine.objects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
    }
  }

  public class ScriptableObject : Object { }
  public sealed class Sprite : Object { }
  public sealed class Material : Object { }

  public sealed class GameObject : Object {
    internal readonly List<Component> components = new List<Component>();
    bool active = true;
    public Transform transform { get; private set; }
    public GameObject(string name, params Type[] types) {
      this.name = name;
      Engine.objects.Add(this);
      transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
      transform.gameObject = this;
      components.Add(transform);
      foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
    }
    public bool activeSelf { get { return active; } }
    public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
    public void SetActive(bool value) {
      if (value == active) return;
      bool before = activeInHierarchy;
      active = value;
      Engine.ActivationChanged(this, before);
    }
    public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
    public Component AddComponent(Type type) {
      // Attributes such as RequireComponent are ignored by this stub. Unity adds the required
      // components first.
      var component = (Component)Activator.CreateInstance(type, true);
      component.gameObject = this;
      components.Add(component);
      if (component is Behaviour behaviour) {
        Engine.behaviours.Add(behaviour);
        if (activeInHierarchy) Engine.Wake(behaviour);
      }
      return component;
    }
    public T GetComponent<T>() { return components.Where(c => c).OfType<T>().FirstOrDefault(); }
    public T[] GetComponents<T>() { return components.Where(c => c).OfType<T>().ToArray(); }
    public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
      var found = new List<T>();
      Collect(this, includeInactive, found);
      return found.ToArray();
    }
    static void Collect<T>(GameObject g, bool includeInactive, List<T> found) {
      if (!includeInactive && !g.activeInHierarchy) return;
      found.AddRange(g.GetComponents<T>());
      foreach (Transform child in g.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
    }
    public T GetComponentInParent<T>() {
      for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
      return default(T);
    }
  }

  public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform { get { return gameObject.transform; } }
    public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
    public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
    public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
  }

  public class Behaviour : Component {
    bool enabledFlag = true;
    internal bool awoken, started;
    public bool enabled {
      get { return enabledFlag; }
      set {
        if (value == enabledFlag) return;
        enabledFlag = value;
        if (awoken && gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
      }
    }
    public bool isActiveAndEnabled { get { return this && awoken && enabledFlag && gameObject.activeInHierarchy; } }
  }

  public class MonoBehaviour : Behaviour { }
  public sealed class Camera : Behaviour { }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class DefaultExecutionOrder : Attribute {
    public int order { get; private set; }
    public DefaultExecutionOrder(int order) { this.order = order; }
  }

  public class Transform : Component {
    internal Transform parentTransform;
    internal readonly List<Transform> children = new List<Transform>();
    Vector3 scale = Vector3.one;
    public Transform parent { get { return parentTransform; } }
    public virtual Vector3 localScale { get { return scale; } set { scale = value; } }
    public int childCount { get { return children.Count; } }
    public Transform GetChild(int index) { return children[index]; }
    /// <summary>
    /// worldPositionStays is ignored in this stub. In Unity, true adjusts the local values so that
    /// the world position, rotation and scale stay unchanged.
    /// </summary>
    public void SetParent(Transform value, bool worldPositionStays) {
      bool before = gameObject.activeInHierarchy;
      if (parentTransform != null) parentTransform.children.Remove(this);
      parentTransform = value;
      if (value != null) value.children.Add(this);
      Engine.ActivationChanged(gameObject, before);
    }
    public void SetAsLastSibling() { if (parentTransform != null) { parentTransform.children.Remove(this); parentTransform.children.Add(this); } }
    /// <summary>
    /// A plain Transform always sits at its parent's origin in this stub and has no position or
    /// rotation. Unity's TransformPoint also applies localPosition and localRotation.
    /// </summary>
    internal virtual Vector3 Origin { get { return new Vector3(0, 0, 0); } }
    public Vector3 TransformPoint(Vector3 point) {
      Vector3 s = localScale, o = Origin;
      var inParent = new Vector3(o.x + s.x * point.x, o.y + s.y * point.y, o.z + s.z * point.z);
      return parentTransform != null ? parentTransform.TransformPoint(inParent) : inParent;
    }
    public Vector3 InverseTransformPoint(Vector3 point) {
      Vector3 p = parentTransform != null ? parentTransform.InverseTransformPoint(point) : point, s = localScale, o = Origin;
      return new Vector3(Div(p.x - o.x, s.x), Div(p.y - o.y, s.y), Div(p.z - o.z, s.z));
    }
    static float Div(float a, float b) { return b == 0 ? 0 : a / b; }
  }

  /// <summary>
  /// Geometry as the engine computes it: the rect from anchors, pivot and sizeDelta inside the parent's
  /// rect; a root Canvas is the screen divided by its scale factor and sits at the screen centre.
  /// </summary>
  public sealed class RectTransform : Transform {
    public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
    public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
    public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
    public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 offsetMin {
      get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
      set { Vector2 offset = value - offsetMin; sizeDelta -= offset; anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot); }
    }
    public Vector2 offsetMax {
      get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
      set { Vector2 offset = value - offsetMax; sizeDelta += offset; anchoredPosition += Vector2.Scale(offset, pivot); }
    }
    Canvas RootCanvas { get { var canvas = gameObject.GetComponent<Canvas>(); return canvas && !(parentTransform is RectTransform) ? canvas : null; } }
    public override Vector3 localScale {
      get { var canvas = RootCanvas; return canvas ? new Vector3(canvas.scaleFactor, canvas.scaleFactor, 1) : base.localScale; }
      set { base.localScale = value; }
    }
    public Rect rect {
      get {
        var canvas = RootCanvas;
        if (canvas) { float w = Screen.width / canvas.scaleFactor, h = Screen.height / canvas.scaleFactor; return new Rect(-w / 2, -h / 2, w, h); }
        Rect p = ParentRect;
        float width = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, height = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
        return new Rect(-pivot.x * width, -pivot.y * height, width, height);
      }
    }
    Rect ParentRect { get { return parentTransform is RectTransform r ? r.rect : new Rect(0, 0, 0, 0); } }
    internal override Vector3 Origin {
      get {
        if (RootCanvas) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
        Rect p = ParentRect;
        return new Vector3(p.xMin + p.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x,
          p.yMin + p.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y, 0);
      }
    }
    public void GetWorldCorners(Vector3[] corners) {
      Rect r = rect;
      corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
      corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
    }
  }

  public static class RectTransformUtility {
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint) {
      // The camera argument is ignored and the result is always true in this stub. Unity projects
      // the point through the given camera and returns false when the ray misses the rectangle's
      // plane.
      localPoint = rect.InverseTransformPoint(screenPoint);
      return true;
    }
  }

  /// <summary>The frame loop the host calls, with the lifecycle messages found by reflection.</summary>
  public static class Engine {
    internal static readonly List<GameObject> objects = new List<GameObject>();
    internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
    static readonly List<Object> doomed = new List<Object>();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
    /// <summary>
    /// Each frame advances unscaledTime by exactly 1/60 s in this stub. In Unity it follows the
    /// real clock.
    /// </summary>
    const float FrameSeconds = 1f / 60f;
    /// <summary>Every live GameObject, in creation order, for the host's screen print.</summary>
    public static IEnumerable<GameObject> Objects { get { return objects.Where(o => o).ToArray(); } }

    static MethodInfo Find(Type type, string message) {
      MethodInfo method;
      if (messages.TryGetValue((type, message), out method)) return method;
      for (Type t = type; method == null && t != null && t != typeof(Behaviour); t = t.BaseType)
        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
      return messages[(type, message)] = method;
    }
    internal static void Send(Behaviour target, string message) {
      MethodInfo method = Find(target.GetType(), message);
      if (method == null) return;
      try { method.Invoke(target, null); }
      catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity Log] " + message + " " + target.GetType().Name + ": " + e.InnerException); }
    }
    internal static void Wake(Behaviour b) {
      if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
      if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
    }
    internal static void ActivationChanged(GameObject g, bool before) {
      if (g.activeInHierarchy != before) Visit(g, !before);
    }
    static void Visit(GameObject g, bool nowActive) {
      if (!g.activeSelf) return;
      foreach (Behaviour b in g.components.OfType<Behaviour>().ToArray()) {
        if (!b) continue;
        if (nowActive) Wake(b);
        else if (b.awoken && b.enabled) Send(b, "OnDisable");
      }
      foreach (Transform child in g.transform.children.ToArray()) Visit(child.gameObject, nowActive);
    }
    internal static void QueueDestroy(Object target) { if (target) doomed.Add(target); }
    static void DestroyNow(Object target) {
      if (!target) return;
      if (target is GameObject g) {
        foreach (Transform child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
        foreach (Component c in g.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
        if (g.transform.parent != null) g.transform.parent.children.Remove(g.transform);
        g.transform.destroyed = true;
        g.destroyed = true;
        objects.Remove(g);
        return;
      }
      var component = (Component)target;
      if (component is Behaviour b) {
        if (b.awoken && b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnDisable");
        if (b.awoken) Send(b, "OnDestroy");
        behaviours.Remove(b);
      }
      component.destroyed = true;
      component.gameObject.components.Remove(component);
    }
    static int Order(Behaviour b) { var a = b.GetType().GetCustomAttribute<DefaultExecutionOrder>(); return a == null ? 0 : a.order; }
    /// <summary>One frame: time and input advance, then Start, Update, LateUpdate, then the queued destroys.</summary>
    public static void Frame() {
      // This loop sends no FixedUpdate, OnGUI or coroutine steps, unlike Unity's player loop.
      Time.frameCount++;
      Time.unscaledTime += FrameSeconds;
      Input.BeginFrame();
      var list = behaviours.Where(b => b).OrderBy(Order).ToList();
      foreach (Behaviour b in list) {
        if (!b.isActiveAndEnabled) continue;
        if (!b.started) { b.started = true; Send(b, "Start"); }
        if (b.isActiveAndEnabled) Send(b, "Update");
      }
      foreach (Behaviour b in list) if (b.isActiveAndEnabled && b.started) Send(b, "LateUpdate");
      FlushDestroys();
      Input.EndFrame();
    }
    static void FlushDestroys() {
      while (doomed.Count > 0) { var batch = doomed.ToArray(); doomed.Clear(); foreach (Object o in batch) DestroyNow(o); }
    }
    /// <summary>Destroys every object (with their messages) and resets time, input, screen and cursor.</summary>
    public static void Reset() {
      foreach (GameObject g in objects.ToArray()) if (g && g.transform.parent == null) DestroyNow(g);
      FlushDestroys();
      objects.Clear(); behaviours.Clear();
      Time.frameCount = 0; Time.unscaledTime = 0;
      Input.Clear();
      Screen.SetResolution(1920, 1080, true);
      Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
      EventSystems.EventSystem.current = null;
    }
  }

  public static class Time {
    public static int frameCount { get; internal set; }
    public static float unscaledTime { get; internal set; }
  }

  /// <summary>Keys and the mouse as the host sets them: a pressed key reads down in the next frame only.</summary>
  public static class Input {
    static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), tapped = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), queued = new HashSet<KeyCode>();
    public static Vector3 mousePosition { get; set; }
    public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
    public static bool GetKey(KeyCode key) { return down.Contains(key) || held.Contains(key); }
    /// <summary>
    /// Always false in this stub. Unity reports whether the mouse button is held.
    /// </summary>
    public static bool GetMouseButton(int button) { return false; }
    /// <summary>Host: the key goes down in the next frame and up after it.</summary>
    public static void Press(KeyCode key) { queued.Add(key); tapped.Add(key); }
    /// <summary>Host: the key goes down in the next frame and stays held until released.</summary>
    public static void Hold(KeyCode key) { queued.Add(key); held.Add(key); }
    public static void Release(KeyCode key) { held.Remove(key); }
    internal static void BeginFrame() { down.Clear(); down.UnionWith(queued); queued.Clear(); }
    internal static void EndFrame() { down.Clear(); tapped.Clear(); }
    internal static void Clear() { held.Clear(); tapped.Clear(); down.Clear(); queued.Clear(); mousePosition = default(Vector3); }
  }

  public static class Screen {
    public static int width { get; private set; } = 1920;
    public static int height { get; private set; } = 1080;
    /// <summary>
    /// The size changes at once and fullscreen is ignored in this stub. Unity applies a resolution
    /// change when the current frame finishes.
    /// </summary>
    public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
  }

  public enum CursorLockMode { None, Locked, Confined }
  public static class Cursor {
    /// <summary>
    /// The cursor starts locked and hidden in this stub. Unity starts with CursorLockMode.None and
    /// a visible cursor.
    /// </summary>
    public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    public static bool visible { get; set; }
  }

  /// <summary>
  /// Only a subset of Unity's keys is listed, so Enum.Parse on any other key name throws
  /// ArgumentException.
  /// </summary>
  public enum KeyCode {
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1
  }

  public static class Mathf {
    public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
    public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
    public static int Max(int a, int b) { return Math.Max(a, b); }
    public static int Min(int a, int b) { return Math.Min(a, b); }
    public static float Max(float a, float b) { return Math.Max(a, b); }
    public static float Min(float a, float b) { return Math.Min(a, b); }
  }

  public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color clear { get { return new Color(0, 0, 0, 0); } }
    public static Color white { get { return new Color(1, 1, 1, 1); } }
    public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:0.000}, {1:0.000}, {2:0.000}, {3:0.000})", r, g, b, a); }
  }

  public struct Color32 {
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
  }

  public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero { get { return new Vector2(0, 0); } }
    public static Vector2 one { get { return new Vector2(1, 1); } }
    public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
    public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
    public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
    public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0); }
    public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00})", x, y); }
  }

  public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 one { get { return new Vector3(1, 1, 1); } }
    public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z); }
  }

  public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float xMin { get { return x; } }
    public float yMin { get { return y; } }
    public float xMax { get { return x + width; } }
    public float yMax { get { return y + height; } }
    public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) { return new Rect(xmin, ymin, xmax - xmin, ymax - ymin); }
  }
}
