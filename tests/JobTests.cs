using System;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.Client.Entities;
using Celeste.Mod.CelesteNet.DataTypes;
using Celeste.Mod.draroNia;
using Celeste.Mod.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;
using Xunit;

// One test for each thing the mod does.
public class JobTests : Hosted
{
    /// <summary>
    /// This is the colour the plain Norrilor skin gives two dashes; the game's own is FF6DEF.
    /// </summary>
    private static readonly Color Dashes2 = Calc.HexToColor("#65D4FE");

    [Fact]
    public void LoadBuildsThePaletteAndUnloadGivesTheGameBackEverything()
    {
        EverestModule mod = Example.Load("Fenvibex_Norrilor");
        // This payphone is made and updated while the mod is loaded, so its sprite is already
        // swapped. The later draws show it keeps norrilor_payphone after the unload.
        Payphone marked = new Payphone();
        marked.Update();
        Settings.specialDash = true;
        // With specialDash on, the payphone's palette carries currentColor at index 15 * 256.
        Assert.Equal(Settings.currentColor, Pixel(Drawn(marked.Render).Grade, 15 * 256));
        Settings.specialDash = false;
        Ghost ghost = GhostOf(Connect(), 2, new NorrilorConfig { Enabled = true, selection = "norrilor" });
        new Player(PlayerSpriteMode.Madeline);

        Everest.Unregister(mod);
        Skins.SelectedPlayerSkin = "Fenvibex_Norrilor_NB";
        Player player = new Player(PlayerSpriteMode.Madeline);
        // The skin changed after Unregister, so the new Player no longer updates PlayerConfig,
        // which keeps the selection read while the mod was loaded.
        Assert.Equal("norrilor", draroNiaModule.PlayerConfig.selection);
        player.UpdateHair(false);
        player.DashUpdate();
        // Dashes starts at 1, so the game's one-dash colour is expected for both.
        Assert.Equal((Player.NormalHairColor, Player.NormalHairColor), (player.Hair.Color, player.GetCurrentTrailColor()));
        Assert.Same(Player.P_DashA, player.DashParticles);
        Lookout lookout = new Lookout();
        Payphone payphone = new Payphone();
        lookout.Update();
        payphone.Update();
        Assert.Null(DynamicData.For(payphone.Sprite).Get<bool?>("norrilor_Enabled"));
        Assert.Null(DynamicData.For(DynamicData.For(lookout).Get<Sprite>("sprite")).Get<bool?>("norrilor_Enabled"));
        Assert.Equal("payphone", GFX.SpriteBank.CreateOn(new Sprite(), "payphone").Id);
        WaveDashPlaybackTutorial tutorial = new WaveDashPlaybackTutorial();
        tutorial.Update();
        Assert.Equal(Player.UsedHairColor, ((TrailManager.Snapshot) Engine.Scene.Tracker.GetEntities<TrailManager.Snapshot>().Last()).Color);

        DrawCall[] draws = Draws(() => {
            foreach (Entity entity in new Entity[] { player, lookout, payphone, marked, new PlayerDeadBody(player), ghost }) entity.Render();
            tutorial.Render(new Vector2(0f, 0f), 1f);
            Draw.SpriteBatch.End();
            CriticalErrorHandler.RenderPlayer();
            Draw.SpriteBatch.Begin();
        });
        // The six entity draws come in order. Only the marked payphone keeps a norrilor sprite;
        // the dead body and the ghost fall back to the player sprite.
        Assert.Equal(new[] { "player", "lookout", "payphone", "norrilor_payphone", "player", "player" }, draws.Take(6).Select(draw => draw.Drawn));
        Assert.All(draws, draw => Assert.Null(draw.Technique));
        // Unload must have disposed the mod's private static shader.
        Effect shader = (Effect) typeof(draroNiaModule).GetField("FxNorrilorGrading", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.True(shader.IsDisposed);
    }

    /// <summary>
    /// Default names no Norrilor skin, so the mod stays off, with no selection, no grade and the
    /// game's lookout sprite.
    /// </summary>
    [Theory]
    [InlineData("Fenvibex_Norrilor", "norrilor", "Dash1")]
    [InlineData("Fenvibex_Norrilor_Badeline", "norrilorAlter_badeline", "Dash_badeline1")]
    [InlineData("Fenvibex_Norrilor_NB", "norrilor_no_backpack", "Dash1")]
    [InlineData("Default", null, null)]
    public void TheSkinChosenInSkinModHelperPlusTurnsTheModOn(string skin, string selection, string grade)
    {
        Example.Load(skin);
        Player player = new Player(PlayerSpriteMode.Madeline);
        Assert.Equal(selection != null, draroNiaModule.PlayerConfig.Enabled);
        Assert.Equal(selection, draroNiaModule.PlayerConfig.selection);
        // A new Player has one dash, so the grade names end in 1.
        Assert.Equal(grade, Drawn(player.Render).Grade?.Name);
        Assert.Equal(selection != null ? "norrilor_lookout" : "lookout", GFX.SpriteBank.Create("lookout").Id);
    }

    [Fact]
    public void ThePlayerIsGradedByDashCountOrPaletteAndByTheShaderWhenTiredAndFlashing()
    {
        Example.Load("Fenvibex_Norrilor");
        Player player = new Player(PlayerSpriteMode.Madeline) { Dashes = 2 };
        DrawCall draw = Drawn(player.Render);
        Assert.Equal(("ColorGradeSingle", "Dash2"), (draw.Technique, draw.Grade.Name));

        Settings.specialDash = true;
        player.Hair.Color = Calc.HexToColor("#123456");
        // With specialDash on, the palette is built from the player's hair colour at 15 * 256.
        Assert.Equal(player.Hair.Color, Pixel(Drawn(player.Render).Grade, 15 * 256));

        player.Stamina = 0f;
        DynamicData.For(player).Set("flash", true);
        // When the player is tired and flashing, the draw switches to the technique named
        // Colorgrade instead of ColorGradeSingle.
        Assert.Equal("Colorgrade", Drawn(player.Render).Technique);
    }

    [Fact]
    public void HairTrailAndDashParticlesTakeTheDashCountsColour()
    {
        Example.Load("Fenvibex_Norrilor");
        Player player = new Player(PlayerSpriteMode.Madeline) { Dashes = 2 };
        ParticleType gameParticles = Player.P_DashB;
        player.UpdateHair(false);
        player.DashUpdate();
        Assert.Equal(Dashes2, player.Hair.Color);
        Assert.Equal(Dashes2, player.GetCurrentTrailColor());
        Assert.Equal(Dashes2, player.DashParticles.Color);
        // This only checks that Player.P_DashB still refers to the same object after the hooks
        // ran.
        Assert.Same(gameParticles, Player.P_DashB);
    }

    [Fact]
    public void SpriteBankGivesTheNorrilorSpriteWhereOneExists()
    {
        Example.Load("Fenvibex_Norrilor_Badeline");
        Assert.Equal("norrilor_payphone", GFX.SpriteBank.CreateOn(new Sprite(), "payphone").Id);
        Assert.Equal("player", GFX.SpriteBank.Create("player").Id);
    }

    [Fact]
    public void LookoutAndPayphoneAreMarkedOnceAndDrawnGraded()
    {
        Example.Load("Fenvibex_Norrilor");
        // A two-dash player is drawn first, and the payphone's grade then follows that count,
        // giving Dash2.
        new Player(PlayerSpriteMode.Madeline) { Dashes = 2 }.Render();
        Payphone payphone = new Payphone();
        Assert.Null(Drawn(payphone.Render).Technique);
        payphone.Update();
        DrawCall draw = Drawn(payphone.Render);
        Assert.Equal(("ColorGradeSingle", "Dash2"), (draw.Technique, draw.Grade.Name));

        // After the skin turns to Default, a further Update still leaves the payphone graded,
        // because the mark from its first Update stays.
        Skins.SelectedPlayerSkin = "Default";
        payphone.Update();
        Assert.Equal("ColorGradeSingle", Drawn(payphone.Render).Technique);
    }

    [Fact]
    public void TheDeadBodyIsGradedByTheDeadPlayersDashCount()
    {
        Example.Load("Fenvibex_Norrilor_Badeline");
        Player player = new Player(PlayerSpriteMode.Madeline) { Dashes = 3 };
        // The grade name follows the dash count with no cap, so three dashes give Dash_badeline3.
        Assert.Equal("Dash_badeline3", Drawn(new PlayerDeadBody(player).Render).Grade.Name);
    }

    [Fact]
    public void TheWaveDashTutorialIsDrawnOverThePaletteAndItsTrailTakesTheSkinsColour()
    {
        Example.Load("Fenvibex_Norrilor_Badeline");
        WaveDashPlaybackTutorial tutorial = new WaveDashPlaybackTutorial();
        tutorial.Update();
        TrailManager.Snapshot trail = (TrailManager.Snapshot) Engine.Scene.Tracker.GetEntities<TrailManager.Snapshot>().Single();
        // The badeline skin's trail colour replaces the game's UsedHairColor.
        Assert.Equal(Calc.HexToColor("#D92126"), trail.Color);

        DrawCall[] draws = Draws(() => tutorial.Render(new Vector2(8f, 8f), 1f));
        // Both the trail and the playback are drawn with ColorGradeSingle over a palette holding
        // currentColor.
        Assert.Equal(new[] { "trail of player_playback", "player_playback" }, draws.Select(draw => draw.Drawn));
        Assert.All(draws, draw => Assert.Equal(("ColorGradeSingle", Settings.currentColor), (draw.Technique, Pixel(draw.Grade, 15 * 256))));
    }

    [Fact]
    public void TheCrashScreenPlayerGetsTheColourGrade()
    {
        Example.Load("Fenvibex_Norrilor_Badeline");
        // The batch left open by Example.Load is closed first, as the example does.
        Draw.SpriteBatch.End();
        DrawCall draw = Drawn(CriticalErrorHandler.RenderPlayer);
        Assert.Equal(("ColorGradeSingle", "Dash_badeline1"), (draw.Technique, draw.Grade.Name));
    }

    [Fact]
    public void TheSkinIsSentOnReadyOnHairColourChangeAndOnSkinChange()
    {
        Example.Load("Fenvibex_Norrilor_NB");
        Player player = new Player(PlayerSpriteMode.MadelineNoBackpack);
        Connect();
        // Connecting sends our config, so the stored selection is the no-backpack skin's.
        Assert.Equal("norrilor_no_backpack", CelesteNetNorrilorComponent.Instance.Configs[1].selection);

        player.Hair.Color = Calc.HexToColor("#102030");
        // A render after a hair change resends the config with the new colour.
        player.Render();
        Assert.Equal(player.Hair.Color, CelesteNetNorrilorComponent.Instance.Configs[1].color);

        Skins.SelectedPlayerSkin = "Default";
        // A new Player made after the skin change sends the config as disabled.
        new Player(PlayerSpriteMode.Madeline);
        Assert.False(CelesteNetNorrilorComponent.Instance.Configs[1].Enabled);
    }

    [Fact]
    public void AGhostIsSwappedToItsSkinAndDrawnOverItsOwnPalette()
    {
        Example.Load("Fenvibex_Norrilor");
        CelesteNetClientContext context = Connect();
        Ghost ghost = GhostOf(context, 2, new NorrilorConfig { Enabled = true, selection = "norrilorAlter_badeline", color = Color.Black });
        ghost.Hair.Color = Calc.HexToColor("#A5459E");
        DrawCall draw = Drawn(ghost.Render);
        Assert.Equal(("norrilorAlter_badeline", "ColorGradeSingle"), (draw.Drawn, draw.Technique));
        Assert.Equal(ghost.Hair.Color, Pixel(draw.Grade, 15 * 256));
        // The badeline palette puts each channel of the hair colour less 51 at 15 * 256 + 15; for
        // example, red 0xA5 (165) becomes 114.
        Assert.Equal(new Color(0xA5 - 51, 0x45 - 51, 0x9E - 51), Pixel(draw.Grade, 15 * 256 + 15));

        GhostOf(context, 2, new NorrilorConfig { Enabled = false });
        draw = Drawn(ghost.Render);
        // Once the relayed config is off, the ghost draws the plain player sprite with no
        // technique.
        Assert.Equal(("player", null), (draw.Drawn, draw.Technique));
    }
}
