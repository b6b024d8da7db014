// Stand-in for FNA (Microsoft.Xna.Framework): the types draroNia touches. No renderer: a draw is
// noted with the effect technique and the grade bound as Textures[1], never drawn.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public record struct Color(byte R, byte G, byte B, byte A)
    {
        public Color(int r, int g, int b) : this((byte) r, (byte) g, (byte) b, 255) { }
        public static Color Black => new Color(0, 0, 0);
        /// <summary>
        /// Gives hex, such as #FF0000 for R 255, G 0, B 0; FNA's Color.ToString prints the four
        /// channels by name instead.
        /// </summary>
        public override string ToString() => $"#{R:X2}{G:X2}{B:X2}";
    }

    public record struct Vector2(float X, float Y);

    // Row-major 4x4, as FNA's.
    public struct Matrix
    {
        public float[] M;
        public static Matrix Identity => CreateScale(1f);
        public static Matrix CreateScale(float s) => new Matrix { M = new[] { s, 0, 0, 0, 0, s, 0, 0, 0, 0, s, 0, 0, 0, 0, 1f } };
        public static Matrix CreateTranslation(float x, float y, float z) => new Matrix { M = new[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1f } };
        public static Matrix operator *(Matrix a, Matrix b)
        {
            float[] m = new float[16];
            for (int i = 0; i < 16; i++)
                for (int k = 0; k < 4; k++)
                    m[i] += a.M[i / 4 * 4 + k] * b.M[k * 4 + i % 4];
            return new Matrix { M = m };
        }
    }

    public class Game
    {
        public GraphicsDevice GraphicsDevice { get; } = new GraphicsDevice();
        public ContentManager Content { get; protected set; }
    }

    public class GraphicsDeviceManager : IGraphicsDeviceService
    {
        public GraphicsDeviceManager(Game game) { GraphicsDevice = game.GraphicsDevice; }
        public GraphicsDevice GraphicsDevice { get; }
    }
}

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager
    {
        public ContentManager(IServiceProvider serviceProvider) { ServiceProvider = serviceProvider; }
        public IServiceProvider ServiceProvider { get; }
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    public interface IGraphicsDeviceService
    {
        GraphicsDevice GraphicsDevice { get; }
    }

    public class GraphicsDevice
    {
        public readonly Texture[] Textures = new Texture[16];
    }

    public abstract class GraphicsResource : IDisposable
    {
        public string Name { get; set; }
        public bool IsDisposed { get; private set; }
        public void Dispose() => IsDisposed = true;
    }

    public abstract class Texture : GraphicsResource { }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;
        public Texture2D(GraphicsDevice graphicsDevice, int width, int height) { pixels = new Color[width * height]; }
        public void GetData(Color[] data) => Array.Copy(pixels, data, data.Length);
        public void SetData(Color[] data) => Array.Copy(data, pixels, data.Length);
    }

    // The compiled shader is not read: a technique is the one asked for by name.
    public class Effect : GraphicsResource
    {
        public Effect(GraphicsDevice graphicsDevice, byte[] effectCode) { }
        public EffectTechniqueCollection Techniques { get; } = new EffectTechniqueCollection();
        public EffectTechnique CurrentTechnique { get; set; }
    }

    public class EffectTechniqueCollection
    {
        private readonly Dictionary<string, EffectTechnique> techniques = new Dictionary<string, EffectTechnique>();
        /// <summary>
        /// An unknown name makes and stores a new technique, so every lookup succeeds; FNA's
        /// collection gives null for a name the compiled effect lacks.
        /// </summary>
        public EffectTechnique this[string name] => techniques.TryGetValue(name, out EffectTechnique technique) ? technique : techniques[name] = new EffectTechnique(name);
    }

    public record EffectTechnique(string Name);

    public enum SpriteSortMode { Deferred }
    public class BlendState { public static readonly BlendState AlphaBlend = new BlendState(); }
    public class SamplerState { public static readonly SamplerState PointWrap = new SamplerState(), PointClamp = new SamplerState(); }
    public class DepthStencilState { public static readonly DepthStencilState None = new DepthStencilState(); }
    public class RasterizerState { public static readonly RasterizerState CullNone = new RasterizerState(); }

    // What a draw was, and how: the technique of the batch's effect and the grade in Textures[1].
    public record DrawCall(string Drawn, string Technique, Texture Grade);

    public class SpriteBatch
    {
        public readonly List<DrawCall> Draws = new List<DrawCall>();
        private readonly GraphicsDevice graphicsDevice;
        private Matrix transformMatrix;
        private Effect effect;
        private bool begun;

        public SpriteBatch(GraphicsDevice graphicsDevice) { this.graphicsDevice = graphicsDevice; }

        public void Begin() => Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, Matrix.Identity);

        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect, Matrix transformMatrix)
        {
            if (begun) throw new InvalidOperationException("Begin cannot be called again until End has been successfully called.");
            begun = true;
            this.effect = effect;
            this.transformMatrix = transformMatrix;
        }

        public void End()
        {
            if (!begun) throw new InvalidOperationException("End was called, but Begin has not yet been called.");
            begun = false;
        }

        public void Draw(string drawn)
        {
            if (!begun) throw new InvalidOperationException("Draw was called, but Begin has not yet been called.");
            Draws.Add(new DrawCall(drawn, effect?.CurrentTechnique?.Name, graphicsDevice.Textures[1]));
        }
    }
}
