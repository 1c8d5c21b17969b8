/*
 * Stand-in for the Unity engine (namespace UnityEngine), which can't be had here: a plain scene of
 * game objects, components and transforms, vector math, a real clock and ray casts against box
 * colliders. It renders nothing and simulates no physics; it only lets the plug-in's code run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine {
  public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 one => new Vector3(1, 1, 1);
    public static Vector3 right => new Vector3(1, 0, 0);
    public static Vector3 up => new Vector3(0, 1, 0);
    public static Vector3 forward => new Vector3(0, 0, 1);
    public float this[int i] => i == 0 ? x : i == 1 ? y : z;
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => (float)Math.Sqrt(sqrMagnitude);
    /// <summary>
    /// A zero vector gives NaN components in this stub, while Unity returns the zero vector for
    /// very short vectors.
    /// </summary>
    public Vector3 normalized => this / magnitude;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
  }

  public struct Quaternion {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new Quaternion(0, 0, 0, 1);
    /// <summary>Degrees about z, then x, then y, in the engine's order.</summary>
    public static Quaternion Euler(float x, float y, float z) => Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);
    static Quaternion Axis(Vector3 axis, float degrees) {
      double half = degrees * Math.PI / 360; var v = axis * (float)Math.Sin(half);
      return new Quaternion(v.x, v.y, v.z, (float)Math.Cos(half));
    }
    public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
      a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
      a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v) {
      var u = new Vector3(q.x, q.y, q.z); var t = Vector3.Cross(u, v) * 2;
      return v + t * q.w + Vector3.Cross(u, t);
    }
  }

  public static class Mathf { public static float Abs(float f) => Math.Abs(f); }

  public static class Time {
    static readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// The clock starts when this class is first used, not at startup as in Unity.
    /// </summary>
    public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
  }

  public class Object {
    string m_name;
    public virtual string name { get => m_name; set => m_name = value; }
    /// <summary>Destroys at once (the engine waits for the frame's end), running OnDestroy.</summary>
    public static void Destroy(Object obj) {
      if (obj is GameObject go) go.DestroyAll(); else if (obj is Component c) c.gameObject.Remove(c);
    }
  }

  public class Component : Object {
    internal bool awake;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
    public bool CompareTag(string tag) => gameObject.tag == tag;
  }

  public class Behaviour : Component {
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
  }

  public class MonoBehaviour : Behaviour { }

  public sealed class GameObject : Object {
    readonly List<Component> m_components = new List<Component>();
    bool m_active = true;
    public string tag = "Untagged";
    public Transform transform { get; }
    public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this }; }
    public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>Awake runs at once on an active object, else when SetActive(true) activates it.</summary>
    public T AddComponent<T>() where T : Component, new() {
      var c = new T { gameObject = this }; m_components.Add(c);
      if (activeInHierarchy) Wake(c);
      return c;
    }
    public T GetComponent<T>() where T : Component => (T)m_components.Find(c => c is T);
    public T GetComponentInParent<T>() where T : Component {
      for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
      return null;
    }
    /// <summary>
    /// Only Awake is sent here. Unlike Unity, activating or deactivating sends no OnEnable or
    /// OnDisable, and Start is never called.
    /// </summary>
    public void SetActive(bool value) { m_active = value; if (activeInHierarchy) WakeAll(); }
    void WakeAll() {
      foreach (var c in m_components.ToArray()) if (!c.awake) Wake(c);
      for (int i = 0; i < transform.childCount; i++) if (transform.GetChild(i).gameObject.m_active) transform.GetChild(i).gameObject.WakeAll();
    }
    static void Wake(Component c) { c.awake = true; Call(c, "Awake"); }
    internal void Remove(Component c) { m_components.Remove(c); if (c.awake) Call(c, "OnDestroy"); }
    internal void DestroyAll() {
      while (transform.childCount > 0) transform.GetChild(0).gameObject.DestroyAll();
      foreach (var c in m_components.ToArray()) Remove(c);
      transform.SetParent(null, false);
    }
    /// <summary>Calls the engine's message method, private or not, as the engine does.</summary>
    static void Call(Component c, string message) {
      for (var type = c.GetType(); type != null; type = type.BaseType) {
        var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        if (method != null) { method.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
      }
    }
  }

  public sealed class Transform : Component {
    readonly List<Transform> m_children = new List<Transform>();
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; } = Vector3.zero;
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];
    public void SetParent(Transform value, bool worldPositionStays) {
      Vector3 oldPosition = position; Quaternion oldRotation = rotation;
      parent?.m_children.Remove(this); parent = value; value?.m_children.Add(this);
      if (worldPositionStays) { position = oldPosition; rotation = oldRotation; }
    }
    /// <summary>Finds a descendant by a path of child names such as "a/b".</summary>
    public Transform Find(string path) {
      var t = this;
      foreach (var part in path.Split('/')) { t = t.m_children.Find(c => c.name == part); if (t == null) return null; }
      return t;
    }
    public Vector3 position {
      get => parent == null ? localPosition : parent.TransformPoint(localPosition);
      set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }
    public Quaternion rotation {
      get => parent == null ? localRotation : parent.rotation * localRotation;
      set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }
    public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 TransformPoint(Vector3 point) {
      var p = localPosition + localRotation * Vector3.Scale(localScale, point);
      return parent == null ? p : parent.TransformPoint(p);
    }
    public Vector3 TransformVector(Vector3 vector) {
      var v = localRotation * Vector3.Scale(localScale, vector);
      return parent == null ? v : parent.TransformVector(v);
    }
    public Vector3 InverseTransformPoint(Vector3 point) {
      if (parent != null) point = parent.InverseTransformPoint(point);
      return Unscale(Quaternion.Inverse(localRotation) * (point - localPosition));
    }
    public Vector3 InverseTransformVector(Vector3 vector) {
      if (parent != null) vector = parent.InverseTransformVector(vector);
      return Unscale(Quaternion.Inverse(localRotation) * vector);
    }
    Vector3 Unscale(Vector3 v) => new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
  }

  public class Collider : Component {
    public bool isTrigger;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
  }

  public sealed class BoxCollider : Collider {
    internal static readonly List<BoxCollider> s_all = new List<BoxCollider>();
    public Vector3 center = Vector3.zero, size = Vector3.one;
    void Awake() => s_all.Add(this);
    void OnDestroy() => s_all.Remove(this);
  }

  public sealed class Rigidbody : Component { public bool isKinematic; }

  public struct RaycastHit { public Collider collider; public Vector3 point, normal; }

  public static class Physics {
    /// <summary>
    /// The nearest box collider of an active object that the ray enters within maxDistance. This
    /// stand-in has one layer, which every mask includes; a ray starting inside a box misses it.
    /// </summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) {
      hitInfo = default; direction = direction.normalized; float nearest = maxDistance;
      foreach (var box in BoxCollider.s_all.FindAll(b => b.gameObject.activeInHierarchy)) {
        // Distances along the ray stay the same in the box's local space, scale and all.
        var t = box.transform; var o = t.InverseTransformPoint(origin) - box.center; var d = t.InverseTransformVector(direction);
        float enter = 0, exit = nearest; int axis = -1;
        for (int i = 0; i < 3 && enter <= exit; i++) {
          float half = box.size[i] / 2;
          if (Math.Abs(d[i]) < 1e-9f) { if (Math.Abs(o[i]) > half) enter = float.MaxValue; continue; }
          float near = (-half - o[i]) / d[i], far = (half - o[i]) / d[i];
          if (near > far) (near, far) = (far, near);
          if (near > enter) { enter = near; axis = i; }
          exit = Math.Min(exit, far);
        }
        if (axis < 0 || enter > exit) continue;
        var normal = new Vector3(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0) * -Math.Sign(d[axis]);
        nearest = enter;
        hitInfo = new RaycastHit { collider = box, point = origin + direction * enter, normal = (t.rotation * normal).normalized };
      }
      return hitInfo.collider != null;
    }
  }
}
