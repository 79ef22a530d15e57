// Stands in for AssetsTools.NET (the Unity bundle and asset file library, not served by NuGet here):
// the manager that loads bundles and the assets files inside them, in the stand-in's own layout.
using System.Collections.Generic;
using System.IO;

namespace AssetsTools.NET.Extra
{
    public enum AssetClassID { Texture2D = 28, MonoBehaviour = 114 }

    public class BundleFileInstance { public AssetBundleFile file; public string path, name; }

    public class AssetsFileInstance { public AssetsFile file; public string name; }

    public class AssetsManager
    {
        private readonly List<BundleFileInstance> bundles = new List<BundleFileInstance>();
        private readonly Dictionary<(BundleFileInstance, int), AssetsFileInstance> files = new Dictionary<(BundleFileInstance, int), AssetsFileInstance>();

        // The stand-in always unpacks: the instance's DataReader reads the uncompressed data area.
        public BundleFileInstance LoadBundleFile(Stream stream, string path, bool unpackIfPacked = true)
        {
            var file = new AssetBundleFile();
            file.Read(new AssetsFileReader(stream));
            var inst = new BundleFileInstance { file = file, path = path, name = Path.GetFileName(path) };
            bundles.Add(inst);
            return inst;
        }

        public AssetsFileInstance LoadAssetsFileFromBundle(BundleFileInstance bunInst, int index, bool loadDeps = false)
        {
            if (files.TryGetValue((bunInst, index), out AssetsFileInstance loaded)) return loaded;
            var inst = new AssetsFileInstance
            {
                file = AssetsFile.Read(new BinaryReader(new MemoryStream(bunInst.file.EntryData(index)))),
                name = bunInst.file.BlockAndDirInfo.DirectoryInfos[index].Name,
            };
            files[(bunInst, index)] = inst;
            return inst;
        }

        // A fresh field tree each call, read from the asset's current data.
        public AssetTypeValueField GetBaseField(AssetsFileInstance inst, AssetFileInfo info) =>
            AssetTypeValueField.Read(new BinaryReader(new MemoryStream(info.Data)));

        public void UnloadAll(bool unloadClassData = false)
        {
            foreach (BundleFileInstance b in bundles) b.file.Close();
            bundles.Clear();
            files.Clear();
        }
    }
}
