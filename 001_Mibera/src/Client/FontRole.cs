using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client
{
    /// <summary>
    /// Marque un texte appartenant à l'interface localisée : à la bascule de langue,
    /// la scène le redessine (police résolue selon la langue courante).
    /// </summary>
    public sealed class FontRole : MonoBehaviour
    {
        /// <summary>Police d'affichage (noms propres) au lieu de la police de corps.</summary>
        public bool Display;
        /// <summary>Texte d'origine jeu (dialogue, narration, combat) : jamais localisé.</summary>
        public bool Fixed;
    }
}
