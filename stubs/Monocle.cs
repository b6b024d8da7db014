// Stand-in for Monocle, Celeste's engine: the members draroNia calls. Hooked methods run their
// On.Monocle handlers with their own body as orig; Sprite.Render goes through MonoMod detours.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.RuntimeDetour;

namespace Monocle
{
    public class Engine : Game
    {
        public static Engine Instance { get; private set; }
        public static GraphicsDeviceManager Graphics { get; private set; }
        public static Scene Scene { get; set; }

        public Engine()
        {
            Instance = this;
            Graphics = new GraphicsDeviceManager(this);
            ServiceContainer services = new ServiceContainer();
            services.AddService(typeof(IGraphicsDeviceService), Graphics);
            Content = new ContentManager(services);
            Draw.SpriteBatch = new SpriteBatch(GraphicsDevice);
        }
    }

    public static class Draw
    {
        public static SpriteBatch SpriteBatch { get; set; }
    }

    public static class Calc
    {
        public static Color HexToColor(string hex)
        {
            int rgb = Convert.ToInt32(hex.TrimStart('#'), 16);
            return new Color(rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255);
        }
    }

    public class Scene
    {
        public readonly Tracker Tracker = new Tracker();
        /// <summary>
        /// The entity joins the tracker at once; in Monocle an added entity is only queued and
        /// reaches the tracker when the scene next updates its entity lists.
        /// </summary>
        public void Add(Entity entity) => Tracker.Entities.Add(entity);
    }

    public class Tracker
    {
        internal readonly List<Entity> Entities = new List<Entity>();
        public List<Entity> GetEntities<T>() where T : Entity => Entities.FindAll(entity => entity is T);
    }

    public class Entity
    {
        public Vector2 Position;
        public int Tag;
        public bool Visible = true;
        public virtual void Render() { }
    }

    public class MTexture
    {
        public MTexture(Texture2D texture) { Texture = new VirtualTexture { Texture_Safe = texture }; }
        public VirtualTexture Texture { get; }
    }

    public class VirtualTexture
    {
        public Texture2D Texture_Safe;
    }

    public class Sprite
    {
        private static readonly MethodInfo render = typeof(Sprite).GetMethod("Render");
        public string Id;
        public Entity Entity;
        public Vector2 Position;
        public Vector2 Scale = new Vector2(1f, 1f);
        public Color Color;
        public string CurrentAnimationID { get; private set; } = "";
        public int CurrentAnimationFrame { get; private set; }

        public void SetColor(Color color) => Color = color;

        /// <summary>
        /// Always restarts at frame 0 and ignores restart and randomizeFrame; Monocle's Play leaves
        /// the animation alone when it is already playing, unless restart is true.
        /// </summary>
        public void Play(string id, bool restart = false, bool randomizeFrame = false)
        {
            CurrentAnimationID = id;
            CurrentAnimationFrame = 0;
        }

        public void SetAnimationFrame(int frame) => CurrentAnimationFrame = frame;

        public virtual void Render()
        {
            Action<Sprite> orig = sprite => Draw.SpriteBatch.Draw(sprite.Id);
            foreach (Hook hook in Hook.Active.FindAll(hook => hook.Method == render))
            {
                Action<Sprite> inner = orig;
                orig = sprite => ((Action<Action<Sprite>, Sprite>) hook.Target)(inner, sprite);
            }
            orig(this);
        }
    }

    public class SpriteBank
    {
        // Each id and the sprite whose art it copies.
        public readonly Dictionary<string, string> SpriteData = new Dictionary<string, string>();

        public Sprite Create(string id) => On.Monocle.SpriteBank.HookedCreate((self, key) => new Sprite { Id = self.Checked(key) })(this, id);

        public Sprite CreateOn(Sprite sprite, string id) => On.Monocle.SpriteBank.HookedCreateOn((self, target, key) => {
            target.Id = self.Checked(key);
            return target;
        })(this, sprite, id);

        private string Checked(string id) => SpriteData.ContainsKey(id) ? id : throw new Exception("Missing animation name in SpriteData: '" + id + "'!");
    }

    public class ParticleType
    {
        public Color Color;
        public Color Color2;

        public ParticleType() { }

        public ParticleType(ParticleType copy)
        {
            Color = copy.Color;
            Color2 = copy.Color2;
        }
    }
}
