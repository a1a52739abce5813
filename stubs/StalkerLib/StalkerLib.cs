// Stand-in for the StalkerLib library, which can't be had: only the members that the particles tool
// calls, reading and writing particles.xr, .pe and .pg files as ../shared/particles-format.md says.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace StalkerLib
{
    // TargetColor is version 1 from edition value 2 on.
    public enum GameVersion
    {
        SoC = 1,
        Cs = 2,
        CoP = 3
    }

    // Holds the bytes of a body or of one chunk, and splits them into chunks.
    public class Reader
    {
        internal UInt32 Id;
        internal byte[] Data;

        public Reader(BinaryReader reader, UInt32 size)
        {
            Data = reader.ReadBytes((Int32)size);
        }

        private Reader(UInt32 id, byte[] data)
        {
            Id = id;
            Data = data;
        }

        internal List<Reader> Chunks()
        {
            List<Reader> chunks = new List<Reader>();
            Int32 pos = 0;
            while (pos < Data.Length)
            {
                Int32 size = BitConverter.ToInt32(Data, pos + 4);
                chunks.Add(new Reader(BitConverter.ToUInt32(Data, pos), Data[(pos + 8)..(pos + 8 + size)]));
                pos += 8 + size;
            }
            return chunks;
        }
    }

    public class Writer
    {
        internal BinaryWriter writer;
        // Size fields of the open chunks, patched when each chunk is closed; chunks may nest.
        private Stack<Int64> sizes = new Stack<Int64>();

        public Writer(BinaryWriter writer)
        {
            this.writer = writer;
        }

        public void open_chunk(UInt32 id)
        {
            writer.Write(id);
            sizes.Push(writer.BaseStream.Position);
            writer.Write((UInt32)0);
        }

        public void close_chunk()
        {
            Int64 pos = sizes.Pop();
            Int64 end = writer.BaseStream.Position;
            writer.BaseStream.Seek(pos, SeekOrigin.Begin);
            writer.Write((UInt32)(end - pos - 4));
            writer.BaseStream.Seek(end, SeekOrigin.Begin);
        }
    }

    public class DummyParticleLib
    {
        public UInt16 Version;
        public List<DummyParticle> Objects = new List<DummyParticle>();

        public void Load(string fileName)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
            {
                foreach (Reader chunk in new Reader(reader, (UInt32)reader.BaseStream.Length).Chunks())
                {
                    if (chunk.Id == 1)
                        Version = BitConverter.ToUInt16(chunk.Data, 0);
                    else if (chunk.Id == 3)
                        foreach (Reader effect in chunk.Chunks())
                            Objects.Add(new PeDummyParticle(effect));
                    else if (chunk.Id == 4)
                        foreach (Reader group in chunk.Chunks())
                            Objects.Add(new DummyParticle(group));
                }
            }
        }
    }

    // A group, or the part of an effect that is carried as bytes.
    public class DummyParticle
    {
        public UInt16 Type;
        public string Name;
        public byte[] Body;
        internal List<Reader> Chunks;

        public DummyParticle(Reader reader)
        {
            Body = reader.Data;
            Chunks = reader.Chunks();
            foreach (Reader chunk in Chunks)
            {
                if (chunk.Id == 1)
                    Type = BitConverter.ToUInt16(chunk.Data, 0);
                else if (chunk.Id == 2)
                    // Latin1 keeps every byte; folders are turned into the system's own separator.
                    Name = Encoding.Latin1.GetString(chunk.Data).TrimEnd('\0').Replace('\\', Path.DirectorySeparatorChar);
            }
        }

        public void Save(Writer writer)
        {
            foreach (Reader chunk in Chunks)
            {
                writer.open_chunk(chunk.Id);
                WriteChunk(writer.writer, chunk);
                writer.close_chunk();
            }
        }

        internal virtual void WriteChunk(BinaryWriter writer, Reader chunk)
        {
            writer.Write(chunk.Data);
        }
    }

    // An effect: its two action lists are read, so that the edition conversion can change them.
    public class PeDummyParticle : DummyParticle
    {
        public List<ParticleAction> Actions = new List<ParticleAction>();
        public List<Epa> EditorActions = new List<Epa>();

        public PeDummyParticle(Reader reader) : base(reader)
        {
            foreach (Reader chunk in Chunks)
            {
                if (chunk.Id == 4)
                    // The list holds no version: TargetColor is taken as version 0 unless only
                    // version 1 reads the chunk exactly.
                    Actions = ParticleAction.ReadList(chunk.Data, 0) ?? ParticleAction.ReadList(chunk.Data, 1)
                        ?? throw new InvalidDataException("Unknown action list in " + Name);
                else if (chunk.Id == 0x24)
                    EditorActions = Epa.ReadList(chunk.Data);
            }
        }

        internal override void WriteChunk(BinaryWriter writer, Reader chunk)
        {
            IEnumerable<ParticleAction> actions = chunk.Id == 4 ? Actions : chunk.Id == 0x24 ? EditorActions : null;
            if (actions == null)
            {
                base.WriteChunk(writer, chunk);
                return;
            }
            writer.Write((UInt32)actions.Count());
            foreach (ParticleAction action in actions)
                action.Write(writer);
        }
    }

    // An action of the list: its id, then Data, which is flags, id and fields.
    public class ParticleAction
    {
        // Bytes that follow the first id, by id; -1 for the obsolete id 2, TargetColor as version 0.
        private static readonly Int32[] Sizes = { 88, 88, -1, 12, 28, 40, 20, 20, 20, 100, 16, 20, 8, 44, 32, 76, 76, 76, 12, 80, 80, 380, 16, 28, 32, 24, 24, 24, 24, 44, 36, 32 };
        // TimeFrom 0.0 and TimeTo 1.0, as TargetColor version 1 adds them.
        private static readonly byte[] Times = { 0, 0, 0, 0, 0, 0, 0x80, 0x3F };

        internal UInt32 Id;
        internal UInt32 Version;
        internal byte[] Data;
        // Where TargetColor's TimeFrom and TimeTo stand in Data.
        internal Int32 TimesAt;

        public UInt32 GetId()
        {
            return Id;
        }

        public void UpgradeToVersion(UInt32 version)
        {
            if (Id == 23 && version != Version)
            {
                List<byte> data = new List<byte>(Data);
                if (version == 1)
                    data.InsertRange(TimesAt, Times);
                else
                    data.RemoveRange(TimesAt, Times.Length);
                Data = data.ToArray();
            }
            Version = version;
        }

        internal virtual void Write(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Data);
        }

        // Null when the list does not fill the chunk exactly with TargetColor at this version.
        internal static List<ParticleAction> ReadList(byte[] data, UInt32 colorVersion)
        {
            List<ParticleAction> list = new List<ParticleAction>();
            Int32 pos = 4;
            for (UInt32 i = BitConverter.ToUInt32(data, 0); i > 0; i--)
            {
                if (pos + 4 > data.Length)
                    return null;
                ParticleAction action = new ParticleAction();
                action.Id = BitConverter.ToUInt32(data, pos);
                action.Version = action.Id == 23 ? colorVersion : 0;
                action.TimesAt = 28;
                Int32 size = SizeOf(Sizes, action.Id, action.Version);
                if (size < 0 || pos + 4 + size > data.Length)
                    return null;
                action.Data = data[(pos + 4)..(pos + 4 + size)];
                list.Add(action);
                pos += 4 + size;
            }
            return pos == data.Length ? list : null;
        }

        internal static Int32 SizeOf(Int32[] sizes, UInt32 id, UInt32 version)
        {
            if (id >= sizes.Length)
                return -1;
            return sizes[id] + (id == 23 && version == 1 ? Times.Length : 0);
        }
    }

    // An editor action: id, version, then Data, which is name, flags and parameters.
    public class Epa : ParticleAction
    {
        // Parameter bytes by id; -1 for the obsolete id 2, TargetColor as version 0.
        private static readonly Int32[] Sizes = { 53, 53, -1, 1, 20, 33, 12, 12, 13, 65, 5, 12, 0, 37, 25, 41, 41, 41, 4, 42, 42, 222, 8, 20, 24, 16, 16, 17, 17, 37, 28, 25 };

        internal override void Write(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Version);
            writer.Write(Data);
        }

        internal static List<Epa> ReadList(byte[] data)
        {
            List<Epa> list = new List<Epa>();
            Int32 pos = 4;
            for (UInt32 i = BitConverter.ToUInt32(data, 0); i > 0; i--)
            {
                Epa action = new Epa();
                action.Id = BitConverter.ToUInt32(data, pos);
                action.Version = BitConverter.ToUInt32(data, pos + 4);
                // The parameters follow the zero-ended name and the flags; the time floats stand
                // after Alpha and Scale.
                Int32 parameters = Array.IndexOf(data, (byte)0, pos + 8) + 1 + 4 - (pos + 8);
                action.TimesAt = parameters + 8;
                Int32 size = SizeOf(Sizes, action.Id, action.Version);
                if (size < 0)
                    throw new InvalidDataException("Unknown editor action " + action.Id);
                action.Data = data[(pos + 8)..(pos + 8 + parameters + size)];
                list.Add(action);
                pos += 8 + parameters + size;
            }
            return list;
        }
    }
}
