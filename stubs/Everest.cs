// Stand-in for Everest, Celeste's mod loader (Celeste.Mod): it registers modules, loads a mod folder
// as Everest does (everest.yaml, its content into GFX, its DLL's module) and serves its files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public EverestModuleMetadata Metadata;
        public EverestModuleSettings _Settings;
        public virtual Type SettingsType => null;
        public virtual void Load() { }
        public virtual void Unload() { }
        public virtual void LoadContent(bool firstLoad) { }
        public virtual void Initialize() { }
    }

    public class EverestModuleSettings { }

    public class EverestModuleMetadata
    {
        public string Name;
        public Version Version;
    }

    public class ModAsset
    {
        public byte[] Data;
    }

    public enum LogLevel { Info }

    public static class Logger
    {
        public static void Log(LogLevel level, string tag, string str) => Console.WriteLine($"[{level}] [{tag}] {str}");
    }

    public static class Everest
    {
        public static readonly List<EverestModule> Modules = new List<EverestModule>();

        public static void Register(EverestModule module)
        {
            if (module.SettingsType != null) module._Settings = (EverestModuleSettings) Activator.CreateInstance(module.SettingsType);
            Modules.Add(module);
        }

        public static void Unregister(EverestModule module)
        {
            module.Unload();
            Modules.Remove(module);
        }

        public static class Loader
        {
            public static bool DependencyLoaded(EverestModuleMetadata meta) => TryGetDependency(meta, out _);

            // Same major version, at least the one asked for.
            public static bool TryGetDependency(EverestModuleMetadata meta, out EverestModule module)
            {
                module = Modules.Find(loaded => loaded.Metadata.Name == meta.Name && loaded.Metadata.Version.Major == meta.Version.Major && loaded.Metadata.Version >= meta.Version);
                return module != null;
            }

            /// <summary>
            /// This stub checks no dependencies listed in everest.yaml and reads the file as flat
            /// key: value lines, keeping the first of each key; Everest parses the YAML and loads a
            /// mod only once its dependencies are there.
            /// </summary>
            public static EverestModule LoadDir(string dir)
            {
                Dictionary<string, string> yaml = new Dictionary<string, string>();
                foreach (string[] pair in File.ReadLines(Path.Combine(dir, "everest.yaml")).Select(line => line.Trim(' ', '-').Split(':', 2)))
                    if (pair.Length == 2 && !yaml.ContainsKey(pair[0])) yaml[pair[0]] = pair[1].Trim();

                Content.Dirs.Add(dir);
                string grading = Path.Combine(dir, "Graphics", "ColorGrading");
                // Each grade PNG becomes a blank 256 by 16 texture named after the file, and its
                // pixels are never read; Everest loads the image itself into GFX.ColorGrades.
                foreach (string file in Directory.Exists(grading) ? Directory.GetFiles(grading, "*.png") : new string[0])
                    GFX.ColorGrades[Path.GetFileNameWithoutExtension(file)] = new MTexture(new Texture2D(null, 16 * 16, 16) { Name = Path.GetFileNameWithoutExtension(file) });
                string sprites = Path.Combine(dir, "Graphics", "Sprites.xml");
                if (File.Exists(sprites))
                    foreach (XElement sprite in XElement.Load(sprites).Elements()) GFX.SpriteBank.SpriteData[sprite.Name.LocalName] = (string) sprite.Attribute("copy");

                Assembly assembly = Assembly.Load(Path.GetFileNameWithoutExtension(yaml["DLL"]));
                EverestModule module = (EverestModule) Activator.CreateInstance(assembly.GetTypes().First(type => type.IsSubclassOf(typeof(EverestModule))));
                module.Metadata = new EverestModuleMetadata { Name = yaml["Name"], Version = new Version(yaml["Version"]) };
                Register(module);
                module.Load();
                module.LoadContent(true);
                module.Initialize();
                return module;
            }
        }

        public static class Content
        {
            internal static readonly List<string> Dirs = new List<string>();

            public static ModAsset Get(string path, bool forceLoad = false)
            {
                string dir = Dirs.Find(mod => File.Exists(Path.Combine(mod, path)));
                return dir == null ? null : new ModAsset { Data = File.ReadAllBytes(Path.Combine(dir, path)) };
            }
        }
    }
}

namespace Celeste.Mod.UI
{
    // The crash screen: it draws the player with what its OnBeforePlayerRender handlers set.
    public static class CriticalErrorHandler
    {
        public delegate void BeforePlayerRenderHandler(ref SpriteSortMode sortMode, ref BlendState blendState, ref SamplerState samplerState, ref DepthStencilState depthStencilState, ref RasterizerState rasterizerState, ref Effect effect, ref Matrix matrix);

        public static event BeforePlayerRenderHandler OnBeforePlayerRender;

        public static void RenderPlayer()
        {
            SpriteSortMode sortMode = SpriteSortMode.Deferred;
            BlendState blendState = BlendState.AlphaBlend;
            SamplerState samplerState = SamplerState.PointClamp;
            DepthStencilState depthStencilState = DepthStencilState.None;
            RasterizerState rasterizerState = RasterizerState.CullNone;
            Effect effect = null;
            Matrix matrix = Matrix.Identity;
            OnBeforePlayerRender?.Invoke(ref sortMode, ref blendState, ref samplerState, ref depthStencilState, ref rasterizerState, ref effect, ref matrix);
            Draw.SpriteBatch.Begin(sortMode, blendState, samplerState, depthStencilState, rasterizerState, effect, matrix);
            GFX.SpriteBank.Create("player").Render();
            Draw.SpriteBatch.End();
        }
    }
}
