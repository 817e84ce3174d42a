using System;
using UnityEngine;

namespace Mibera.Client {
  /// <summary>The client's version against the server's: a newer client is offered once a session, an
  /// outdated one is stopped by a panel that cannot be closed, so it never queues.</summary>
  public sealed class Updater : MonoBehaviour {
    RectTransform _root;
    ClientInfo _info;
    bool _offered;

    /// <summary>Sent as X-Mibera-Client on every call; the server answers 426 to a version it no longer takes.</summary>
    public static string Tag => "mibera/" + Application.version;

    public static Updater Create(Transform parent, GameApp app) {
      var root = Ui.Fill(Ui.Node(parent, "MiseAJour"));
      var u = root.gameObject.AddComponent<Updater>();
      u._root = root;
      root.gameObject.SetActive(false);
      return u;
    }

    public async void Check() {
      // Offline the lobby stays usable: the queue itself answers 426 if this client is too old.
      try { _info = await Api.Get<ClientInfo>("/api/client"); }
      catch (Exception) { return; }
      if (_info?.status == "required") Panel(true);
      // Autoplay runs unattended: only an update it cannot do without stops it.
      else if (_info?.status == "update" && !_offered && !GameApp.I.Autoplay) {
        _offered = true;
        Panel(false);
      }
    }

    public async void Required() {
      Panel(true);
      if (_info?.url != null) return;
      try { _info = await Api.Get<ClientInfo>("/api/client"); }
      catch (Exception) { return; }
      Panel(true);
    }

    void Panel(bool required) {
      gameObject.SetActive(true);
      transform.SetAsLastSibling();
      Ui.Clear(_root);
      var veil = Ui.Rect(_root, "Voile", new Color(0.04f, 0.02f, 0.07f, required ? 0.92f : 0.7f));
      Ui.Fill(veil.rectTransform);
      // The veil takes every click, so nothing behind the panel (the play buttons) can be pressed.
      veil.raycastTarget = true;

      var box = Ui.Panel(_root, "Boite", Ui.Plum).rectTransform;
      Ui.At(box, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(900, 500));
      Line(box, Loc.T(required ? "update.required" : "update.available"), 40, Ui.Gold, -24, 56);
      Line(box, Loc.T(required ? "update.requiredText" : "update.text", "v", _info?.latest ?? "?"), 24, Ui.Cream, -100, 90);
      if (!string.IsNullOrEmpty(_info?.installer))
        Line(box, Loc.T("update.installer", "file", _info.installer, "sha", _info.sha256), 18, Ui.Muted, -200, 110);

      var get = Ui.Button(box, Loc.T("update.download"), Look.Yellow, () => Application.OpenURL(_info.url), 26);
      Ui.At(get.Rect, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(-170, 30), new Vector2(300, 72));
      get.Interactable = !string.IsNullOrEmpty(_info?.url);
      var other = Ui.Button(box, Loc.T(required ? "update.quit" : "update.later"), Look.Plum,
        required ? (Action)Application.Quit : () => gameObject.SetActive(false), 26);
      Ui.At(other.Rect, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(170, 30), new Vector2(300, 72));
    }

    static void Line(RectTransform box, string text, int size, Color color, float y, float h) {
      var t = Ui.Label(box, text, size, color);
      Ui.At(t.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, y), new Vector2(820, h));
      Ui.Fit(t, 11);
    }
  }
}
