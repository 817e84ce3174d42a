// Stand-in for the engine: the small surface a host or a test drives it through.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.UI;

namespace UnityEngine.StandIn {
  public static class Engine {
    public static string ResourcesRoot { get => Resources.root; set => Resources.root = value; }
    public static string DataFolder { get => PlayerPrefs.folder; set => PlayerPrefs.folder = value; }

    // Clears every object, clock, input and setting, then builds scene 0; SceneManager.LoadScene(i) builds scenes[i].
    public static void Start(params Action[] scenes) {
      Runtime.Reset();
      Runtime.scenes.AddRange(scenes);
      scenes[0]();
    }

    public static void Frame(float deltaTime = 1 / 60f) => Runtime.Frame(deltaTime);

    // Frames at about 60 a second of real time until Application.Quit; beforeFrame runs on the main thread.
    public static void Run(Action beforeFrame = null) => Runtime.Run(beforeFrame);

    public static bool Click(string label) {
      List<Button> shown = Walk().OfType<Button>().Where(b => b.IsInteractable()).ToList();
      Button hit = shown.LastOrDefault(b => Label(b) == label)
        ?? shown.LastOrDefault(b => string.Equals(Label(b), label, StringComparison.OrdinalIgnoreCase));
      // A listener that throws is logged, as the engine's event system does.
      try { hit?.onClick.Invoke(); } catch (Exception e) { Debug.LogException(e); }
      return !(hit is null);
    }

    public static bool Type(string text) {
      InputField f = InputField.focused != null && InputField.focused.isActiveAndEnabled ? InputField.focused
        : Walk().OfType<InputField>().FirstOrDefault();
      if (!(f is null)) f.text = text;
      return !(f is null);
    }

    public static void Key(KeyCode key) => Input.keys.Add(key);

    public static void Mouse(float x, float y, bool? down = null) {
      Input.mousePosition = new Vector3(x, y, 0);
      if (down == true && !Input.held[0]) Input.held[0] = Input.pressed[0] = true;
      if (down == false && Input.held[0]) { Input.held[0] = false; Input.released[0] = true; }
    }

    // Each shown Text and Button in hierarchy order: a Button as [label], "(off)" when it can't be pressed.
    public static string Screen() {
      var sb = new StringBuilder();
      var labels = new HashSet<Text>();
      foreach (Component c in Walk()) {
        if (c is Button b) {
          Text t = b.GetComponentsInChildren<Text>(false).FirstOrDefault(x => x.enabled);
          if (!(t is null)) labels.Add(t);
          sb.Append('[').Append(Flat(t?.text)).Append(']').AppendLine(b.IsInteractable() ? "" : " (off)");
        } else if (c is Text x && !labels.Contains(x) && !string.IsNullOrWhiteSpace(x.text)) sb.AppendLine(Flat(x.text));
      }
      return sb.ToString();
    }

    // The active objects that carry a component of the given type.
    public static IEnumerable<GameObject> Carrying(Type type) =>
      Runtime.Scene().Where(g => g.activeInHierarchy && g.GetComponent(type) != null).ToList();

    static string Label(Button b) => b.GetComponentsInChildren<Text>(false).FirstOrDefault(x => x.enabled)?.text?.Trim();
    static string Flat(string s) => (s ?? "").Trim().Replace("\r", "").Replace("\n", " / ");

    // Enabled Texts, Buttons and InputFields of active objects, skipping what a CanvasGroup has faded out.
    static IEnumerable<Behaviour> Walk() {
      IEnumerable<Behaviour> Under(Transform t) {
        GameObject g = t.gameObject;
        if (!g.activeSelf || g.GetComponent<CanvasGroup>() is CanvasGroup cg && cg.alpha <= 0) yield break;
        foreach (Behaviour b in g.components.OfType<Behaviour>())
          if (b.enabled && (b is Text || b is Selectable)) yield return b;
        foreach (Transform c in t.children.ToList())
          foreach (Behaviour b in Under(c)) yield return b;
      }
      return Runtime.roots.ToList().SelectMany(Under);
    }
  }
}
