using UnityEngine;

namespace Mibera
{
    /// <summary>Lueur volante du pool de Fx : ligne droite vers la position courante de la
    /// cible, plus une cloche de hauteur <c>arc</c>.</summary>
    public sealed class Projectile : MonoBehaviour
    {
        public TrailRenderer Trail;
        public MeshRenderer Renderer;

        Vector3 _from, _end;
        Transform _to;
        UnitView _unit;
        float _t, _duration, _arc;
        Material _mat;

        public void Begin(Vector3 from, Transform to, float duration, Color color, float arc, float size)
        {
            gameObject.SetActive(true);
            _from = _end = from;
            _to = to;
            _unit = to != null ? to.GetComponent<UnitView>() : null;
            _t = 0f;
            _duration = Mathf.Max(duration, 0.01f);
            _arc = arc;
            transform.position = from;
            transform.localScale = Vector3.one * size;
            // Le matériau de Fx est partagé : chaque projectile du pool garde sa copie pour sa couleur.
            if (_mat == null)
            {
                _mat = new Material(Renderer.sharedMaterial);
                Renderer.sharedMaterial = _mat;
                if (Trail != null) Trail.sharedMaterial = _mat;
            }
            _mat.SetColor("_BaseColor", color);
            if (Trail != null)
            {
                Trail.widthMultiplier = size;
                Trail.emitting = Quality.Trails;
                // Vidée après le saut au départ, sinon la traînée relierait l'ancien point d'arrivée.
                Trail.Clear();
            }
        }

        public bool Tick(float dt)
        {
            _t += dt;
            // Une cible détruite en vol laisse le projectile finir au dernier point connu.
            if (_to != null) _end = _unit != null ? _unit.Chest : _to.position;
            float k = Mathf.Clamp01(_t / _duration);
            transform.position = Vector3.Lerp(_from, _end, k) + Vector3.up * (4f * _arc * k * (1f - k));
            var cam = Camera.main;
            if (cam != null) transform.rotation = cam.transform.rotation;
            return k < 1f;
        }
    }
}
