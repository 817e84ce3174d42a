using UnityEngine;

namespace Mibera
{
    // Placeholder: members only, written for real in its own change.
    public sealed class HeroRig : MonoBehaviour
    {
        public Transform[] Feet = new Transform[0];
        public Transform HandR, Head;
        public float WalkSpeed, RunSpeed;

        public static Transform Find(Transform root, string name) => null;
    }
}
