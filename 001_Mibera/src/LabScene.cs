using System.Collections;
using Mibera.Client;
using UnityEngine;

namespace Mibera
{
    /// <summary>
    /// Scène 1, le lab : le plateau, la caméra, les effets et le combat de démonstration sous
    /// LabUI. Les bancs de mesure partent d'ici, chacun sur son réglage de la ligne de commande.
    /// </summary>
    public sealed class LabScene : MonoBehaviour
    {
        IEnumerator Start()
        {
            Loc.Init(GameApp.Arg("-lang"));
            Accessibility.Detect();
            var rig = CameraRig.Create(transform);
            Quality.Apply(Quality.Detect());
            Sfx.Init(transform);
            Stage.Light(transform);
            Stage.PostFx(transform);
            Board.Create(transform);
            Fx.Create(transform);

            var ui = LabUI.Create(transform);
            var director = new GameObject("Combat").AddComponent<BattleDirector>();
            director.transform.SetParent(transform, false);
            director.Rig = rig;
            director.Hud = Hud.Create(ui.Canvas, rig.Cam);
            director.OnEnd = ui.ShowBanner;
            ui.Director = director;
            ui.Rig = rig;
            ui.Build();
            yield return Stage.Warmup(ui.Canvas, rig.transform);

            string only = GameApp.Arg("-only");
            if (GameApp.Arg("-locobench") is string loco)
            {
                // Le banc place lui-même la caméra à chaque image : le cadrage du rig l'écraserait.
                rig.enabled = false;
                yield return LocoBench.Run(transform, rig.Cam, loco, only, GameApp.Has("-strip"));
                Application.Quit();
            }
            else if (GameApp.Arg("-skills") is string skills)
            {
                var run = StartCoroutine(LocoBench.Skills(transform, rig.Cam, rig, skills, only));
                // The bench has placed the camera before its first wait; the rig keeps that pose
                // and adds only its shakes and punches.
                rig.Override = true;
                rig.OverridePos = rig.transform.position;
                rig.OverrideRot = rig.transform.rotation;
                yield return run;
                Application.Quit();
            }
            else if (GameApp.Arg("-animqa") is string qaDir)
            {
                var qa = AnimQa.Attach(director, qaDir);
                bool done = false;
                director.OnFinished = () => done = true;
                int battles = int.TryParse(GameApp.Arg("-battles"), out int n) ? n : 10;
                for (int i = 0; i < battles; i++)
                {
                    done = false;
                    director.BeginRandom(i + 1, 6);
                    while (!done) yield return null;
                    qa.NextBattle();
                }
                qa.Save();
                Application.Quit();
            }
            else director.Begin();
        }
    }
}
