/*
 * Sets up the scene's sun, ambient light and global post-processing, and runs a loading warmup.
 * Light and PostFx each create a child object under the given parent and configure it. Warmup is a
 * coroutine: it covers the canvas, freezes time while Fx.Warm runs for three frames, then restores
 * the previous time scale and fades the cover out.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Mibera
{
    public static class Stage
    {
        /// Une lumière unique, du ciel, et un éclairage ambiant à trois tons.
        public static void Light(Transform parent)
        {
            var go = new GameObject("Soleil");
            go.transform.SetParent(parent, false);
            // A 48° downward tilt and a -38° turn around Y give the sun a slanted angle, so
            // shadows fall diagonally.
            go.transform.rotation = Quaternion.Euler(48, -38, 0);
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.color = new Color(1f, 0.93f, 0.82f);
            l.intensity = 1.25f;
            // Ombres dures en qualité basse, douces sinon.
            l.shadows = Quality.Current == Quality.Tier.Low ? LightShadows.Hard : LightShadows.Soft;
            l.shadowStrength = 0.75f;

            // Trilight blends the sky, equator and ground colours set on the next three lines.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.62f, 0.60f, 0.78f);
            RenderSettings.ambientEquatorColor = new Color(0.58f, 0.50f, 0.55f);
            RenderSettings.ambientGroundColor = new Color(0.30f, 0.26f, 0.22f);
            RenderSettings.fog = false;
        }

        /// Post-FX global : bloom, tonemapping neutre, vignette, saturation et
        /// contraste. Un volume global dans la scène.
        public static void PostFx(Transform parent)
        {
            var go = new GameObject("PostEffets");
            go.transform.SetParent(parent, false);
            var vol = go.AddComponent<Volume>();
            vol.isGlobal = true;
            // The profile is built at runtime rather than loaded as an asset, then assigned as
            // sharedProfile.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var bloom = profile.Add<Bloom>(true);
            bloom.intensity.Override(0.55f);
            // A threshold above 1 means only HDR values brighter than white produce bloom.
            bloom.threshold.Override(1.05f);
            bloom.scatter.Override(0.6f);
            var tone = profile.Add<Tonemapping>(true);
            tone.mode.Override(TonemappingMode.Neutral);
            var vig = profile.Add<Vignette>(true);
            vig.intensity.Override(0.22f);
            vig.smoothness.Override(0.5f);
            var cg = profile.Add<ColorAdjustments>(true);
            // Saturation and contrast use a -100 to 100 scale, so 8 and 6 are slight boosts.
            cg.saturation.Override(8);
            cg.contrast.Override(6);
            vol.sharedProfile = profile;
        }

        /// Chauffe des effets devant la caméra, temps figé, pendant trois images.
        /// Montre un voile plein écran le temps de la chauffe, puis l’efface en 0,25 s.
        public static IEnumerator Warmup(Canvas canvas, Transform camera)
        {
            var cover = new GameObject("Chargement", typeof(RectTransform));
            cover.transform.SetParent(canvas.transform, false);
            var cr = (RectTransform)cover.transform;
            cr.anchorMin = Vector2.zero; cr.anchorMax = Vector2.one;
            cr.offsetMin = cr.offsetMax = Vector2.zero;
            // Being the last sibling draws the cover above every other element on the canvas.
            cr.SetAsLastSibling();
            cover.AddComponent<Image>().color = new Color(0.16f, 0.11f, 0.22f, 1f);
            var group = cover.AddComponent<CanvasGroup>();

            // Saving the current scale lets a value other than 1 come back unchanged after the
            // freeze.
            float before = Time.timeScale;
            Time.timeScale = 0;
            Fx.Warm(camera.position + camera.forward * 6f);
            // WaitForEndOfFrame does not depend on timeScale, so these frames still pass while
            // time is frozen.
            for (int i = 0; i < 3; i++) yield return new WaitForEndOfFrame();
            Time.timeScale = before;
            // Unscaled time keeps the fade independent of timeScale. At 60 fps it lasts about 15
            // frames, with alpha dropping about 0.067 each frame.
            for (float t = 0; t < 0.25f; t += Time.unscaledDeltaTime)
            {
                group.alpha = 1f - t / 0.25f;
                yield return null;
            }
            UnityEngine.Object.Destroy(cover);
        }
    }
}
