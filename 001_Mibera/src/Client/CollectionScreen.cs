using UnityEngine;

namespace Mibera.Client {
  // Placeholder: members only, written for real in its own change.
  public sealed class CollectionScreen : MonoBehaviour {
    public void Hide() => gameObject.SetActive(false);
    public bool OpenFirstUpgradable() => false;
    public void PressUpgrade() { }
  }
}
