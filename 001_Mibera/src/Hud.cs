using UnityEngine;

namespace Mibera
{
    // Placeholder: members only, written for real in its own change.
    public sealed class Hud : MonoBehaviour
    {
        public static Hud Create(Canvas canvas, Camera cam) => canvas.gameObject.AddComponent<Hud>();
        public void Track(UnitView v) { }
        public void Untrack(UnitView v) { }
        public void Pop(Vector3 world, string text, Color color, float scale) { }
        public void Clear() { }
    }
}
