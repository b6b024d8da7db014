// The example: does Everest's and the game's part for draroNia, and no more, over the stand-ins in
// stubs/. From the repository's root: dotnet run --project example [SkinModHelperPlus skin]
using System;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.Client.Entities;
using Celeste.Mod.CelesteNet.DataTypes;
using Celeste.Mod.draroNia;
using Celeste.Mod.SkinModHelper;
using Celeste.Mod.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;

/// <summary>
/// Every JobTests test uses Load as its setup. Main tours each hooked entity and prints the draws
/// that each step adds.
/// </summary>
public static class Example
{
    // Registers SkinModHelperPlus first (the module's static fields read it), then CelesteNet.Client,
    // loads the mod folder as Everest does and opens the level's render pass.
    public static EverestModule Load(string skin, bool celesteNet = true)
    {
        // The constructor sets Celeste.Instance, which Main later hands to the CelesteNet client
        // context.
        new Celeste.Celeste();
        // Set this first: TrailManager.Add and the Tracker lookups below both go through
        // Engine.Scene.
        Engine.Scene = new Level();
        SkinModHelperModule skins = new SkinModHelperModule();
        Everest.Register(skins);
        ((SkinModHelperSettings) skins._Settings).SelectedPlayerSkin = skin;
        if (celesteNet) Everest.Register(new CelesteNetClientModule());
        // Climbs from the working directory to the first folder holding src/draroNia. If there is
        // none, GetDirectoryName gives null at the root and Path.Combine throws
        // ArgumentNullException.
        string root = Directory.GetCurrentDirectory();
        while (!Directory.Exists(Path.Combine(root, "src", "draroNia"))) root = Path.GetDirectoryName(root);
        EverestModule mod = Everest.Loader.LoadDir(Path.Combine(root, "src", "draroNia"));
        // The batch is left open on return. Show's steps draw into it, and the crash-screen step
        // and the ghost renderer end and reopen it.
        Draw.SpriteBatch.Begin();
        return mod;
    }

    public static void Main(string[] args)
    {
        string skin = args.Length > 0 ? args[0] : "Fenvibex_Norrilor";
        EverestModule mod = Load(skin);
        draroNiaModuleSettings settings = (draroNiaModuleSettings) mod._Settings;
        Console.WriteLine($"loaded {mod.Metadata.Name} {mod.Metadata.Version} with the skin {skin}");

        Player player = new Player(PlayerSpriteMode.Madeline);
        Lookout lookout = new Lookout();
        Payphone payphone = new Payphone();
        WaveDashPlaybackTutorial tutorial = new WaveDashPlaybackTutorial();
        foreach (Entity entity in new Entity[] { player, lookout, payphone }) Engine.Scene.Add(entity);
        // Six passes: specialDash off then on, each over dash counts 0 to 2. UpdateHair and
        // DashUpdate run first, so the printed hair colour and particles match that count.
        foreach (bool specialDash in new[] { false, true }) {
            settings.specialDash = specialDash;
            for (player.Dashes = 0; player.Dashes <= 2; player.Dashes++) {
                player.UpdateHair(false);
                player.DashUpdate();
                Show($"player, dash count {player.Dashes}{(specialDash ? ", specialDash" : "")}: hair {player.Hair.Color}, trail {player.GetCurrentTrailColor()}, particles {player.DashParticles.Color}; drawn", player.Render);
            }
        }
        // The loop left Dashes at 3. Stamina 0 is below the 20 under which IsTired holds, and
        // flash is private, so DynamicData sets it.
        settings.specialDash = false;
        player.Dashes = 1;
        player.Stamina = 0f;
        DynamicData.For(player).Set("flash", true);
        Show("player, dash count 1, tired and flashing: drawn", player.Render);

        // Update comes first because the tests show a payphone is drawn plain until its Update has
        // run with the mod loaded.
        Show("lookout and payphone: drawn", () => {
            lookout.Update();
            lookout.Render();
            payphone.Update();
            payphone.Render();
        });
        Show("dead body: drawn", new PlayerDeadBody(player).Render);
        // Update adds one trail snapshot, so Last is that snapshot, with the colour the
        // CreateTrail hooks gave it.
        tutorial.Update();
        TrailManager.Snapshot trail = (TrailManager.Snapshot) Engine.Scene.Tracker.GetEntities<TrailManager.Snapshot>().Last();
        Show($"wave-dash tutorial, trail {trail.Color}: drawn", () => tutorial.Render(new Vector2(0f, 0f), 1f));
        // RenderPlayer runs with the batch closed, as in the crash-screen test.
        Show("crash screen: drawn", () => {
            Draw.SpriteBatch.End();
            CriticalErrorHandler.RenderPlayer();
            Draw.SpriteBatch.Begin();
        });

        CelesteNetClientContext context = new CelesteNetClientContext(Celeste.Celeste.Instance);
        context.Start(new DataPlayerInfo { ID = 1, Name = "Norrilor" });
        Relayed(1);
        DataPlayerInfo fuwie = new DataPlayerInfo { ID = 2, Name = "Fuwie" };
        DataPlayerInfo madeline = new DataPlayerInfo { ID = 3, Name = "Madeline" };
        context.Client.Send(new DataPlayerNorrilorSkin(fuwie, new NorrilorConfig { Enabled = true, selection = "norrilorAlter_badeline", color = Calc.HexToColor("#A5459E") }));
        context.Client.Send(new DataPlayerNorrilorSkin(madeline, new NorrilorConfig { Enabled = false }));
        Relayed(2);
        // A ghost's palette follows its hair colour, not the config's colour, as the ghost test
        // shows with a black config colour.
        Show("ghost of Fuwie, hair #A5459E: drawn", new Ghost(fuwie, PlayerSpriteMode.Madeline) { Hair = { Color = Calc.HexToColor("#A5459E") } }.Render);
        Relayed(3);
        Show("ghost of Madeline: drawn", new Ghost(madeline, PlayerSpriteMode.Madeline).Render);

        Everest.Unregister(mod);
        Show("unloaded; player: drawn", player.Render);
    }

    private static void Show(string step, Action render)
    {
        int from = Draw.SpriteBatch.Draws.Count;
        render();
        Console.WriteLine(step + " " + string.Join(", ", Draw.SpriteBatch.Draws.Skip(from).Select(draw => draw.Drawn + (draw.Technique == null ? " plain" : $" with {draw.Technique} over {Grade(draw.Grade)}"))));
    }

    private static void Relayed(uint id)
    {
        NorrilorConfig config = CelesteNetNorrilorComponent.Instance.Configs[id];
        Console.WriteLine($"CelesteNet: player {id}'s config relayed: {(config.Enabled ? $"on, {config.selection}, {config.color}" : "off")}");
    }

    private static string Grade(Texture grade)
    {
        // A named grade prints its name. An unnamed grade is a palette built at runtime, shown by
        // its pixel at 15 * 256, which is the pixel the tests compare with the chosen colour.
        if (grade == null || grade.Name != null) return grade?.Name ?? "no grade";
        Color[] pixels = new Color[16 * 16 * 16];
        ((Texture2D) grade).GetData(pixels);
        return "a palette from " + pixels[15 * 256];
    }
}
