using UnityEngine;

namespace Mibera.Client {
  // Placeholder: members only, written for real in its own change.
  public sealed class LobbyScreen : MonoBehaviour {
    public bool Visible => gameObject.activeSelf;
    public bool Busy => false;
    public static LobbyScreen Create(Transform parent, GameApp app) {
      var go = new GameObject("Lobby");
      go.transform.SetParent(parent, false);
      return go.AddComponent<LobbyScreen>();
    }
    public void Show() => gameObject.SetActive(true);
    public void Hide() => gameObject.SetActive(false);
    public void ShowCollection() { }
    public void ShowSettings() { }
    public bool OpenFirstReady() => false;
  }
}
