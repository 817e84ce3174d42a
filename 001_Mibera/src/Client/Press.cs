using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Mibera.Client
{
    /// <summary>
    /// Retour tactile des boutons : légère descente au clic, petit relèvement au survol, retour
    /// élastique au relâché. Attaché automatiquement par <see cref="Ui.Button"/>.
    /// </summary>
    public sealed class Press : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        private float _target = 1f;
        private float _scale = 1f;
        private Selectable _sel;

        /// <summary>
        /// This is null when no Selectable sits on the object, and the effect then reacts to every
        /// pointer event.
        /// </summary>
        private void Awake() => _sel = GetComponent<Selectable>();

        public void OnPointerEnter(PointerEventData e) { if (Usable) _target = 1.04f; }
        public void OnPointerExit(PointerEventData e) => _target = 1f;
        public void OnPointerDown(PointerEventData e) { if (Usable) _target = 0.95f; }
        /// <summary>
        /// Exiting and releasing always reset the target, so a button that is disabled while
        /// pressed still springs back.
        /// </summary>
        public void OnPointerUp(PointerEventData e) => _target = 1f;

        private bool Usable => _sel == null || _sel.IsInteractable();

        private void Update()
        {
            // Using an exponential factor makes the easing independent of frame rate, and unscaled
            // time keeps it moving while the game is paused.
            _scale = Mathf.Lerp(_scale, _target, 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
            transform.localScale = new Vector3(_scale, _scale, 1f);
        }
    }
}
