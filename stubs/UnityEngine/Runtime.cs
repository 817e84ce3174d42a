// Stand-in for the engine: the frame loop, lifecycle messages, coroutines and the main-thread context.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine {
  public sealed class Coroutine {
    internal readonly MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new();
    internal object wait;
    internal float until;
    internal int frame;
    internal bool done;
    internal Coroutine(MonoBehaviour owner, IEnumerator e) { this.owner = owner; stack.Push(e); }
  }

  public class YieldInstruction {}

  public sealed class WaitForSeconds : YieldInstruction {
    internal readonly float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
  }

  public sealed class WaitForSecondsRealtime : YieldInstruction {
    internal readonly float seconds;
    public WaitForSecondsRealtime(float time) { seconds = time; }
  }

  public sealed class WaitForEndOfFrame : YieldInstruction {}

  // Runs what `await` hands back on the main thread, once per frame.
  sealed class MainContext : SynchronizationContext {
    readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new();
    /// <summary>
    /// Only Post queues; Send is left to the base class, which runs the callback at once on the
    /// calling thread, whereas Unity's context waits for the main thread when Send comes from
    /// another thread.
    /// </summary>
    public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
    public override SynchronizationContext CreateCopy() => this;

    // Only what was queued before the pump runs now, so a loop of `await Task.Yield()` waits a frame per turn.
    public void Pump() {
      for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var w); n--) {
        try { w.Item1(w.Item2); } catch (Exception e) { Debug.LogException(e); }
      }
    }
  }

  static class Runtime {
    internal static readonly List<Transform> roots = new();
    internal static readonly List<MonoBehaviour> behaviours = new();
    internal static readonly List<Coroutine> coroutines = new();
    internal static readonly List<(MonoBehaviour, string, float)> invokes = new();
    internal static readonly List<Action> scenes = new();
    static readonly List<Object> _doomed = new();
    static readonly Dictionary<(Type, string), MethodInfo> _messages = new();
    internal static MainContext context = new();
    internal static int? pendingScene;
    internal static bool quitting, quit;
    static int _seq;
    static double _audio;

    internal static void Reset() {
      roots.Clear();
      behaviours.Clear();
      coroutines.Clear();
      invokes.Clear();
      scenes.Clear();
      _doomed.Clear();
      pendingScene = null;
      quitting = quit = false;
      _audio = 0;
      Time.Reset();
      Input.EndFrame();
      Array.Clear(Input.held);
      Input.mousePosition = default;
      UI.InputField.focused = null;
      Resources.cache.Clear();
      PlayerPrefs.Load();
      EventSystems.EventSystem.current = null;
      context = new MainContext();
      SynchronizationContext.SetSynchronizationContext(context);
    }

    // ---------- lifecycle ----------

    static MethodInfo Message(Type t, string name, params Type[] args) {
      if (_messages.TryGetValue((t, name), out var m)) return m;
      for (Type k = t; m is null && k != typeof(MonoBehaviour); k = k.BaseType)
        m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
          null, args, null);
      return _messages[(t, name)] = m;
    }

    static void Send(MonoBehaviour b, string name) {
      MethodInfo m = Message(b.GetType(), name);
      if (m is null) return;
      try {
        if (m.Invoke(b, null) is IEnumerator e) b.StartCoroutine(e);
      } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }

    internal static void Register(MonoBehaviour b) {
      b.order = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
      b.seq = _seq++;
      int i = behaviours.FindLastIndex(x => x.order <= b.order);
      behaviours.Insert(i + 1, b);
      if (b.gameObject.activeInHierarchy) Wake(b);
    }

    static void Wake(MonoBehaviour b) {
      if (b.awoken) return;
      b.awoken = true;
      Send(b, "Awake");
    }

    internal static void ActiveChanged(GameObject g, bool was) {
      bool now = g.activeInHierarchy;
      if (was == now || g.asset) return;
      foreach (MonoBehaviour b in Subtree(g).SelectMany(x => x.components).OfType<MonoBehaviour>().ToList()) {
        if (now) Wake(b);
        else foreach (Coroutine c in coroutines) if (c.owner == b) c.done = true;
      }
    }

    static IEnumerable<GameObject> Subtree(GameObject g) =>
      new[] { g }.Concat(g.transform.children.ToList().SelectMany(c => Subtree(c.gameObject)));

    internal static IEnumerable<GameObject> Scene() => roots.ToList().SelectMany(r => Subtree(r.gameObject));

    internal static Object Find(Type t, Func<Component, bool> where = null) =>
      Scene().Where(g => g.activeInHierarchy).SelectMany(g => g.components)
        .FirstOrDefault(c => t.IsInstanceOfType(c) && (where == null || where(c)));

    internal static GameObject Clone(GameObject src, Transform parent) {
      var g = new GameObject(src.name + "(Clone)");
      g.SetActive(false);
      g.transform.SetParent(parent, false);
      Copy(src, g);
      g.SetActive(src.activeSelf);
      return g;
    }

    static void Copy(GameObject src, GameObject dst) {
      dst.tag = src.tag;
      dst.transform.localPosition = src.transform.localPosition;
      dst.transform.localRotation = src.transform.localRotation;
      dst.transform.localScale = src.transform.localScale;
      foreach (Component c in src.components.Skip(1))
        if (dst.GetComponent(c.GetType()) is null) dst.AddComponent(c.GetType());
      foreach (Transform c in src.transform.children) {
        var child = new GameObject(c.gameObject.name);
        child.SetActive(c.gameObject.activeSelf);
        child.transform.SetParent(dst.transform, false);
        Copy(c.gameObject, child);
      }
    }

    // ---------- destruction, at the end of the frame ----------

    internal static void Destroy(Object o) {
      if (!(o is null) && !o.destroyed && !_doomed.Contains(o)) _doomed.Add(o);
    }

    static void DestroyNow(Object o) {
      if (o.destroyed) return;
      if (o is GameObject g) {
        foreach (Transform c in g.transform.children.ToList()) DestroyNow(c.gameObject);
        foreach (Component c in g.components.ToList()) Drop(c);
        g.transform.Siblings().Remove(g.transform);
      } else if (o is Component c && !(c is Transform)) {
        Drop(c);
        c.gameObject.components.Remove(c);
      }
      o.destroyed = true;
    }

    static void Drop(Component c) {
      if (c is MonoBehaviour b) {
        if (b.awoken) Send(b, "OnDestroy");
        behaviours.Remove(b);
        foreach (Coroutine k in coroutines) if (k.owner == (object)b) k.done = true;
      }
      c.destroyed = true;
    }

    // ---------- coroutines ----------

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator e) {
      if (!owner.gameObject.activeInHierarchy) {
        Debug.LogError($"StartCoroutine on inactive object {owner.name}: not started");
        return null;
      }
      var c = new Coroutine(owner, e);
      coroutines.Add(c);
      Resume(c);
      return c;
    }

    static void Resume(Coroutine c) {
      while (!c.done) {
        if (c.stack.Count == 0) { c.done = true; return; }
        IEnumerator e = c.stack.Peek();
        bool more;
        try { more = e.MoveNext(); } catch (Exception x) { Debug.LogException(x); c.done = true; return; }
        if (!more) { c.stack.Pop(); continue; }
        object y = e.Current;
        if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
        c.wait = y;
        c.frame = Time.frameCount;
        c.until = y is WaitForSeconds s ? Time.time + s.seconds
          : y is WaitForSecondsRealtime r ? Time.unscaledTime + r.seconds : 0;
        return;
      }
    }

    /// <summary>
    /// Any other yielded value, a UnityWebRequestAsyncOperation included, resumes on the next
    /// frame; Unity waits for such an operation to finish.
    /// </summary>
    static bool Ready(Coroutine c, bool endOfFrame) => c.wait switch {
      WaitForEndOfFrame => endOfFrame,
      _ when endOfFrame => false,
      WaitForSeconds => Time.time >= c.until,
      WaitForSecondsRealtime => Time.unscaledTime >= c.until,
      Coroutine other => other.done,
      _ => Time.frameCount > c.frame,
    };

    static void StepCoroutines(bool endOfFrame) {
      foreach (Coroutine c in coroutines.ToList())
        if (!c.done && c.owner != null && Ready(c, endOfFrame)) Resume(c);
      coroutines.RemoveAll(c => c.done);
    }

    // ---------- the frame ----------

    internal static void Frame(float dt) {
      SynchronizationContext.SetSynchronizationContext(context);
      Time.Advance(dt);
      for (bool any = true; any;) {
        any = false;
        foreach (MonoBehaviour b in behaviours.ToList())
          if (b.awoken && !b.started && b.isActiveAndEnabled) { b.started = any = true; Send(b, "Start"); }
      }
      Each("Update");
      context.Pump();
      foreach (var inv in invokes.Where(i => i.Item3 <= Time.time).ToList()) {
        invokes.Remove(inv);
        if (inv.Item1 != null) Send(inv.Item1, inv.Item2);
      }
      StepCoroutines(false);
      Each("LateUpdate");
      FeedAudio(dt);
      StepCoroutines(true);
      while (_doomed.Count > 0) {
        Object o = _doomed[0];
        _doomed.RemoveAt(0);
        DestroyNow(o);
      }
      Input.EndFrame();
      if (pendingScene is int scene) {
        pendingScene = null;
        foreach (Transform r in roots.ToList()) DestroyNow(r.gameObject);
        scenes[scene]();
      }
      if (quitting && !quit) {
        Each("OnApplicationQuit");
        PlayerPrefs.Save();
        quit = true;
      }
      Time.frameCount++;
    }

    static void Each(string message) {
      foreach (MonoBehaviour b in behaviours.ToList())
        if (b.isActiveAndEnabled && (b.started || message == "OnApplicationQuit")) Send(b, message);
    }

    // Audio filters get silence of the frame's length, so a recording keeps time.
    static void FeedAudio(float dt) {
      _audio += dt * AudioSettings.outputSampleRate;
      int n = (int)_audio;
      _audio -= n;
      foreach (MonoBehaviour b in behaviours.ToList()) {
        MethodInfo m = Message(b.GetType(), "OnAudioFilterRead", typeof(float[]), typeof(int));
        if (m is null || !b.isActiveAndEnabled || n == 0) continue;
        // Called on the main thread with a zeroed stereo buffer; Unity calls OnAudioFilterRead on
        // its audio thread, with the mixed samples and the output's channel count.
        try { m.Invoke(b, new object[] { new float[n * 2], 2 }); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
      }
    }

    internal static void Run(Action beforeFrame) {
      var clock = Stopwatch.StartNew();
      double last = -1 / 60.0;
      while (!quit) {
        beforeFrame?.Invoke();
        double now = clock.Elapsed.TotalSeconds;
        Frame((float)Math.Clamp(now - last, 0.001, 1 / 3.0));
        last = now;
        double rest = now + 1 / 60.0 - clock.Elapsed.TotalSeconds;
        if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
      }
    }
  }
}
