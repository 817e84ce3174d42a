using UnityEngine;

namespace Mibera
{
    // Placeholder: members only, written for real in its own change.
    public sealed class Projectile : MonoBehaviour
    {
        public TrailRenderer Trail;
        public MeshRenderer Renderer;
        public void Begin(Vector3 from, Transform to, float duration, Color color, float arc, float size) { }
        public bool Tick(float dt) => false;
    }
}
