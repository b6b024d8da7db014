/*
 * Recolors the player and several related sprites when SkinModHelperPlus has one of three Norrilor
 * player skins selected. Each draw hook ends the current sprite batch and restarts it with the
 * color-grading effect, with a grade texture in sampler slot 1. That texture is a per-dash-count
 * grade, or the generated `palette` texture when `specialDash` is on. Load installs `On` hooks
 * plus a detour on `Sprite.Render`, and Unload removes them. Nearly every hook re-reads the skin
 * setting through `CheckSMHPlus`, so a skin change takes effect without reloading. Shared state:
 * `palette`, created in Initialize; `dashesHolder`, written by the player render hook and read by
 * the generic sprite hook; and statics that `PlayerConfig` reports for CelesteNet.
 */
using System;
using Monocle;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.Utils;
using FMOD.Studio;
using MonoMod.RuntimeDetour;
using On.Celeste;
using System.Reflection;
using Celeste;
using static Celeste.Level;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using Celeste.Mod.CelesteNet;
using Celeste.Mod.CelesteNet.Client.Components;
using Celeste.Mod.UI;
using Celeste.Mod.CelesteNet.DataTypes;

namespace Celeste.Mod.draroNia
{
    public partial class draroNiaModule : EverestModule
    {
        /// <summary>
        /// Refreshed by the PlayerSprite constructor hook from the current skin setting, and read
        /// by `PlayerConfig`.
        /// </summary>
        public static string selectionNorrilor = "norrilor";
        /// <summary>
        /// Set once during static initialization, then overwritten each time a PlayerSprite is
        /// constructed.
        /// </summary>
        private static bool norrilorEnable = CheckSMHPlus();
        /// <summary>
        /// Built in LoadContent from the compiled shader asset. It is used only while the player
        /// flashes while tired, and disposed in Unload.
        /// </summary>
        private static Effect FxNorrilorGrading;

        public static draroNiaModule Instance { get; private set; }
        /// <summary>
        /// Builds a fresh config object on every access, so callers get a snapshot of the statics
        /// at that moment rather than a live view.
        /// </summary>
        public static NorrilorConfig PlayerConfig => new NorrilorConfig {
            Enabled = norrilorEnable,
            selection = selectionNorrilor,
            color = colorNorrilor
        };
        public static string version = "1_0_0";
        /// <summary>
        /// Dash count of the last Player rendered. `norrilorImageRender` uses it so tagged props
        /// such as the payphone and lookout get the same grade as the player.
        /// </summary>
        private int dashesHolder = 1;
        /// <summary>
        /// Created in Initialize; every hook that binds `palette.colorGrade` needs Initialize to
        /// have run first. `writeNormal`/`writeBaddy` refill it from the hair color each player
        /// render.
        /// </summary>
        private ColorGradeManager palette;
        private Color currentColor = Calc.HexToColor("#ECE7FF");
        private int lastDash = 1;
        /// <summary>
        /// Five entries indexed by dash count clamped to 0..4. For example, 2 dashes selects the
        /// third color, and 6 dashes clamps to index 4.
        /// </summary>
        private Color[] dashes = {
            Calc.HexToColor("#E32490"),
            Calc.HexToColor("#ECE7FF"),
            Calc.HexToColor("#65D4FE"),
            Calc.HexToColor("#FFC014"),
            Calc.HexToColor("#17E3A2")
        };
        /// <summary>
        /// Same clamped indexing as `dashes`, used for the Badeline selection.
        /// </summary>
        private Color[] dashesBadeline = {
            Calc.HexToColor("#D92126"),
            Calc.HexToColor("#A5459E"),
            Calc.HexToColor("#649FFF"),
            Calc.HexToColor("#D87716"),
            Calc.HexToColor("#26D15B")
        };
        /// <summary>
        /// Set in Load from whether the CelesteNet client dependency is loaded. It gates the
        /// CelesteNet palette pushes.
        /// </summary>
        private bool cNet;
        /// <summary>
        /// Last enabled state pushed to CelesteNet, so `updatePaletteCelestenet` is called only
        /// when the state actually flips.
        /// </summary>
        private bool updateSkin;
        /// <summary>
        /// Last hair color seen while rendering with the skin on. Under CelesteNet, a change
        /// triggers a palette push.
        /// </summary>
        public static Color colorNorrilor;
        /// <summary>
        /// Kept so Unload can dispose the detour on `Sprite.Render`.
        /// </summary>
        private Hook spriteRender;
        /// <summary>
        /// Passed to `DependencyLoaded` in both Load and Unload to decide whether the CelesteNet
        /// render hook is attached.
        /// </summary>
        public static EverestModuleMetadata CelesteNetMeta = new EverestModuleMetadata() {
            Name = "CelesteNet.Client",
            Version = new Version(2, 2, 2),
        };
        /// <summary>
        /// Sets `Instance` so the static `Settings` accessor can reach this module's settings.
        /// </summary>
        public draroNiaModule()
        {
            Instance = this;
        }

        public override Type SettingsType => typeof(draroNiaModuleSettings);
        public static draroNiaModuleSettings Settings => (draroNiaModuleSettings) Instance._Settings;
        /// <summary>
        /// Settings object of SkinModHelperPlus, overwritten on every check that finds the
        /// dependency.
        /// </summary>
        private static EverestModuleSettings SkinModHelper_Settings;
        /// <summary>
        /// Returns true only when SkinModHelperPlus (0.9.5 or newer) is loaded and its
        /// `SelectedPlayerSkin` is one of the three Norrilor skin names. The setting is read by
        /// name through DynamicData rather than a typed field.
        /// </summary>
        private static bool CheckSMHPlus() {
            if (Everest.Loader.TryGetDependency(new EverestModuleMetadata() {Name = "SkinModHelperPlus", Version = new Version(0,9,5)}, out EverestModule module)) {
                SkinModHelper_Settings = module._Settings;
                return SkinModHelper_Settings != null && ((DynamicData.For(SkinModHelper_Settings).Get<string>("SelectedPlayerSkin") == "Fenvibex_Norrilor" || DynamicData.For(SkinModHelper_Settings).Get<string>("SelectedPlayerSkin") == "Fenvibex_Norrilor_Badeline") || DynamicData.For(SkinModHelper_Settings).Get<string>("SelectedPlayerSkin") == "Fenvibex_Norrilor_NB");
            } else { return false; }
        }
        /// <summary>
        /// Same dependency lookup, but checks `SelectedSilhouetteSkin` against the Norrilor
        /// silhouette name.
        /// </summary>
        private static bool CheckSMHPlusPB() {
            if (Everest.Loader.TryGetDependency(new EverestModuleMetadata() {Name = "SkinModHelperPlus", Version = new Version(0,9,5)}, out EverestModule module)) {
                SkinModHelper_Settings = module._Settings;
                return (SkinModHelper_Settings != null && DynamicData.For(SkinModHelper_Settings).Get<string>("SelectedSilhouetteSkin") == "Fenvibex_Norrilor_Silhouette");
            } else { return false; }
        }
        /// <summary>
        /// Maps the selected skin name to a selection key. For example,
        /// "Fenvibex_Norrilor_Badeline" yields "norrilorAlter_badeline"; any other name leaves
        /// selection null and returns false.
        /// </summary>
        private static bool CheckSMHPlus(out string selection)
        {
            if (Everest.Loader.TryGetDependency(new EverestModuleMetadata() {Name = "SkinModHelperPlus", Version = new Version(0,9,5)}, out EverestModule module)) {
                SkinModHelper_Settings = module._Settings;
                string val = DynamicData.For(SkinModHelper_Settings).Get<string>("SelectedPlayerSkin");
                selection = null;
                switch (val) {
                    case "Fenvibex_Norrilor":
                        selection = "norrilor";
                        break;
                    case "Fenvibex_Norrilor_Badeline":
                        selection = "norrilorAlter_badeline";
                        break;
                    case "Fenvibex_Norrilor_NB":
                        selection = "norrilor_no_backpack";
                        break;
                }
                // True exactly when one of the three cases matched.
                return SkinModHelper_Settings != null && selection != null;
            } else { selection = null; return false; }
        }
        
        /// <summary>
        /// Attaches the render, hair, trail, dash, prop and sprite-bank hooks; Unload detaches the
        /// same set.
        /// </summary>
        public override void Load()
        {
            On.Celeste.PlayerSprite.ctor += norrilorConstructor;
            On.Celeste.Player.Render += norrilorRender;
            On.Celeste.Player.UpdateHair += NorrilorHair;
            On.Celeste.Player.GetCurrentTrailColor += NorrilorTrail;
            On.Celeste.Lookout.Update += norrilorLookout;
            On.Celeste.Payphone.Update += norrilorPayphone;
            On.Monocle.SpriteBank.Create += norrilorCreate;
            On.Monocle.SpriteBank.CreateOn += norrilorCreateOn;
            On.Celeste.PlayerDeadBody.Render += norrilorDeadbody;
            On.Celeste.WaveDashPlaybackTutorial.Render += norrilorTutorial;
            On.Celeste.WaveDashPlaybackTutorial.CreateTrail += norrilorTutorialTrail;
            On.Celeste.Player.DashUpdate += norrilorDashUpdate;

            // Routes every `Sprite.Render` call through `norrilorImageRender`. That hook only
            // changes drawing for sprites tagged by the Lookout and Payphone hooks.
            spriteRender = new Hook(
                typeof(Sprite).GetMethod("Render", BindingFlags.Public | BindingFlags.Instance),
                new Action<Action<Sprite>, Sprite>(norrilorImageRender)
            );
            
            // The event is looked up by reflection and skipped if absent. The handler is found by
            // name, so renaming it makes `GetMethod` return null and `CreateDelegate` throw.
            EventInfo onBeforePlayerRender = typeof(CriticalErrorHandler).GetEvent("OnBeforePlayerRender", BindingFlags.Static | BindingFlags.Public);
            if (onBeforePlayerRender != null) {
                Type eventHandlerType = onBeforePlayerRender.EventHandlerType;
                MethodInfo method = typeof(draroNiaModule).GetMethod("NorrilorBeforeErrorHandler");
                Delegate handlerDelegate = Delegate.CreateDelegate(eventHandlerType, null, method);
                onBeforePlayerRender.AddEventHandler(null, handlerDelegate);
            }

            // The CelesteNet render hook is attached only when the client is present, and
            // `updateSkin` is seeded with the current state.
            cNet = Everest.Loader.DependencyLoaded(CelesteNetMeta);
            if (cNet) {
                On.Celeste.PlayerSprite.Render += norrilorRenderCelestenet;

                updateSkin = CheckSMHPlus();
            }

        }

        /// <summary>
        /// Mirrors Load. Removing the event handler works because a newly built delegate with the
        /// same method and target compares equal to the one added.
        /// </summary>
        public override void Unload()
        {
            On.Celeste.PlayerSprite.ctor -= norrilorConstructor;
            On.Celeste.Player.Render -= norrilorRender;
            On.Celeste.Player.UpdateHair -= NorrilorHair;
            On.Celeste.Player.GetCurrentTrailColor -= NorrilorTrail;
            On.Celeste.Lookout.Update -= norrilorLookout;
            On.Celeste.Payphone.Update -= norrilorPayphone;
            On.Monocle.SpriteBank.Create -= norrilorCreate;
            On.Monocle.SpriteBank.CreateOn -= norrilorCreateOn;
            On.Celeste.PlayerDeadBody.Render -= norrilorDeadbody;
            On.Celeste.WaveDashPlaybackTutorial.Render -= norrilorTutorial;
            On.Celeste.WaveDashPlaybackTutorial.CreateTrail -= norrilorTutorialTrail;
            On.Celeste.Player.DashUpdate -= norrilorDashUpdate;

            spriteRender.Dispose();

            EventInfo onBeforePlayerRender = typeof(CriticalErrorHandler).GetEvent("OnBeforePlayerRender", BindingFlags.Static | BindingFlags.Public);
            if (onBeforePlayerRender != null) {
                Type eventHandlerType = onBeforePlayerRender.EventHandlerType;
                MethodInfo method = typeof(draroNiaModule).GetMethod("NorrilorBeforeErrorHandler");
                Delegate handlerDelegate = Delegate.CreateDelegate(eventHandlerType, null, method);
                onBeforePlayerRender.RemoveEventHandler(null, handlerDelegate);
            }

            // Repeats the dependency check here, since that is the condition under which Load
            // attached this hook.
            if (Everest.Loader.DependencyLoaded(CelesteNetMeta)) On.Celeste.PlayerSprite.Render -= norrilorRenderCelestenet;
            // Releases the shader created in LoadContent.
            FxNorrilorGrading.Dispose();
        }

        public override void LoadContent(bool firstLoad)
        {
            base.LoadContent(firstLoad);
            // Gets the graphics device from the content service provider and loads the compiled
            // shader bytes from the mod's assets.
            IGraphicsDeviceService graphicsDeviceService = Engine.Instance.Content.ServiceProvider.GetService(typeof(IGraphicsDeviceService)) as IGraphicsDeviceService;
            ModAsset asset = Everest.Content.Get("Effect/NorrilorShader.cso", true);

            FxNorrilorGrading = new Effect(graphicsDeviceService.GraphicsDevice, asset.Data);
        }
        
        public override void Initialize()
        {
            // Must run before any render hook, which reads `palette.colorGrade`. It is seeded from
            // the saved settings color.
            palette = new ColorGradeManager();
            palette.writeNormal(Settings.currentColor);
        }
        /// <summary>
        /// Receives the batch state by ref from the critical error handler before it draws the
        /// player. When the skin is on, only `effect` is replaced, and the grade is fixed to the
        /// one-dash texture for the normal or Badeline variant.
        /// </summary>
        public void NorrilorBeforeErrorHandler(
                ref SpriteSortMode sortMode,
                ref BlendState blendState,
                ref SamplerState samplerState,
                ref DepthStencilState depthStencilState,
                ref RasterizerState rasterizerState,
                ref Effect effect,
                ref Matrix matrix
        ) {
            string selection = "";
            if (CheckSMHPlus(out selection)) {
                // Slot 1 is cleared first and then bound to the chosen grade texture.
                Engine.Graphics.GraphicsDevice.Textures[1] = null;
    
                Effect grading = GFX.FxColorGrading;
                grading.CurrentTechnique = grading.Techniques["ColorGradeSingle"];

                if (selection == "norrilor" || selection == "norrilor_no_backpack") {
                    Engine.Graphics.GraphicsDevice.Textures[1] = GFX.ColorGrades["Dash1"].Texture.Texture_Safe;
                } else { Engine.Graphics.GraphicsDevice.Textures[1] = GFX.ColorGrades["Dash_Badeline1"].Texture.Texture_Safe; }
                effect = grading;
                
            }
        }

        /// <summary>
        /// Calls orig first so the sprite is fully built, then refreshes the statics `PlayerConfig`
        /// reports. Under CelesteNet it pushes a palette update only when `enable` differs from the
        /// last pushed value.
        /// </summary>
        private void norrilorConstructor(On.Celeste.PlayerSprite.orig_ctor orig, PlayerSprite self, PlayerSpriteMode mode) {
            orig(self, mode);
            string selection = "";
            bool enable = CheckSMHPlus(out selection);

            selectionNorrilor = selection;
            norrilorEnable = enable;
            
            if (cNet) {
                if (updateSkin != enable) {
                    Settings.updatePaletteCelestenet();
                    updateSkin = enable;
                }
            }
        }
        /// <summary>
        /// Wraps the player's draw in a graded batch. `dashesHolder` is recorded before the skin
        /// check, so other sprites track the dash count even when the skin is off.
        /// </summary>
        private void norrilorRender(On.Celeste.Player.orig_Render orig, Player self)
        {
            dashesHolder = self.Dashes;
            string selection = "";
            if (CheckSMHPlus(out selection)) {
                // Clamped to 0..4 to match the grade names. For example, 7 dashes gives "Dash4"
                // and -1 gives "Dash0"; the Badeline variant uses the "Dash_badeline" prefix.
                string dashCount = "Dash" + Math.Min(Math.Max(self.Dashes, 0), 4).ToString();
                if (!(selection == "norrilor" || selection == "norrilor_no_backpack")) dashCount = "Dash_badeline" + Math.Min(Math.Max(self.Dashes, 0), 4).ToString();

                // `flash` and `IsTired` are read through DynData. When both are true, the custom
                // shader replaces the standard grading effect.
                DynData<Player> self_data = new DynData<Player>(self);
                bool flash = self_data.Get<bool>("flash");
                bool IsTired = self_data.Get<bool>("IsTired");
                Engine.Graphics.GraphicsDevice.Textures[1] = null;

                Effect grading = GFX.FxColorGrading;
                grading.CurrentTechnique = grading.Techniques["ColorGradeSingle"];
                FxNorrilorGrading.CurrentTechnique = FxNorrilorGrading.Techniques["Colorgrade"];
                
                // The current batch's transform is read from its private field so the restarted
                // batch keeps the camera transform.
                DynData<SpriteBatch> spriteBatch_data = new DynData<SpriteBatch>(Draw.SpriteBatch);
                Matrix transformMatrix = (Matrix) spriteBatch_data["transformMatrix"];
                

                // The palette is regenerated every frame from the current hair color.
                if (selection != "norrilorAlter_badeline") palette.writeNormal(self.Hair.Color);
                else palette.writeBaddy(self.Hair.Color);

                // Under CelesteNet, the palette is pushed only when the hair color changes between
                // frames.
                if (cNet) if (colorNorrilor != self.Hair.Color) {
                    lastDash = self.Dashes;
                    colorNorrilor = self.Hair.Color;
                    Settings.updatePaletteCelestenet();
                }

                // Either the fixed grade for the clamped dash count, or the generated palette when
                // `specialDash` is on.
                if (!Settings.specialDash) Engine.Graphics.GraphicsDevice.Textures[1] = GFX.ColorGrades[dashCount].Texture.Texture_Safe;
                else Engine.Graphics.GraphicsDevice.Textures[1] = palette.colorGrade;

                // With Deferred sorting, sprites are drawn at End. Ending first flushes earlier
                // sprites under their own state, so only the player gets the effect.
                Draw.SpriteBatch.End();
                Draw.SpriteBatch.Begin(
                    SpriteSortMode.Deferred,
                    BlendState.AlphaBlend,
                    SamplerState.PointWrap,
                    DepthStencilState.None,
                    RasterizerState.CullNone, 
                    flash && IsTired ? FxNorrilorGrading : grading,
                    transformMatrix
                );

                orig(self);
                
                // Reopens the batch with the same transform and no effect, so whatever draws next
                // in this pass is ungraded.
                Draw.SpriteBatch.End();
                Draw.SpriteBatch.Begin(
                    SpriteSortMode.Deferred,
                    BlendState.AlphaBlend,
                    SamplerState.PointWrap,
                    DepthStencilState.None,
                    RasterizerState.CullNone, 
                    null,
                    transformMatrix
                );

                
            }
            else orig(self);
        }

        /// <summary>
        /// Without `specialDash`, the trail uses the skin's color for the clamped dash count. With
        /// `specialDash` on, or with the skin off, the game's own color is returned.
        /// </summary>
        private Color NorrilorTrail(On.Celeste.Player.orig_GetCurrentTrailColor orig, Player self)
        {
            string selection = "";
            if (!Settings.specialDash)
            {
                if (CheckSMHPlus(out selection)) {

                    if (selection == "norrilor" || selection == "norrilor_no_backpack") return dashes[Math.Min(Math.Max(self.Dashes, 0), 4)];
                    else if (selection == "norrilorAlter_badeline") return dashesBadeline[Math.Min(Math.Max(self.Dashes, 0), 4)];

                }
            }
                return orig(self);

        }

        /// <summary>
        /// Calls orig first, then overwrites the hair color with the skin's dash color. The feather
        /// state (`StStarFly`) is skipped so its hair color stays.
        /// </summary>
        private void NorrilorHair(On.Celeste.Player.orig_UpdateHair orig, Player self, bool applyGravity)
        {
            orig(self, applyGravity);
            string selection = "";
            if (!Settings.specialDash && self.StateMachine.State != Player.StStarFly) {
                if (CheckSMHPlus(out selection)) {

                    if (selection == "norrilor" || selection == "norrilor_no_backpack") self.Hair.Color = dashes[Math.Min(Math.Max(self.Dashes, 0), 4)];
                    else if (selection == "norrilorAlter_badeline" && self.StateMachine.State != Player.StStarFly) self.Hair.Color = dashesBadeline[Math.Min(Math.Max(self.Dashes, 0), 4)];

                }
            }
        }

        /// <summary>
        /// Tags the payphone sprite once, at its first update, with whether the skin was on at that
        /// moment. A null value means not yet tagged, and later skin changes do not re-tag it.
        /// </summary>
        private void norrilorPayphone(On.Celeste.Payphone.orig_Update orig, Payphone self)
        {
            DynamicData data = DynamicData.For(self.Sprite);
            if (!data.Get<bool?>("norrilor_Enabled").HasValue) {
                if (CheckSMHPlus()) data.Set("norrilor_Enabled", true);
                else data.Set("norrilor_Enabled", false);
            }
            orig(self);
        }
        /// <summary>
        /// Same one-time tagging as the payphone hook, applied to the lookout's sprite field.
        /// </summary>
        private void norrilorLookout(On.Celeste.Lookout.orig_Update orig, Lookout self)
        {   

            Sprite sprite = DynamicData.For(self).Get<Sprite>("sprite");
            DynamicData data = DynamicData.For(sprite);
            if (!data.Get<bool?>("norrilor_Enabled").HasValue) {
                if (CheckSMHPlus()) data.Set("norrilor_Enabled", true);
                else data.Set("norrilor_Enabled", false);
            }
            orig(self);
        }

        /// <summary>
        /// Runs for every Sprite drawn. Only sprites tagged true by the prop hooks are graded; all
        /// others go straight to orig.
        /// </summary>
        private void norrilorImageRender(Action<Sprite> orig, Sprite self)
        {
            DynamicData data = DynamicData.For(self);
            bool? isNorrilorEnabled = data.Get<bool?>("norrilor_Enabled");

            if (isNorrilorEnabled.HasValue && isNorrilorEnabled.Value) {
                Engine.Graphics.GraphicsDevice.Textures[1] = null;
                Effect grading = GFX.FxColorGrading;
                grading.CurrentTechnique = grading.Techniques["ColorGradeSingle"];

                DynData<SpriteBatch> spriteBatch_data = new DynData<SpriteBatch>(Draw.SpriteBatch);
                Matrix transformMatrix = (Matrix) spriteBatch_data["transformMatrix"];

                // The return value is ignored because the tag already decided enablement. If the
                // skin has since changed, `selection` is null and the palette branch below is
                // taken.
                CheckSMHPlus(out string selection);

                if (!Settings.specialDash && (selection == "norrilor" || selection == "norrilor_no_backpack")) {
                    // Uses the dash count of the last rendered player, clamped like the player
                    // hook.
                    string dashCount = "Dash" + Math.Min(Math.Max(dashesHolder, 0), 4).ToString();          
                    Engine.Graphics.GraphicsDevice.Textures[1] = GFX.ColorGrades[dashCount].Texture.Texture_Safe;
                    
                } else if (!Settings.specialDash && selection == "norrilorAlter_badeline") {
                    string dashCount = "Dash_badeline" + Math.Min(Math.Max(dashesHolder, 0), 4).ToString();          
                    Engine.Graphics.GraphicsDevice.Textures[1] = GFX.ColorGrades[dashCount].Texture.Texture_Safe;

                }
                else {
                    // Reached when `specialDash` is on, or when the selection is not one of the
                    // known keys.
                    Engine.Graphics.GraphicsDevice.Textures[1] = palette.colorGrade;
                    
                }

                // Same flush-then-regrade pattern as `norrilorRender`, ending with an ungraded
                // batch.
                Draw.SpriteBatch.End();
                Draw.SpriteBatch.Begin(
                    SpriteSortMode.Deferred,
                    BlendState.AlphaBlend,
                    SamplerState.PointWrap,
                    DepthStencilState.None,
                    RasterizerState.CullNone, 
                    grading,
                    transformMatrix
                );
                
                orig(self);
                
                
                Draw.SpriteBatch.End();

                Draw.SpriteBatch.Begin(
                    SpriteSortMode.Deferred,
                    BlendState.AlphaBlend,
                    SamplerState.PointWrap,
                    DepthStencilState.None,
                    RasterizerState.CullNone, 
                    null,
                    transformMatrix
                );
                
            } else {
                orig(self);
            }
        }
        /// <summary>
        /// Grades the dead body using the dash count of the Player stored in the body, so it
        /// matches the player's last state.
        /// </summary>
        private void norrilorDeadbody(On.Celeste.PlayerDeadBody.orig_Render orig, PlayerDeadBody self)
        {

            DynData<PlayerDeadBody> data = new DynData<PlayerDeadBody>(self);
            int dashesHolder = data.Get<Player>("player").Dashes;
            Color initialHairColor = data.Get<Color>("initialHairColor");

            string selection = "";
            if (CheckSMHPlus(out selection)) {
                Engine.Graphics.GraphicsDevice.Textures[1] = null;
                
                
                Effect grading = GFX.FxColorGrading;
                grading.CurrentTechnique = grading.Techniques["ColorGradeSingle"];

                string dashCount = "";

                if (selection == "norrilor" || selection == "norrilor_no_backpack") {
                    dashCount = "Dash" + Math.Min(Math.Max(dashesHolder, 0), 4).ToString();          
                } else {  
                    // Any selection other than the two plain Norrilor keys uses the Badeline
                    // grade.
                    dashCount = "Dash_badeline" + Math.Min(Math.Max(dashesHolder, 0), 4).ToString();          
                }
                
                DynData<SpriteBatch> spriteBatch_data = new DynData<SpriteBatch>(Draw.SpriteBatch);
                Matrix transformMatrix = (Matrix) spriteBatch_data["transformMatrix"];

                
                // `specialDash` switches to the generated palette, as in the player render hook.
                if (!Settings.specialDash) Engine.Graphics.GraphicsDevice.Textures[1] = GFX.ColorGrades[dashCount].Texture.Texture_Safe;
                else Engine.Graphics.GraphicsDevice.Textures[1] = palette.colorGrade;

                Draw.SpriteBatch.End();
                Draw.SpriteBatch.Begin(
                    SpriteSortMode.Deferred,
                    BlendState.AlphaBlend,
                    SamplerState.PointWrap,
                    DepthStencilState.None,
                    RasterizerState.CullNone, 
                    grading,
                    transformMatrix
                );
                
                orig(self);
                
                
                Draw.SpriteBatch.End();

                Draw.SpriteBatch.Begin(
                    SpriteSortMode.Deferred,
                    BlendState.AlphaBlend,
                    SamplerState.PointWrap,
                    DepthStencilState.None,
                    RasterizerState.CullNone, 
                    null,
                    transformMatrix
                );


            }
            else orig(self);
                
        }

        /// <summary>
        /// Recolors dash particles by temporarily replacing the static particle types while orig
        /// runs, then restoring them. The non-short-circuit `|` makes the silhouette skin force the
        /// normal palette.
        /// </summary>
        private int norrilorDashUpdate(On.Celeste.Player.orig_DashUpdate orig, Player self)
        {
            string selection = "";
            bool silhouette = CheckSMHPlusPB();

            if (!Settings.specialDash) {
                if (CheckSMHPlus(out selection)) {
                    Color dashColor;
                    if ((selection == "norrilor" || selection == "norrilor_no_backpack") | silhouette) {
                        dashColor = dashes[Math.Min(Math.Max(self.Dashes, 0), 4)];
                    } else {
                        dashColor = dashesBadeline[Math.Min(Math.Max(self.Dashes, 0), 4)];
                    }

                    // The originals are saved so the global particle types go back to normal after
                    // this dash update.
                    ParticleType P_DashA_Holder = Player.P_DashA;
                    ParticleType P_DashB_Holder = Player.P_DashB;
                    ParticleType P_DashBadB_Holder = Player.P_DashBadB;

                    Player.P_DashA = new ParticleType(Player.P_DashA) { Color = dashColor, Color2 = dashColor };
                    // Both are copies of the recolored `P_DashA`, so all three particle kinds
                    // share the dash color during orig.
                    Player.P_DashB = new ParticleType(Player.P_DashA); 
                    Player.P_DashBadB = new ParticleType(Player.P_DashA);

                    int result = orig(self);

                    Player.P_DashA = P_DashA_Holder;
                    Player.P_DashB = P_DashB_Holder;
                    Player.P_DashBadB = P_DashBadB_Holder;

                    return result;
                }
            }

            return orig(self);
        }

        
        /// <summary>
        /// Replaces the tutorial's trail creation entirely when the skin is on. The snapshot uses
        /// the zero-dash color and carries the tutorial's tag so the render hook below draws it.
        /// </summary>
        private void norrilorTutorialTrail(On.Celeste.WaveDashPlaybackTutorial.orig_CreateTrail orig, WaveDashPlaybackTutorial self) 
        {
            DynData<WaveDashPlaybackTutorial> data = new DynData<WaveDashPlaybackTutorial>(self);
            int tag = data.Get<int>("tag");
            PlayerPlayback Playback = data.Get<PlayerPlayback>("Playback");

            string selection = "";
            if (CheckSMHPlus(out selection)) {
                Color dashColor;

                if (selection == "norrilorAlter_badeline") {
                    dashColor = dashesBadeline[0];
                } else dashColor = dashes[0];

                TrailManager.Add(Playback.Position, Playback.Sprite, Playback.Hair, Playback.Sprite.Scale, dashColor).Tag = tag;          
            }
            else orig(self);
        }
        /// <summary>
        /// Re-implements the tutorial render under grading with `palette.colorGrade`, whatever
        /// `specialDash` says. Tag-matched trails, slash effects and speed rings are drawn first,
        /// then the playback, then `OnRender`.
        /// </summary>
        private void norrilorTutorial(On.Celeste.WaveDashPlaybackTutorial.orig_Render orig, WaveDashPlaybackTutorial self, Vector2 position, float scale) 
        {
            DynData<WaveDashPlaybackTutorial> data = new DynData<WaveDashPlaybackTutorial>(self);
            int tag = data.Get<int>("tag");
            bool hasUpdated = data.Get<bool>("hasUpdated");
            PlayerPlayback Playback = data.Get<PlayerPlayback>("Playback");
            
            if (CheckSMHPlus()) {
                Engine.Graphics.GraphicsDevice.Textures[1] = null;
                
                Effect grading = GFX.FxColorGrading;
                grading.CurrentTechnique = grading.Techniques["ColorGradeSingle"];
                
                Engine.Graphics.GraphicsDevice.Textures[1] = palette.colorGrade;
                // A fixed 4x scale, then translation to the preview position.
                Matrix matrix = Matrix.CreateScale(4f) * Matrix.CreateTranslation(position.X, position.Y, 0.0f);

                Draw.SpriteBatch.End();
                Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, grading, matrix);

                foreach (TrailManager.Snapshot snapshot in Engine.Scene.Tracker.GetEntities<TrailManager.Snapshot>()) {
                    if (snapshot.Tag == tag) snapshot.Render();
                }
                foreach (SlashFx slashFx in Engine.Scene.Tracker.GetEntities<SlashFx>()) {
                    if (slashFx.Tag == tag && slashFx.Visible) slashFx.Render();
                }
                foreach (SpeedRing speedRing in Engine.Scene.Tracker.GetEntities<SpeedRing>()) {
                    if (speedRing.Tag == tag) speedRing.Render();
                }

                if (Playback.Visible && hasUpdated) Playback.Render();
                if (self.OnRender != null) self.OnRender();
                Draw.SpriteBatch.End();
                // Ends with a default `Begin()` rather than the batch state that was active
                // before.
                Draw.SpriteBatch.Begin();
            }
            else orig(self, position, scale);

        }

        /// <summary>
        /// Redirects sprite creation to a skin-specific entry when the skin is on. For example, id
        /// "player" becomes "norrilor_player" if that key exists. The Badeline selection tries
        /// "fuwiebaddy_" first and falls back to "norrilor_"; with no match, the original id is
        /// used.
        /// </summary>
        private Sprite norrilorCreateOn(On.Monocle.SpriteBank.orig_CreateOn orig, SpriteBank self, Sprite sprite, string id)
        {
            string selection = "";
            string id_Norrilor = "norrilor_" + id;
            bool enable = CheckSMHPlus(out selection);
            if (selection == "norrilorAlter_badeline") {
                id_Norrilor = "fuwiebaddy_" + id;
                if (!self.SpriteData.ContainsKey(id_Norrilor)) id_Norrilor = "norrilor_" + id;
            }
            if (self.SpriteData.ContainsKey(id_Norrilor) & enable) id = id_Norrilor;  
            return orig(self, sprite, id);
        }
        /// <summary>
        /// Same id redirection as `norrilorCreateOn`, for sprites created fresh.
        /// </summary>
        private Sprite norrilorCreate(On.Monocle.SpriteBank.orig_Create orig, SpriteBank self, string id)
        {
            string selection = "";
            string id_Norrilor = "norrilor_" + id;
            bool enable = CheckSMHPlus(out selection);
            if (selection == "norrilorAlter_badeline") {
                id_Norrilor = "fuwiebaddy_" + id;
                if (!self.SpriteData.ContainsKey(id_Norrilor)) id_Norrilor = "norrilor_" + id;
            }
            if (self.SpriteData.ContainsKey(id_Norrilor) & enable) id = id_Norrilor;  
            return orig(self, id);
        }

        /// <summary>
        /// Rebuilds a PlayerSprite only when the requested state differs from the
        /// `NorrilorCnet_enabled` flag stored on it. Modes other than the three handled return
        /// without updating the flag.
        /// </summary>
        public void trySwapSkin(PlayerSprite sprite, bool enable, string selection) {
            DynData<PlayerSprite> data = new DynData<PlayerSprite>(sprite);
            bool norrilorEnabled = false;
            bool? holder = data.Get<bool?>("NorrilorCnet_enabled");
            if (holder.HasValue) norrilorEnabled = holder.Value;
            
            if (!(norrilorEnabled == enable)) {
                String skin;
                // When enabled, the selection key is the sprite id; otherwise the vanilla id for
                // that mode is used.
                switch (sprite.Mode) {
                    case PlayerSpriteMode.Madeline:
                        skin = enable ? selection : "player";                    
                        break;
                    case PlayerSpriteMode.MadelineNoBackpack:
                        skin = enable ? selection : "player_no_backpack";                    
                        break;
                    case PlayerSpriteMode.Playback:
                        skin = enable ? selection : "player_playback";
                        break;
                    default:
                        return;
                }
                data["NorrilorCnet_enabled"] = enable;


                Vector2 position = sprite.Position;
                Color color = sprite.Color;
                string animation = sprite.CurrentAnimationID;
                int animationFrame = sprite.CurrentAnimationFrame;

                // This call also passes through `norrilorCreateOn`, so a prefixed entry for `skin`
                // can still replace the id.
                GFX.SpriteBank.CreateOn(sprite, skin);
                // Position, color and the current animation and frame are restored, since CreateOn
                // reloads the sprite data.
                sprite.Position = position;
                sprite.SetColor(color);
                // An empty animation id means nothing was playing, so nothing is replayed.
                if (animation != "") {
                    sprite.Play(animation, false, false);
                    sprite.SetAnimationFrame(animationFrame);
                }

                
            }

        }
    }
}
