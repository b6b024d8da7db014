// Stand-in for the game, Celeste: the entities and members draroNia touches. Hooked methods run
// their On.Celeste handlers with their own body as orig; a draw is noted by the SpriteBatch.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste
{
    public class Celeste : Engine
    {
        public static new Celeste Instance { get; private set; }
        public Celeste() { Instance = this; }
    }

    public static class GFX
    {
        /// <summary>
        /// In the game this effect is loaded from the content files. Here it is an effect with no
        /// device and no shader code.
        /// </summary>
        public static readonly Effect FxColorGrading = new Effect(null, null) { Name = "ColorGrade" };
        public static readonly Dictionary<string, MTexture> ColorGrades = new Dictionary<string, MTexture>(StringComparer.OrdinalIgnoreCase) { ["none"] = new MTexture(Identity()) };
        public static readonly SpriteBank SpriteBank = new SpriteBank();

        static GFX()
        {
            foreach (string id in new[] { "player", "player_no_backpack", "player_playback", "lookout", "payphone" }) SpriteBank.SpriteData[id] = id;
        }

        // The identity grade: red along each 16 pixels, green down, blue across the 16 cells.
        private static Texture2D Identity()
        {
            Color[] pixels = new Color[16 * 16 * 16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(i % 16 * 17, i / 256 * 17, i / 16 % 16 * 17);
            Texture2D texture = new Texture2D(null, 16 * 16, 16) { Name = "none" };
            texture.SetData(pixels);
            return texture;
        }
    }

    public class Level : Scene { }

    public class StateMachine
    {
        public int State;
    }

    public enum PlayerSpriteMode { Madeline, MadelineNoBackpack, Playback }

    public class PlayerSprite : Sprite
    {
        private static readonly string[] ids = { "player", "player_no_backpack", "player_playback" };
        public int HairCount = 4;
        public PlayerSpriteMode Mode { get; private set; }

        public PlayerSprite(PlayerSpriteMode mode) => On.Celeste.PlayerSprite.Hookedctor((self, spriteMode) => {
            self.Mode = spriteMode;
            GFX.SpriteBank.CreateOn(self, ids[(int) spriteMode]);
        })(this, mode);

        public override void Render() => On.Celeste.PlayerSprite.HookedRender(self => base.Render())(this);
    }

    public class PlayerHair
    {
        public Color Color;
        public Color GetHairColor(int index) => Color;
    }

    public class Player : Entity
    {
        public const int StStarFly = 19;
        public static readonly Color NormalHairColor = Calc.HexToColor("AC3232"), UsedHairColor = Calc.HexToColor("44B7FF"), TwoDashesHairColor = Calc.HexToColor("FF6DEF");
        public static ParticleType P_DashA = new ParticleType { Color = UsedHairColor }, P_DashB = new ParticleType { Color = TwoDashesHairColor }, P_DashBadB = new ParticleType { Color = Calc.HexToColor("9B3FB5") };
        public readonly PlayerSprite Sprite;
        public readonly PlayerHair Hair = new PlayerHair();
        public readonly StateMachine StateMachine = new StateMachine();
        public int Dashes = 1;
        public float Stamina = 110f;
        // The particles the last DashUpdate emitted.
        public ParticleType DashParticles;
        private bool flash;

        public Player(PlayerSpriteMode mode) { Sprite = new PlayerSprite(mode) { Entity = this }; }

        public bool IsTired => Stamina < 20f;

        private Color GameHairColor => Dashes == 0 ? UsedHairColor : Dashes == 1 ? NormalHairColor : TwoDashesHairColor;

        public override void Render() => On.Celeste.Player.HookedRender(self => self.Sprite.Render())(this);

        public void UpdateHair(bool applyGravity) => On.Celeste.Player.HookedUpdateHair((self, gravity) => self.Hair.Color = self.GameHairColor)(this, applyGravity);

        public Color GetCurrentTrailColor() => On.Celeste.Player.HookedGetCurrentTrailColor(self => self.GameHairColor)(this);

        /// <summary>
        /// This body only picks the particle type and always returns 2. The game's DashUpdate does
        /// more each frame, such as emitting the particles, and returns the state to move to.
        /// </summary>
        public int DashUpdate() => On.Celeste.Player.HookedDashUpdate(self => {
            self.DashParticles = self.Dashes >= 2 ? P_DashB : P_DashA;
            return 2;
        })(this);
    }

    public class PlayerDeadBody : Entity
    {
        private readonly Player player;
        private readonly Color initialHairColor;

        public PlayerDeadBody(Player player)
        {
            this.player = player;
            initialHairColor = player.Hair.Color;
        }

        public override void Render() => On.Celeste.PlayerDeadBody.HookedRender(self => self.player.Sprite.Render())(this);
    }

    public class Lookout : Entity
    {
        private readonly Sprite sprite = GFX.SpriteBank.Create("lookout");
        /// <summary>
        /// The body is empty, so only hooks act. The game's Lookout.Update runs the entity's own
        /// per-frame logic.
        /// </summary>
        public void Update() => On.Celeste.Lookout.HookedUpdate(self => { })(this);
        public override void Render() => sprite.Render();
    }

    public class Payphone : Entity
    {
        public readonly Sprite Sprite = GFX.SpriteBank.Create("payphone");
        public void Update() => On.Celeste.Payphone.HookedUpdate(self => { })(this);
        public override void Render() => Sprite.Render();
    }

    public class PlayerPlayback : Entity
    {
        public readonly PlayerSprite Sprite = new PlayerSprite(PlayerSpriteMode.Playback);
        public readonly PlayerHair Hair = new PlayerHair();
        public override void Render() => Sprite.Render();
    }

    public static class TrailManager
    {
        public class Snapshot : Entity
        {
            public Sprite Sprite;
            public Color Color;
            public override void Render() => Draw.SpriteBatch.Draw("trail of " + Sprite.Id);
        }

        public static Snapshot Add(Vector2 position, Sprite sprite, PlayerHair hair, Vector2 scale, Color color)
        {
            Snapshot snapshot = new Snapshot { Position = position, Sprite = sprite, Color = color };
            Engine.Scene.Add(snapshot);
            return snapshot;
        }
    }

    public class SlashFx : Entity { }
    public class SpeedRing : Entity { }

    public class WaveDashPlaybackTutorial
    {
        public readonly PlayerPlayback Playback = new PlayerPlayback();
        public Action OnRender;
        private readonly int tag = Random.Shared.Next();
        private bool hasUpdated;

        // The playback dashes: the game leaves a trail.
        public void Update()
        {
            hasUpdated = true;
            CreateTrail();
        }

        public void CreateTrail() => On.Celeste.WaveDashPlaybackTutorial.HookedCreateTrail(self => {
            TrailManager.Add(self.Playback.Position, self.Playback.Sprite, self.Playback.Hair, self.Playback.Sprite.Scale, Player.UsedHairColor).Tag = self.tag;
        })(this);

        public void Render(Vector2 position, float scale) => On.Celeste.WaveDashPlaybackTutorial.HookedRender((self, at, size) => {
            Draw.SpriteBatch.End();
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, null, Matrix.CreateScale(4f) * Matrix.CreateTranslation(at.X, at.Y, 0f));
            foreach (Entity snapshot in Engine.Scene.Tracker.GetEntities<TrailManager.Snapshot>()) {
                if (snapshot.Tag == self.tag) snapshot.Render();
            }
            if (self.Playback.Visible && self.hasUpdated) self.Playback.Render();
            self.OnRender?.Invoke();
            Draw.SpriteBatch.End();
            Draw.SpriteBatch.Begin();
        })(this, position, scale);
    }
}

namespace FMOD.Studio
{
    // Stand-in for FMOD Studio, the game's audio engine: draroNia only names its namespace.
    public class EventInstance { }
}
