/*
 * Draws other players' CelesteNet ghosts in the skin they relayed. This PlayerSprite.Render
 * handler renders normally unless the sprite belongs to a ghost whose player ID has a relayed
 * config. Otherwise it swaps the sprite to the chosen selection. When that selection is enabled,
 * it redraws the sprite in a batch restarted with the colour-grading shader over a palette filled
 * from GetColor's colour.
 */
using Celeste.Mod.CelesteNet.Client.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.draroNia
{
    public partial class draroNiaModule
    {
        private ColorGradeManager paletteCelestenet;

        private void norrilorRenderCelestenet(On.Celeste.PlayerSprite.orig_Render orig, PlayerSprite self)
        {
            Ghost ghost = self.Entity as Ghost;
            NorrilorConfig config = null;
            if (ghost == null || CelesteNetNorrilorComponent.Instance == null || !CelesteNetNorrilorComponent.Instance.Configs.TryGetValue(ghost.PlayerInfo.ID, out config)) {
                orig(self);
                return;
            }

            bool enable = config.IsEnabled(ghost);
            trySwapSkin(self, enable, config.selection);
            if (!enable) {
                orig(self);
                return;
            }

            // One palette is made on first use, shared by all ghosts and rewritten before each
            // enabled ghost is drawn.
            if (paletteCelestenet == null) paletteCelestenet = new ColorGradeManager();
            // The ghost test shows what the badeline palette holds: the colour at index 15 * 256,
            // and that colour made 51 darker per channel at 15 * 256 + 15.
            if (config.selection != "norrilorAlter_badeline") paletteCelestenet.writeNormal(config.GetColor(ghost));
            else paletteCelestenet.writeBaddy(config.GetColor(ghost));

            Effect grading = GFX.FxColorGrading;
            grading.CurrentTechnique = grading.Techniques["ColorGradeSingle"];
            Engine.Graphics.GraphicsDevice.Textures[1] = paletteCelestenet.colorGrade;

            // The batch's transform is private, so it is read through DynData and the restarted
            // batch keeps it.
            DynData<SpriteBatch> spriteBatch_data = new DynData<SpriteBatch>(Draw.SpriteBatch);
            Matrix transformMatrix = (Matrix) spriteBatch_data["transformMatrix"];

            Draw.SpriteBatch.End();
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, grading, transformMatrix);
            orig(self);
            Draw.SpriteBatch.End();
            // The batch is reopened with no effect, so draws after the ghost are not graded.
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, null, transformMatrix);
        }
    }
}
