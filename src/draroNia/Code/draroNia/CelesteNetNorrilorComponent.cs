/*
 * Exchanges a per-player skin configuration over CelesteNet. When the client reports ready, the
 * component sends the local config. Each config received from another player is stored under that
 * player's ID. The packet binds itself to the sender's player info through meta data. It writes an
 * enabled flag, then a selection string and an alpha-less colour only when that flag is set.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using Celeste.Mod.CelesteNet;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.Client.Entities;
using Celeste.Mod.CelesteNet.DataTypes;
using Microsoft.Xna.Framework;
namespace Celeste.Mod.draroNia;
public class CelesteNetNorrilorComponent : CelesteNetGameComponent
{

    public static CelesteNetNorrilorComponent Instance;
    private CelesteNetClientContext Ctx;

    private static draroNiaModuleSettings NorrilorSettings => draroNiaModule.Settings;

    public CelesteNetNorrilorComponent(CelesteNetClientContext context, Game game)
        : base(context, game)
    {
        Instance = this;
        Ctx = context;
    }

    public void Handle(CelesteNetConnection con, DataReady ready)
    {
        SendPaletteSkin();
    }

    /// <summary>
    /// Keyed by the sender's player ID; a newer packet from the same player replaces the older
    /// entry.
    /// </summary>
    public readonly Dictionary<uint, NorrilorConfig> Configs = new Dictionary<uint, NorrilorConfig>();

    public void Handle(CelesteNetConnection con, DataPlayerNorrilorSkin data)
    {
        Configs[data.Player.ID] = data.Config;
    }

    public void SendPaletteSkin()
    {
        // The packet carries the local PlayerInfo, so nothing is sent before the client exists and
        // has one.
        if (Ctx.Client == null || Ctx.Client.PlayerInfo == null)
            return;

        // Only sync modes 0 and 1 send; any other value keeps the local skin unshared.
        if (NorrilorSettings.cNetSyncMode == 0 || NorrilorSettings.cNetSyncMode == 1)
        {
            Logger.Log(LogLevel.Info, "NorrilorSkin", "Sending updated DataPlayerNorrilorSkin!");
            Ctx.Client.Send(new DataPlayerNorrilorSkin(Ctx.Client.PlayerInfo, draroNiaModule.PlayerConfig));
        }
    }
}
public class DataPlayerNorrilorSkin : DataType<DataPlayerNorrilorSkin>
{

    static DataPlayerNorrilorSkin()
    {
        // The module version is part of the ID, so clients on different versions use different IDs
        // for this packet.
        DataID = "Norrilor_skinconfig_" + draroNiaModule.version;
    }

    public NorrilorConfig Config;
    /// <summary>
    /// When Player is null, the bound reference gets uint.MaxValue in place of an ID.
    /// </summary>
    public override MetaType[] GenerateMeta(DataContext ctx) => new MetaType[] { new MetaPlayerPrivateState(Player), new MetaBoundRef(DataPlayerInfo.DataID, Player?.ID ?? uint.MaxValue, true) };

    public DataPlayerInfo Player;

    public DataPlayerNorrilorSkin() { }
    public DataPlayerNorrilorSkin(DataPlayerInfo player, NorrilorConfig config)
    {
        Player = player;
        Config = config;
    }

    public override void FixupMeta(DataContext ctx)
    {
        // On receipt the player is restored from the private-state meta, and the bound reference
        // is re-pointed at that player's ID.
        Player = Get<MetaPlayerPrivateState>(ctx);
        Get<MetaBoundRef>(ctx).ID = Player?.ID ?? uint.MaxValue;
    }

    protected override void Read(CelesteNetBinaryReader reader)
    {
        // Reads fields in the same order Write emits them; a disabled config has no further fields
        // and gets an empty selection and black.
        bool enabled = reader.ReadBoolean();
        if (enabled)
        {
            string selection = reader.ReadNetString();
            Color color = reader.ReadColorNoA();
            Config = new NorrilorConfig { Enabled = enabled, selection = selection, color = color };
        }
        else
        {
            Config = new NorrilorConfig { Enabled = enabled, selection = "", color = Color.Black };
        }
    }

    protected override void Write(CelesteNetBinaryWriter writer)
    {
        writer.Write(Config.Enabled);
        if (Config.Enabled)
        {
            writer.WriteNetString(Config.selection);
            writer.WriteNoA(Config.color);
        }
    }
}
