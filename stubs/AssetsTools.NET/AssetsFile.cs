// Stands in for AssetsTools.NET (the Unity bundle and asset file library, not served by NuGet here).
// Its own simple assets file layout, not Unity's:
//   int asset count, per asset { long PathId, int TypeId, int length, field tree bytes };
//   field: string name, string type name, value (by type name: int, UInt32, SInt64, UInt64, float,
//   bool, string, TypelessData = int length + bytes; other types hold none), int child count,
//   children, bool has template, template field (an "Array" field's element with default values).
// The root field's type name is the asset's type name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using AssetsTools.NET.Extra;

namespace AssetsTools.NET
{
    public class AssetsFile
    {
        public List<AssetFileInfo> AssetInfos = new List<AssetFileInfo>();

        public List<AssetFileInfo> GetAssetsOfType(AssetClassID type) => AssetInfos.FindAll(i => i.TypeId == (int)type);

        internal static AssetsFile Read(BinaryReader r)
        {
            var file = new AssetsFile();
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
                file.AssetInfos.Add(new AssetFileInfo { PathId = r.ReadInt64(), TypeId = r.ReadInt32(), Data = r.ReadBytes(r.ReadInt32()) });
            return file;
        }

        public void Write(AssetsFileWriter writer, long filePos = 0)
        {
            writer.Write(AssetInfos.Count);
            foreach (AssetFileInfo info in AssetInfos)
            {
                writer.Write(info.PathId);
                writer.Write(info.TypeId);
                writer.Write(info.Data.Length);
                writer.Write(info.Data);
            }
        }
    }

    public class AssetFileInfo
    {
        public long PathId; public int TypeId;
        internal byte[] Data;   // the serialized field tree

        public void SetNewData(AssetTypeValueField baseField)
        {
            var ms = new MemoryStream();
            baseField.Write(new BinaryWriter(ms));
            Data = ms.ToArray();
        }
    }

    public class AssetTypeValueField
    {
        public string FieldName, TypeName;
        public List<AssetTypeValueField> Children = new List<AssetTypeValueField>();
        // For an "Array" field: the element with default values that new elements are made from.
        public AssetTypeValueField Template;
        private object value;
        private bool dummy;

        // A dotted path of child names; a missing name gives a dummy field.
        public AssetTypeValueField this[string name]
        {
            get
            {
                AssetTypeValueField f = this;
                foreach (string part in name.Split('.'))
                {
                    f = f.Children.Find(c => c.FieldName == part);
                    if (f == null) return new AssetTypeValueField { FieldName = name, dummy = true };
                }
                return f;
            }
        }

        public bool IsDummy => dummy;
        public string AsString { get => Convert.ToString(value, CultureInfo.InvariantCulture); set => this.value = value; }
        public int AsInt { get => Convert.ToInt32(value, CultureInfo.InvariantCulture); set => this.value = value; }
        public uint AsUInt { get => Convert.ToUInt32(value, CultureInfo.InvariantCulture); set => this.value = value; }
        public long AsLong { get => Convert.ToInt64(value, CultureInfo.InvariantCulture); set => this.value = value; }
        public ulong AsULong { get => Convert.ToUInt64(value, CultureInfo.InvariantCulture); set => this.value = value; }
        public float AsFloat { get => Convert.ToSingle(value, CultureInfo.InvariantCulture); set => this.value = value; }
        public bool AsBool { get => Convert.ToBoolean(value, CultureInfo.InvariantCulture); set => this.value = value; }
        public byte[] AsByteArray { get => value as byte[]; set => this.value = value; }

        internal void Write(BinaryWriter w)
        {
            w.Write(FieldName);
            w.Write(TypeName);
            switch (TypeName)
            {
                case "int": w.Write(AsInt); break;
                case "UInt32": w.Write(AsUInt); break;
                case "SInt64": w.Write(AsLong); break;
                case "UInt64": w.Write(AsULong); break;
                case "float": w.Write(AsFloat); break;
                case "bool": w.Write(AsBool); break;
                case "string": w.Write(AsString); break;
                case "TypelessData":
                    byte[] b = AsByteArray ?? new byte[0];
                    w.Write(b.Length);
                    w.Write(b);
                    break;
            }
            w.Write(Children.Count);
            foreach (AssetTypeValueField c in Children) c.Write(w);
            w.Write(Template != null);
            Template?.Write(w);
        }

        internal static AssetTypeValueField Read(BinaryReader r)
        {
            var f = new AssetTypeValueField { FieldName = r.ReadString(), TypeName = r.ReadString() };
            switch (f.TypeName)
            {
                case "int": f.value = r.ReadInt32(); break;
                case "UInt32": f.value = r.ReadUInt32(); break;
                case "SInt64": f.value = r.ReadInt64(); break;
                case "UInt64": f.value = r.ReadUInt64(); break;
                case "float": f.value = r.ReadSingle(); break;
                case "bool": f.value = r.ReadBoolean(); break;
                case "string": f.value = r.ReadString(); break;
                case "TypelessData": f.value = r.ReadBytes(r.ReadInt32()); break;
            }
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++) f.Children.Add(Read(r));
            if (r.ReadBoolean()) f.Template = Read(r);
            return f;
        }

        internal AssetTypeValueField Copy()
        {
            var ms = new MemoryStream();
            Write(new BinaryWriter(ms));
            ms.Position = 0;
            return Read(new BinaryReader(ms));
        }
    }

    public static class ValueBuilder
    {
        // A new element for the given "Array" field (or the list field holding it), a copy of its template.
        public static AssetTypeValueField DefaultValueFieldFromArrayTemplate(AssetTypeValueField arrayField)
        {
            AssetTypeValueField t = arrayField.Template ?? arrayField["Array"].Template;
            if (t == null) throw new ArgumentException("No array template on field " + arrayField.FieldName);
            return t.Copy();
        }
    }
}
