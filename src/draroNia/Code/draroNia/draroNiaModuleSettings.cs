/*
 * Holds the mod's settings with their defaults, and on request has the running CelesteNet
 * component, if there is one, send the palette skin.
 */
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.draroNia
{
    public class draroNiaModuleSettings : EverestModuleSettings
    {
        public bool cNetEnable { get; set; } = true;
        public int cNetSyncMode { get; set; } = 0;
        public bool specialDash { get; set; } = false;
        public Color currentColor { get; set; } = Calc.HexToColor("#ECE7FF");

        public void updatePaletteCelestenet()
        {
            CelesteNetNorrilorComponent.Instance?.SendPaletteSkin();
        }
    }
}
