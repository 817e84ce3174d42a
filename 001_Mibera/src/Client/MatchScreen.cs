using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client {
  // Placeholder: members only, written for real in its own change.
  public sealed class MatchScreen : MonoBehaviour {
    public static MatchScreen Create(Transform parent, GameApp app) {
      var go = new GameObject("Match");
      go.transform.SetParent(parent, false);
      return go.AddComponent<MatchScreen>();
    }
    public void Hide() => gameObject.SetActive(false);
    public void Begin(string token) { }
    public static Image ItemIcon(RectTransform parent, int item, float size) => null;
  }
}
