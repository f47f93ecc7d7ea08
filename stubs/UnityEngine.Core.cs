// Stand-in for UnityEngine's objects, components and player loop (Object, GameObject, Component,
// Transform, MonoBehaviour, Time, Input, Cursor, Screen, maths types, Resources): a plain
// replacement so the plug-in's code runs without Unity. Engine is the host's side of the loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  public class Object
  {
    internal static readonly List<Object> Live = new List<Object>();
    private static int _nextId;
    private readonly int _id = ++_nextId;
    private bool _destroyed;
    private string _name = "";

    public Object() { Live.Add(this); }

    public virtual string name { get { return _name; } set { _name = value; } }
    public int GetInstanceID() => _id;

    /// <summary>Destroys at once (Unity waits for the frame's end); a component's OnDestroy runs.</summary>
    public static void Destroy(Object o)
    {
      if (Dead(o)) return;
      o._destroyed = true;
      Live.Remove(o);
      o.OnDestroyed();
    }

    internal virtual void OnDestroyed() { }

    private static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);
    public override bool Equals(object o) => o is Object x ? this == x : o == null && Dead(this);
    public override int GetHashCode() => _id;
  }

  public sealed class GameObject : Object
  {
    internal readonly List<Component> Components = new List<Component>();
    public Transform transform { get; }

    public GameObject(string name)
    {
      this.name = name;
      transform = new Transform();
      Join(transform);
    }

    private void Join(Component c)
    {
      c.gameObject = this;
      Components.Add(c);
    }

    /// <summary>Creates the component and calls its Awake at once, as Unity does.</summary>
    public T AddComponent<T>() where T : Component
    {
      var c = (T)Activator.CreateInstance(typeof(T), true);
      Join(c);
      if (c is MonoBehaviour mb) Engine.Add(mb);
      return c;
    }

    public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

    /// <summary>
    /// No object here is ever inactive, so includeInactive changes nothing; in Unity, false skips
    /// inactive children.
    /// </summary>
    public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component
    {
      return GetComponent<T>() ?? transform.Children.Select(t => t.gameObject.GetComponentInChildren<T>(includeInactive))
        .FirstOrDefault(c => c != null);
    }

    public T GetComponentInParent<T>() where T : Component
    {
      return GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();
    }

    internal override void OnDestroyed()
    {
      foreach (var t in transform.Children.ToList()) Destroy(t.gameObject);
      foreach (var c in Components.ToList()) Destroy(c);
    }
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component =>
      gameObject.GetComponentInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();

    internal override void OnDestroyed()
    {
      gameObject.Components.Remove(this);
      Engine.Call(this, "OnDestroy");
    }
  }

  public sealed class Transform : Component
  {
    internal readonly List<Transform> Children = new List<Transform>();
    /// <summary>
    /// A plain field that ignores the parent: moving a parent leaves its children where they were,
    /// unlike Unity, where position is the world position and follows the parent.
    /// </summary>
    public Vector3 position;
    public Transform parent { get; private set; }

    public void SetParent(Transform p)
    {
      parent?.Children.Remove(this);
      parent = p;
      p?.Children.Add(this);
    }
  }

  /// <summary>
  /// There is no enabled flag here, so Engine sends Start, Update and OnGUI to every live
  /// MonoBehaviour; Unity skips these on a disabled one.
  /// </summary>
  public class Behaviour : Component { }
  public class MonoBehaviour : Behaviour { }

  /// <summary>
  /// The host's side of Unity's player loop: each Frame runs Start once, then Update on every live
  /// MonoBehaviour in creation order, then OnGUI once for Layout and once for Repaint.
  /// </summary>
  public static class Engine
  {
    private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
    private static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();

    internal static void Add(MonoBehaviour mb)
    {
      Behaviours.Add(mb);
      Call(mb, "Awake");
    }

    internal static void Call(object o, string method)
    {
      MethodInfo m = o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
        null, Type.EmptyTypes, null);
      try { m?.Invoke(o, null); }
      catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static void Frame(float dt = 1f / 60f)
    {
      Time.frameCount++;
      Time.time += dt;
      Time.unscaledTime += dt;
      Input.BeginFrame();
      foreach (var mb in Behaviours.ToList().Where(b => b != null && Started.Add(b))) Call(mb, "Start");
      foreach (var mb in Behaviours.ToList().Where(b => b != null)) Call(mb, "Update");
      foreach (var type in new[] { EventType.Layout, EventType.Repaint })
      {
        GUI.BeginPass(type);
        foreach (var mb in Behaviours.ToList().Where(b => b != null)) Call(mb, "OnGUI");
      }
      GUI.EndFrame();
      Behaviours.RemoveAll(b => b == null);
    }

    /// <summary>Destroys every live object and clears the loop, for a new world.</summary>
    public static void Reset()
    {
      foreach (var o in Object.Live.OfType<GameObject>().ToList()) Object.Destroy(o);
      foreach (var o in Object.Live.ToList()) Object.Destroy(o);
      Behaviours.Clear();
      Started.Clear();
      Time.time = Time.unscaledTime = 0f;
      Time.frameCount = 0;
      GUI.EndFrame();
    }
  }

  public static class Time
  {
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static int frameCount { get; internal set; }
  }

  public enum KeyCode
  {
    None = 0, Return = 13, Escape = 27, Space = 32,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
  }

  /// <summary>Answers the keys the host pressed for this frame.</summary>
  public static class Input
  {
    private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();

    public static void Press(KeyCode key) => Pressed.Add(key);
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

    internal static void BeginFrame()
    {
      Down.Clear();
      Down.UnionWith(Pressed);
      Pressed.Clear();
    }
  }

  public enum CursorLockMode { None, Locked, Confined }

  public static class Cursor
  {
    /// <summary>
    /// Starts Locked here, unlike Unity, where the cursor starts unlocked (None) and visible.
    /// </summary>
    public static CursorLockMode lockState = CursorLockMode.Locked;
    public static bool visible;
  }

  public static class Screen
  {
    /// <summary>
    /// A fixed 1920 by 1080 that anyone can set; Unity reports the real screen or window size and
    /// makes these read-only.
    /// </summary>
    public static int width = 1920, height = 1080;
  }

  public struct Vector2
  {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new Vector2(0f, 0f);
  }

  public struct Vector3
  {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static float Distance(Vector3 a, Vector3 b)
    {
      float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
      return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
  }

  public struct Color
  {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new Color(1f, 1f, 1f);
  }

  public struct Rect
  {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float xMax => x + width;
    public float yMax => y + height;
  }

  public static class Mathf
  {
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static int FloorToInt(float v) => (int)Math.Floor(v);
    public static int RoundToInt(float v) => (int)Math.Round(v);
    public static float Min(float a, float b) => a < b ? a : b;
  }

  public sealed class Sprite : Object { }

  public static class Resources
  {
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
  }
}
