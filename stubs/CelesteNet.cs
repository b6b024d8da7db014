// Stand-in for the CelesteNet client mod. The binary reader and writer really (de)serialize; the
// context creates every CelesteNetGameComponent in the loaded mods and hands received data to their
// Handle(CelesteNetConnection, T) methods; CelesteNetClient.Send stands in for the server as a plain
// relay: it writes the data to bytes, reads them back into a new object and hands that on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Celeste.Mod.CelesteNet.Client;
using Celeste.Mod.CelesteNet.DataTypes;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteNet
{
    /// <summary>
    /// Empty in this stub, so a connection is only the handle passed to Handle methods;
    /// CelesteNet's connection carries the link to the server and sends data over it.
    /// </summary>
    public class CelesteNetConnection { }

    public class DataContext { }

    public class CelesteNetBinaryReader : BinaryReader
    {
        public CelesteNetBinaryReader(Stream input) : base(input) { }

        public string ReadNetString()
        {
            List<byte> bytes = new List<byte>();
            for (byte b = ReadByte(); b != 0; b = ReadByte()) bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        public Color ReadColorNoA() => new Color(ReadByte(), ReadByte(), ReadByte());
    }

    public class CelesteNetBinaryWriter : BinaryWriter
    {
        public CelesteNetBinaryWriter(Stream output) : base(output) { }

        public void WriteNetString(string text)
        {
            Write(Encoding.UTF8.GetBytes(text));
            Write((byte) 0);
        }

        public void WriteNoA(Color color)
        {
            Write(color.R);
            Write(color.G);
            Write(color.B);
        }
    }
}

namespace Celeste.Mod.CelesteNet.DataTypes
{
    public class DataPlayerInfo
    {
        public static string DataID = "playerInfo";
        public uint ID;
        public string Name;
    }

    public class DataReady { }

    public abstract class MetaType
    {
        public abstract void Read(CelesteNetBinaryReader reader);
        public abstract void Write(CelesteNetBinaryWriter writer);
    }

    public class MetaPlayerPrivateState : MetaType
    {
        public DataPlayerInfo Player;
        public MetaPlayerPrivateState() { }
        public MetaPlayerPrivateState(DataPlayerInfo player) { Player = player; }
        public override void Read(CelesteNetBinaryReader reader) => Player = new DataPlayerInfo { ID = reader.ReadUInt32(), Name = reader.ReadNetString() };

        public override void Write(CelesteNetBinaryWriter writer)
        {
            writer.Write(Player.ID);
            writer.WriteNetString(Player.Name);
        }

        public static implicit operator DataPlayerInfo(MetaPlayerPrivateState meta) => meta?.Player;
    }

    // Only the ID of what it is bound to goes over the wire here.
    public class MetaBoundRef : MetaType
    {
        public uint ID;
        public MetaBoundRef() { }
        public MetaBoundRef(string typeBoundTo, uint id, bool isAlive) { ID = id; }
        public override void Read(CelesteNetBinaryReader reader) => ID = reader.ReadUInt32();
        public override void Write(CelesteNetBinaryWriter writer) => writer.Write(ID);
    }

    public abstract class DataType
    {
        private MetaType[] metas = new MetaType[0];

        public virtual MetaType[] GenerateMeta(DataContext ctx) => new MetaType[0];
        public virtual void FixupMeta(DataContext ctx) { }
        protected abstract void Read(CelesteNetBinaryReader reader);
        protected abstract void Write(CelesteNetBinaryWriter writer);

        public T Get<T>(DataContext ctx) where T : MetaType => (T) Array.Find(metas, meta => meta is T);

        internal void WriteAll(DataContext ctx, CelesteNetBinaryWriter writer)
        {
            MetaType[] metas = GenerateMeta(ctx);
            writer.Write(metas.Length);
            foreach (MetaType meta in metas)
            {
                writer.WriteNetString(meta.GetType().FullName);
                meta.Write(writer);
            }
            Write(writer);
        }

        internal void ReadAll(DataContext ctx, CelesteNetBinaryReader reader)
        {
            metas = new MetaType[reader.ReadInt32()];
            for (int i = 0; i < metas.Length; i++)
            {
                metas[i] = (MetaType) Activator.CreateInstance(typeof(MetaType).Assembly.GetType(reader.ReadNetString()));
                metas[i].Read(reader);
            }
            Read(reader);
            FixupMeta(ctx);
        }
    }

    public abstract class DataType<T> : DataType where T : DataType<T>
    {
        public static string DataID;
    }
}

namespace Celeste.Mod.CelesteNet.Client
{
    public class CelesteNetGameComponent
    {
        public CelesteNetGameComponent(CelesteNetClientContext context, Game game) { }
    }

    public class CelesteNetClient
    {
        public readonly CelesteNetConnection Con = new CelesteNetConnection();
        public readonly DataContext Data = new DataContext();
        public DataPlayerInfo PlayerInfo;
        private readonly CelesteNetClientContext context;

        public CelesteNetClient(CelesteNetClientContext context) { this.context = context; }

        public void Send(DataType data)
        {
            MemoryStream stream = new MemoryStream();
            data.WriteAll(Data, new CelesteNetBinaryWriter(stream));
            stream.Position = 0;
            DataType received = (DataType) Activator.CreateInstance(data.GetType());
            received.ReadAll(Data, new CelesteNetBinaryReader(stream));
            context.Receive(Con, received);
        }
    }

    public class CelesteNetClientContext
    {
        private readonly List<CelesteNetGameComponent> components = new List<CelesteNetGameComponent>();
        public CelesteNetClient Client;

        public CelesteNetClientContext(Game game)
        {
            foreach (Type type in Everest.Modules.Select(module => module.GetType().Assembly).Distinct().SelectMany(assembly => assembly.GetTypes()))
                if (type.IsSubclassOf(typeof(CelesteNetGameComponent))) components.Add((CelesteNetGameComponent) Activator.CreateInstance(type, this, game));
        }

        // The connection is up: the server says it is ready.
        public void Start(DataPlayerInfo player)
        {
            Client = new CelesteNetClient(this) { PlayerInfo = player };
            Receive(Client.Con, new DataReady());
        }

        internal void Receive(CelesteNetConnection con, object data)
        {
            foreach (CelesteNetGameComponent component in components)
                component.GetType().GetMethod("Handle", new[] { typeof(CelesteNetConnection), data.GetType() })?.Invoke(component, new[] { con, data });
        }
    }

    public class CelesteNetClientModule : EverestModule
    {
        /// <summary>
        /// Name and version are fixed by this constructor; Everest itself gives a loaded module its
        /// Metadata from the mod's everest.yaml.
        /// </summary>
        public CelesteNetClientModule() { Metadata = new EverestModuleMetadata { Name = "CelesteNet.Client", Version = new Version(2, 2, 2) }; }
    }
}

namespace Celeste.Mod.CelesteNet.Client.Components
{
    // draroNia only names this namespace.
    public class CelesteNetMainComponent { }
}

namespace Celeste.Mod.CelesteNet.Client.Entities
{
    public class Ghost : Entity
    {
        public readonly DataPlayerInfo PlayerInfo;
        public readonly PlayerSprite Sprite;
        public PlayerHair Hair = new PlayerHair();

        public Ghost(DataPlayerInfo playerInfo, PlayerSpriteMode mode)
        {
            PlayerInfo = playerInfo;
            Sprite = new PlayerSprite(mode) { Entity = this };
        }

        public override void Render() => Sprite.Render();
    }
}
