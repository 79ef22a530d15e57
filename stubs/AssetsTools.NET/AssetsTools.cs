// Stands in for AssetsTools.NET (the Unity bundle and asset file library, not served by NuGet here).
// It reads and writes its own simple layout, not Unity's format:
//   bundle:  "UnityFS\0", int compression (0 none, 2 LZ4), int entry count,
//            per entry { string name, long offset, long size, uint flags (4 = assets file) },
//            int data size, int stored size, then the data area (LZ4 block when compressed).
// Entry offsets are relative to the data area. The assets file layout is in AssetsFile.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using K4os.Compression.LZ4;

namespace AssetsTools.NET
{
    public class AssetsFileReader : BinaryReader
    {
        public AssetsFileReader(Stream s) : base(s) { }
        public long Position { get => BaseStream.Position; set => BaseStream.Position = value; }
    }

    public class AssetsFileWriter : BinaryWriter
    {
        public AssetsFileWriter(Stream s) : base(s) { }
        public long Position { get => BaseStream.Position; set => BaseStream.Position = value; }
    }

    public enum AssetBundleCompressionType { None, LZMA, LZ4 }

    public interface IAssetBundleCompressProgress { void SetProgress(float progress); }

    public class AssetBundleHeader { public string Signature; }

    public class AssetBundleDirectoryInfo
    {
        internal const uint AssetsFileFlag = 4;
        public string Name; public long Offset; public long DecompressedSize; public uint Flags;
        // Replacement bytes for this entry, written by the bundle's Write and Pack.
        internal byte[] NewData;

        public void SetNewData(AssetsFile file)
        {
            var ms = new MemoryStream();
            file.Write(new AssetsFileWriter(ms));
            NewData = ms.ToArray();
        }

        // Raw replacement bytes (a .resS stream entry), used to build bundles.
        public void SetNewData(byte[] data) => NewData = data;
    }

    public class AssetBundleBlockAndDirInfo { public List<AssetBundleDirectoryInfo> DirectoryInfos = new List<AssetBundleDirectoryInfo>(); }

    public class AssetBundleFile
    {
        public AssetBundleHeader Header; public AssetBundleBlockAndDirInfo BlockAndDirInfo; public AssetsFileReader DataReader;
        private byte[] data = new byte[0];   // the uncompressed data area

        public bool IsAssetsFile(int index) => (BlockAndDirInfo.DirectoryInfos[index].Flags & AssetBundleDirectoryInfo.AssetsFileFlag) != 0;

        // Reads a bundle in either form; the data area is kept uncompressed in memory.
        public void Read(AssetsFileReader reader)
        {
            Header = new AssetBundleHeader { Signature = Encoding.ASCII.GetString(reader.ReadBytes(8)).TrimEnd('\0') };
            var compression = (AssetBundleCompressionType)reader.ReadInt32();
            int count = reader.ReadInt32();
            BlockAndDirInfo = new AssetBundleBlockAndDirInfo();
            for (int i = 0; i < count; i++)
                BlockAndDirInfo.DirectoryInfos.Add(new AssetBundleDirectoryInfo
                {
                    Name = reader.ReadString(), Offset = reader.ReadInt64(), DecompressedSize = reader.ReadInt64(), Flags = reader.ReadUInt32()
                });
            int size = reader.ReadInt32();
            byte[] stored = reader.ReadBytes(reader.ReadInt32());
            if (compression == AssetBundleCompressionType.LZ4)
            {
                data = new byte[size];
                if (LZ4Codec.Decode(stored, 0, stored.Length, data, 0, size) != size)
                    throw new InvalidDataException("Bad LZ4 data area.");
            }
            else data = stored;
            DataReader = new AssetsFileReader(new MemoryStream(data, false));
        }

        // Writes the bundle uncompressed, with the replaced entries' new data.
        public void Write(AssetsFileWriter writer, long filePos = 0) => WriteBundle(writer, AssetBundleCompressionType.None);

        // Writes the bundle with its data area compressed (LZ4 only; the directory always comes first).
        public void Pack(AssetsFileWriter writer, AssetBundleCompressionType type, bool blockDirAtEnd = true, IAssetBundleCompressProgress progress = null)
        {
            if (type == AssetBundleCompressionType.LZMA) throw new NotSupportedException("The stand-in packs with LZ4 only.");
            WriteBundle(writer, type);
            progress?.SetProgress(1f);
        }

        internal byte[] EntryData(int index)
        {
            AssetBundleDirectoryInfo info = BlockAndDirInfo.DirectoryInfos[index];
            if (info.NewData != null) return info.NewData;
            byte[] d = new byte[info.DecompressedSize];
            Buffer.BlockCopy(data, (int)info.Offset, d, 0, d.Length);
            return d;
        }

        private void WriteBundle(AssetsFileWriter writer, AssetBundleCompressionType type)
        {
            List<AssetBundleDirectoryInfo> infos = BlockAndDirInfo.DirectoryInfos;
            var area = new MemoryStream();
            var offsets = new long[infos.Count];
            var sizes = new long[infos.Count];
            for (int i = 0; i < infos.Count; i++)
            {
                byte[] d = EntryData(i);
                offsets[i] = area.Position;
                sizes[i] = d.Length;
                area.Write(d, 0, d.Length);
            }
            byte[] plain = area.ToArray(), stored = plain;
            if (type == AssetBundleCompressionType.LZ4)
            {
                stored = new byte[LZ4Codec.MaximumOutputSize(plain.Length)];
                Array.Resize(ref stored, LZ4Codec.Encode(plain, 0, plain.Length, stored, 0, stored.Length));
            }
            writer.Write(Encoding.ASCII.GetBytes("UnityFS\0"));
            writer.Write((int)type);
            writer.Write(infos.Count);
            for (int i = 0; i < infos.Count; i++)
            {
                writer.Write(infos[i].Name);
                writer.Write(offsets[i]);
                writer.Write(sizes[i]);
                writer.Write(infos[i].Flags);
            }
            writer.Write(plain.Length);
            writer.Write(stored.Length);
            writer.Write(stored);
        }

        public void Close() => DataReader?.Dispose();
    }
}
