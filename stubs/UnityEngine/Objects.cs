// Stand-in for the engine: objects, hierarchy, components and behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
  public class Object {
    internal bool destroyed;
    string _name;

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => _name;
    internal virtual void SetName(string v) => _name = v;

    // A destroyed object equals null, as the callers' loops expect.
    public static bool operator ==(Object a, Object b) {
      bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
      return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object x ? this == x : o is null && destroyed;
    public override int GetHashCode() => base.GetHashCode();
    /// <summary>
    /// Gives the bare name; Unity's ToString appends the type in parentheses.
    /// </summary>
    public override string ToString() => name;

    public static void Destroy(Object obj) => Runtime.Destroy(obj);
    public static T FindAnyObjectByType<T>() where T : Object => (T)Runtime.Find(typeof(T));

    public static T Instantiate<T>(T original, Transform parent) where T : Object {
      if (original is null) throw new ArgumentException("Instantiate: no original to copy");
      GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
      // The copy gets the same component types, tag, local transform values and children, but each
      // component starts from its constructor defaults; Unity also copies serialized field values.
      GameObject copy = Runtime.Clone(src, parent);
      return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
    }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class RequireComponent : Attribute {
    internal readonly Type type;
    public RequireComponent(Type type) { this.type = type; }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class DefaultExecutionOrder : Attribute {
    internal readonly int order;
    public DefaultExecutionOrder(int order) { this.order = order; }
  }

  public sealed class GameObject : Object {
    internal readonly List<Component> components = new();
    internal readonly bool asset;
    bool _active = true;

    public Transform transform { get; private set; }
    /// <summary>
    /// Any string is accepted; Unity throws when the tag is not defined in its tag list.
    /// </summary>
    public string tag { get; set; } = "Untagged";

    public GameObject(string name) : this(name, false) {}

    public GameObject(string name, params Type[] components) : this(name, false, components) {}

    // Assets (prefabs read from Resources) stay outside the scene until instantiated.
    internal GameObject(string name, bool asset, params Type[] types) {
      this.name = name;
      this.asset = asset;
      Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
      if (!asset) Runtime.roots.Add(transform);
      foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }

    void Attach(Transform t) {
      t.gameObject = this;
      if (transform is null) components.Add(t);
      else components[0] = t;
      transform = t;
    }

    // A Canvas or a UI graphic turns the plain Transform into a RectTransform in place.
    void MakeRect() {
      Transform old = transform;
      var rt = new RectTransform();
      Attach(rt);
      rt.Take(old);
      old.destroyed = true;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    internal Component AddComponent(Type t) {
      foreach (RequireComponent r in t.GetCustomAttributes<RequireComponent>(true)) {
        if (r.type == typeof(RectTransform)) { if (!(transform is RectTransform)) MakeRect(); }
        else if (GetComponent(r.type) is null) AddComponent(r.type);
      }
      var c = (Component)Activator.CreateInstance(t, true);
      c.gameObject = this;
      components.Add(c);
      if (c is MonoBehaviour m && !asset) Runtime.Register(m);
      return c;
    }

    internal Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

    /// <summary>
    /// Sends no OnEnable or OnDisable, unlike Unity; only Awake on first activation and stopping of
    /// coroutines on deactivation follow from it (see Runtime.ActiveChanged).
    /// </summary>
    public void SetActive(bool value) {
      if (_active == value) return;
      bool was = activeInHierarchy;
      _active = value;
      Runtime.ActiveChanged(this, was);
    }

    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
  }

  public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    internal override string GetName() => gameObject.name;
    internal override void SetName(string v) => gameObject.name = v;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T GetComponentInParent<T>() {
      for (Transform t = transform; !(t is null); t = t.parent)
        if (t.gameObject.GetComponent(typeof(T)) is Component c) return (T)(object)c;
      return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive) {
      var found = new List<T>();
      void Walk(Transform t) {
        if (!includeInactive && !t.gameObject.activeInHierarchy) return;
        found.AddRange(t.gameObject.components.OfType<T>());
        foreach (Transform c in t.children) Walk(c);
      }
      Walk(transform);
      return found.ToArray();
    }
  }

  public class Behaviour : Component {
    /// <summary>
    /// A plain flag here: setting it sends no OnEnable or OnDisable, which Unity does.
    /// </summary>
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
  }

  public class MonoBehaviour : Behaviour {
    internal bool awoken, started;
    internal int order, seq;

    public Coroutine StartCoroutine(IEnumerator routine) => Runtime.StartCoroutine(this, routine);

    public void StopCoroutine(Coroutine routine) {
      if (!(routine is null)) routine.done = true;
    }

    public void Invoke(string methodName, float time) =>
      Runtime.invokes.Add((this, methodName, Time.time + time));
  }

  public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
  }

  public class Transform : Component {
    internal Transform _parent;
    internal readonly List<Transform> children = new();

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent => _parent;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    public Vector3 position {
      get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
      set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation {
      get => _parent is null ? localRotation : _parent.rotation * localRotation;
      set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 forward => rotation * Vector3.forward;
    Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Vector3 TransformPoint(Vector3 p) {
      Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
      return _parent is null ? local : _parent.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 p) {
      Vector3 q = _parent is null ? p : _parent.InverseTransformPoint(p);
      return Vector3.Unscale(Quaternion.Inverse(localRotation) * (q - localPosition), localScale);
    }

    public void SetParent(Transform p, bool worldPositionStays) {
      Vector3 wp = position, ws = lossyScale;
      Quaternion wr = rotation;
      bool was = gameObject.activeInHierarchy;
      Siblings().Remove(this);
      _parent = p;
      Siblings().Add(this);
      if (worldPositionStays) {
        position = wp;
        rotation = wr;
        localScale = p is null ? ws : Vector3.Unscale(ws, p.lossyScale);
      }
      Runtime.ActiveChanged(gameObject, was);
    }

    internal List<Transform> Siblings() =>
      !(_parent is null) ? _parent.children : gameObject.asset ? new List<Transform>() : Runtime.roots;

    public void SetAsLastSibling() {
      List<Transform> s = Siblings();
      s.Remove(this);
      s.Add(this);
    }

    public void SetPositionAndRotation(Vector3 p, Quaternion r) {
      position = p;
      rotation = r;
    }

    public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position, Vector3.up);

    // Takes the place of another transform of the same object (see GameObject.MakeRect).
    internal void Take(Transform old) {
      localPosition = old.localPosition;
      localRotation = old.localRotation;
      localScale = old.localScale;
      _parent = old._parent;
      List<Transform> s = Siblings();
      int i = s.IndexOf(old);
      if (i >= 0) s[i] = this;
      children.AddRange(old.children);
      foreach (Transform c in children) c._parent = this;
    }
  }

  public sealed class RectTransform : Transform {
    public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
    public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
    public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; }

    // The offsets are the corners measured from the anchors; setting one moves that corner only.
    public Vector2 offsetMin {
      get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
      set {
        Vector2 d = value - offsetMin;
        sizeDelta -= d;
        anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
      }
    }

    public Vector2 offsetMax {
      get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
      set {
        Vector2 d = value - offsetMax;
        sizeDelta += d;
        anchoredPosition += Vector2.Scale(d, pivot);
      }
    }

    // The root of a canvas spans the screen; below it, anchors stretch with the parent's size.
    public Rect rect {
      get {
        Vector2 outer = parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
        if (!(parent is RectTransform)) return new Rect(-pivot.x * outer.x, -pivot.y * outer.y, outer.x, outer.y);
        Vector2 size = Vector2.Scale(outer, anchorMax - anchorMin) + sizeDelta;
        return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
      }
    }
  }
}
