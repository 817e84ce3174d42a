using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Mibera
{
    /// <summary>
    /// Réduction de mouvement : lue dans les réglages d'animation de l'OS ou
    /// forcée par la ligne de commande.
    /// </summary>
    public static class Accessibility
    {
        public static bool ReduceMotion;

        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni);

        /// <summary>
        /// Call this before Shake is relied on. The command-line flag takes priority over the OS
        /// setting.
        /// </summary>
        public static void Detect()
        {
            // -reducemotion force l'option sans passer par Windows.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-reducemotion") >= 0)
            {
                ReduceMotion = true;
                return;
            }
            try
            {
                bool animOn;
                bool ok = SystemParametersInfo(0x1042, 0, out animOn, 0);
                // Motion is reduced only when the call succeeds and reports animations off.
                ReduceMotion = ok && !animOn;
            }
            catch (Exception)
            {
                // If the native call throws, for example where user32 is absent, motion stays on.
                ReduceMotion = false;
            }
        }
    }
}
