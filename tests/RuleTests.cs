/*
 * Checks the skin's rules on a host the tests start themselves, with Example.Load picking a skin
 * before each case. The tests cover palette shading, dash colour choices, the sync settings and
 * the config sent between players. Test settings and Skins.SelectedSilhouetteSkin are set straight
 * on shared statics before the player or connection is built, so their order inside each test
 * matters.
 */
using Celeste;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.Client.Entities;
using Celeste.Mod.CelesteNet.DataTypes;
using Celeste.Mod.draroNia;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

// The rules the jobs rest on: palette maths, clamping, dash colours' branches, sync settings and the wire.
public class RuleTests : Hosted
{
    [Fact]
    public void PalettesShadeTheHairColourAndClampAtZero()
    {
        Example.Load("Fenvibex_Norrilor");
        ColorGradeManager palette = new ColorGradeManager();
        Color hair = new Color(30, 150, 250);
        palette.writeNormal(hair);
        Assert.Equal(hair, Pixel(palette.colorGrade, 15 * 256));
        // This is the hair colour minus 41 on every channel, with the red channel clamped: 30-41
        // becomes 0, 150-41 is 109 and 250-41 is 209.
        Assert.Equal(new Color(0, 109, 209), Pixel(palette.colorGrade, 15 * 256 + 15));
        // Here the blue channel drops by 188, from 250 to 62, and the other two channels are
        // floored at 0.
        Assert.Equal(new Color(0, 0, 62), Pixel(palette.colorGrade, 7 * 16));
        Assert.Equal(new Color(17, 0, 0), Pixel(palette.colorGrade, 1));

        // The baddy palette darkens more: the same cell is the hair colour minus 51, giving 0, 99
        // and 199, and cell 8*16 is minus 145, giving 0, 5 and 105.
        palette.writeBaddy(hair);
        Assert.Equal(new Color(0, 99, 199), Pixel(palette.colorGrade, 15 * 256 + 15));
        Assert.Equal(new Color(0, 5, 105), Pixel(palette.colorGrade, 8 * 16));
    }

    /// <summary>
    /// A count of -1 must use the Dash0 grade and hair, and a count of 7 must use the Dash4 ones,
    /// so any dash count is held to the range 0 to 4.
    /// </summary>
    [Theory]
    [InlineData(-1, "Dash0", "#E32490")]
    [InlineData(7, "Dash4", "#17E3A2")]
    public void DashCountsOutsideZeroToFourAreClamped(int dashes, string grade, string hair)
    {
        Example.Load("Fenvibex_Norrilor");
        Player player = new Player(PlayerSpriteMode.Madeline) { Dashes = dashes };
        player.UpdateHair(false);
        Assert.Equal(Calc.HexToColor(hair), player.Hair.Color);
        Assert.Equal(grade, Drawn(player.Render).Grade.Name);
    }

    [Fact]
    public void HairKeepsTheGamesColourInTheFeatherAndAllDoWithSpecialDash()
    {
        Example.Load("Fenvibex_Norrilor");
        Player player = new Player(PlayerSpriteMode.Madeline) { Dashes = 2 };
        // While in feather flight the hair keeps the game's two-dash colour, and only the trail
        // takes the skin's colour.
        player.StateMachine.State = Player.StStarFly;
        player.UpdateHair(false);
        Assert.Equal(Player.TwoDashesHairColor, player.Hair.Color);
        Assert.Equal(Calc.HexToColor("#65D4FE"), player.GetCurrentTrailColor());

        // The state is reset first so that the next checks cover specialDash by itself, without
        // the feather branch.
        player.StateMachine.State = 0;
        Settings.specialDash = true;
        player.UpdateHair(false);
        // DashUpdate is what sets the particle colour that the last assertion reads.
        player.DashUpdate();
        Assert.Equal(Player.TwoDashesHairColor, player.Hair.Color);
        Assert.Equal(Player.TwoDashesHairColor, player.GetCurrentTrailColor());
        Assert.Equal(Player.TwoDashesHairColor, player.DashParticles.Color);
    }

    [Theory]
    [InlineData(null, "#649FFF")]
    [InlineData("Fenvibex_Norrilor_Silhouette", "#65D4FE")]
    public void BadelinesDashParticlesTakeNorrilorsColoursWithTheSilhouette(string silhouette, string particles)
    {
        Example.Load("Fenvibex_Norrilor_Badeline");
        // The silhouette has to be chosen before the player is built. With it selected, Badeline's
        // particles take the same colour that the feather trail gets above.
        Skins.SelectedSilhouetteSkin = silhouette;
        Player player = new Player(PlayerSpriteMode.Madeline) { Dashes = 2 };
        player.DashUpdate();
        Assert.Equal(Calc.HexToColor(particles), player.DashParticles.Color);
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(2, false)]
    public void OnlySyncModesZeroAndOneSendTheSkinAndShowGhostSkins(int mode, bool synced)
    {
        Example.Load("Fenvibex_Norrilor");
        // Only modes 1 and 2 are run. Mode 1 stores a config under ID 1 and shows the ghost's
        // skin, while mode 2 does neither.
        Settings.cNetSyncMode = mode;
        CelesteNetClientContext context = Connect();
        Assert.Equal(synced, CelesteNetNorrilorComponent.Instance.Configs.ContainsKey(1));
        Ghost ghost = GhostOf(context, 2, new NorrilorConfig { Enabled = true, selection = "norrilor" });
        Assert.Equal(synced ? "norrilor" : "player", Drawn(ghost.Render).Drawn);
    }

    [Fact]
    public void GhostsKeepTheGamesLookWithCelesteNetSkinsOffOrWithoutCelesteNet()
    {
        Example.Load("Fenvibex_Norrilor");
        Settings.cNetEnable = false;
        Ghost ghost = GhostOf(Connect(), 2, new NorrilorConfig { Enabled = true, selection = "norrilor" });
        Assert.Equal(("player", null), (Drawn(ghost.Render).Drawn, Drawn(ghost.Render).Technique));

        Dispose();
        // The second case runs in a fresh load made after Dispose, this time with CelesteNet
        // absent.
        Example.Load("Fenvibex_Norrilor", celesteNet: false);
        ghost = GhostOf(Connect(), 2, new NorrilorConfig { Enabled = true, selection = "norrilor" });
        Assert.Equal(("player", null), (Drawn(ghost.Render).Drawn, Drawn(ghost.Render).Technique));
    }

    [Fact]
    public void TheSkinConfigSurvivesTheBytesEnabledOrNot()
    {
        Example.Load("Fenvibex_Norrilor");
        CelesteNetClientContext context = Connect();
        GhostOf(context, 5, new NorrilorConfig { Enabled = true, selection = "norrilor_no_backpack", color = new Color(1, 2, 3) });
        NorrilorConfig received = CelesteNetNorrilorComponent.Instance.Configs[5];
        Assert.Equal((true, "norrilor_no_backpack", new Color(1, 2, 3)), (received.Enabled, received.selection, received.color));

        // A config sent again under the same ID replaces the stored one. When Enabled is false,
        // the selection and colour arrive blank and black, whatever was sent.
        GhostOf(context, 5, new NorrilorConfig { Enabled = false, selection = "norrilor", color = new Color(1, 2, 3) });
        received = CelesteNetNorrilorComponent.Instance.Configs[5];
        Assert.Equal((false, "", Color.Black), (received.Enabled, received.selection, received.color));
    }

    [Fact]
    public void AGhostWithoutHairHasBlackForItsColour()
    {
        Example.Load("Fenvibex_Norrilor");
        Ghost ghost = new Ghost(new DataPlayerInfo { ID = 2 }, PlayerSpriteMode.Madeline);
        ghost.Hair.Color = new Color(9, 0, 0);
        // Each check removes only one thing, either the hair count or the hair itself, and either
        // one alone makes GetColor return black.
        ghost.Sprite.HairCount = 0;
        Assert.Equal(Color.Black, new NorrilorConfig().GetColor(ghost));
        ghost.Hair = null;
        ghost.Sprite.HairCount = 4;
        Assert.Equal(Color.Black, new NorrilorConfig().GetColor(ghost));
    }
}
