using UnityEngine;

namespace Mibera.Client {
  // Placeholder: members only, written for real in its own change.
  public sealed class Updater : MonoBehaviour {
    public static string Tag => "mibera/" + Application.version;
    public static Updater Create(Transform parent, GameApp app) => parent.gameObject.AddComponent<Updater>();
    public void Check() { }
    public void Required() { }
  }
}
