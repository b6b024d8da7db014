using System;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.Client.Entities;
using Celeste.Mod.CelesteNet.DataTypes;
using Celeste.Mod.draroNia;
using Celeste.Mod.SkinModHelper;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Xunit;

// The stand-in hosts hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the mod as the example does; what it left loaded is unloaded after it, the mod
// before the hosts it depends on, as its Unload asks whether CelesteNet is still loaded.
public abstract class Hosted : IDisposable
{
    protected static draroNiaModuleSettings Settings => draroNiaModule.Settings;

    protected static DrawCall[] Draws(Action render)
    {
        // Only the draws that render makes are returned; SpriteBatch.Draws still holds every
        // earlier draw.
        int from = Draw.SpriteBatch.Draws.Count;
        render();
        return Draw.SpriteBatch.Draws.Skip(from).ToArray();
    }

    protected static DrawCall Drawn(Action render) => Draws(render).Last();

    /// <summary>
    /// In the 16x16x16 grade, index r + 16*b + 256*g is the cell for one input colour. 15 * 256 is
    /// input (0, 255, 0) in the identity grade, the cell the tests expect to hold the hair colour.
    /// </summary>
    protected static Color Pixel(Texture grade, int index)
    {
        Color[] pixels = new Color[16 * 16 * 16];
        ((Texture2D) grade).GetData(pixels);
        return pixels[index];
    }

    /// <summary>
    /// Single throws unless exactly one SkinModHelperModule is loaded.
    /// </summary>
    protected static SkinModHelperSettings Skins => (SkinModHelperSettings) Everest.Modules.OfType<SkinModHelperModule>().Single()._Settings;

    protected static CelesteNetClientContext Connect()
    {
        CelesteNetClientContext context = new CelesteNetClientContext(Celeste.Celeste.Instance);
        // ID 1 is our own player, so the tests read Configs[1] as what we sent.
        context.Start(new DataPlayerInfo { ID = 1, Name = "Norrilor" });
        return context;
    }

    // Another player's config relayed to us, and that player's ghost.
    protected static Ghost GhostOf(CelesteNetClientContext context, uint id, NorrilorConfig config)
    {
        DataPlayerInfo player = new DataPlayerInfo { ID = id, Name = "Fuwie" };
        context.Client.Send(new DataPlayerNorrilorSkin(player, config));
        return new Ghost(player, PlayerSpriteMode.Madeline);
    }

    public void Dispose()
    {
        // ToArray takes the list before the first Unregister runs.
        foreach (EverestModule module in Everest.Modules.AsEnumerable().Reverse().ToArray()) Everest.Unregister(module);
    }
}
