/*
 * Holds one player's skin choice and answers whether it applies and which colour to use, either
 * for the local player or for a remote ghost.
 */
using MonoMod.Cil;
using Microsoft.Xna.Framework;
using Celeste.Mod.CelesteNet.Client.Entities;

namespace Celeste.Mod.draroNia
{
    public class NorrilorConfig
    {

        public bool Enabled;
        public string selection;
        public Color color;

        private static draroNiaModuleSettings Settings => draroNiaModule.Settings;

        public bool IsEnabled(Player player)
        {
            return Enabled;
        }


        public bool IsEnabled(Ghost ghost)
        {
            // For ghosts the config must be enabled, and the local settings must allow CelesteNet
            // display with sync mode 0 or 1.
            return Settings.cNetEnable && Enabled && (Settings.cNetSyncMode == 0 || Settings.cNetSyncMode == 1);
        }

        public Color GetColor(Player player)
        {
            return player.Hair.GetHairColor(0);
        }

        public Color GetColor(Ghost ghost)
        {
            if (ghost.Hair != null && ghost.Sprite.HairCount > 0)
            {
                return ghost.Hair.GetHairColor(0);
            }
            return new Color(0, 0, 0);
        }
    }
}
