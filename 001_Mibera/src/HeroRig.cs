using UnityEngine;

namespace Mibera
{
    /// <summary>Description d'un modèle : ses repères (pieds, main droite, tête) et ses
    /// allures à l'échelle 1, que la vue et les bancs de mesure lisent.</summary>
    public sealed class HeroRig : MonoBehaviour
    {
        public Transform[] Feet = new Transform[0];
        public Transform HandR, Head;
        // Allures en m/s à l'échelle 1 : ×1.78 elles encadrent les 2.4 m/s d'un pas de combat.
        public float WalkSpeed = 0.8f, RunSpeed = 1.4f;

        /// <summary>Premier descendant portant ce nom, en profondeur ; null s'il n'y en a pas.</summary>
        public static Transform Find(Transform root, string name)
        {
            if (root == null) return null;
            for (int i = 0; i < root.childCount; i++)
            {
                var c = root.GetChild(i);
                if (c.name == name) return c;
                var deeper = Find(c, name);
                if (deeper != null) return deeper;
            }
            return null;
        }
    }
}
