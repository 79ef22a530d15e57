/*
 * Loads, rewrites and checks Unity bundle files through AssetsTools.NET. Save puts a patched
 * assets file into one directory entry and writes the whole bundle to memory. It then reads those
 * bytes back as a fresh bundle, packs it with LZ4 to the output path, and calls Verify. Verify
 * reopens the result through Open with its own manager and throws InvalidDataException on any
 * mismatch. ReadStreamData copies a byte range of streamed asset data out of the bundle by
 * matching a directory entry name.
 */
using System;
using System.IO;
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace RobRunTurkce
{
    public static class BundleIO
    {
        // ---------------------------------------------------------------
        // Paketi önce belleğe yazar, ardından LZ4 ile sıkıştırıp diske yazar.
        // ---------------------------------------------------------------
        public static AssetsTools.NET.Extra.BundleFileInstance Open(AssetsManager am, string path)
        {
            // The file is read fully and closed, so the returned bundle reads from memory rather
            // than from the file on disk.
            byte[] all = File.ReadAllBytes(path);
            MemoryStream ms = new MemoryStream(all);
            return am.LoadBundleFile(ms, path, unpackIfPacked: true);
        }

        public static void Save(AssetsTools.NET.Extra.BundleFileInstance bun, AssetsFileInstance inst,
                                int dirIndex, string outPath)
        {
            // 1) yamanan varlık dosyasını ilgili içeriğe ver
            bun.file.BlockAndDirInfo.DirectoryInfos[dirIndex].SetNewData(inst.file);

            // 2) paketi belleğe yaz
            MemoryStream mem = new MemoryStream();
            AssetsFileWriter w = new AssetsFileWriter(mem);
            // Writes the bundle, now holding the patched directory data, into mem without
            // compression.
            bun.file.Write(w, 0);

            // 3) LZ4 ile sıkıştırıp gerçek dosyaya yaz
            AssetBundleFile packed = new AssetBundleFile();
            // The written bytes are read back as a new AssetBundleFile, so Pack compresses the
            // bundle that already contains the patched entry.
            packed.Read(new AssetsFileReader(new MemoryStream(mem.ToArray())));
            using (FileStream fs = File.Create(outPath))
            {
                AssetsFileWriter fw = new AssetsFileWriter(fs);
                packed.Pack(fw, AssetBundleCompressionType.LZ4, false, null);
                fw.Flush();
            }
            packed.Close();

            // The expected count comes from the in-memory bundle, so the packed output must keep
            // the same number of directory entries.
            Verify(outPath, bun.file.BlockAndDirInfo.DirectoryInfos.Count);
        }

        // ---------------------------------------------------------------
        // Yazılan pakette yapının bozulmadığını kontrol eder. Geçmezse istisna
        // fırlatır.
        // ---------------------------------------------------------------
        public static void Verify(string path, int expectedDirs)
        {
            AssetsManager am = new AssetsManager();
            try
            {
                AssetsTools.NET.Extra.BundleFileInstance bun = Open(am, path);
                if (bun.file.BlockAndDirInfo.DirectoryInfos.Count != expectedDirs)
                    throw new InvalidDataException("Yazılan paketin içerik listesi beklenenden farklı.");
                if (bun.file.Header.Signature != "UnityFS")
                    throw new InvalidDataException("Yazılan paketin başlığı geçersiz.");

                // her varlık dosyası okunabiliyor mu
                for (int i = 0; i < expectedDirs; i++)
                    if (bun.file.IsAssetsFile(i))
                        am.LoadAssetsFileFromBundle(bun, i, false);
            }
            catch (Exception ex) when (!(ex is InvalidDataException))
            {
                // Any other failure while reopening or loading is wrapped, so callers only see
                // InvalidDataException; the filter lets the check exceptions pass unchanged.
                throw new InvalidDataException("Yazılan paket doğrulanamadı: " + ex.Message, ex);
            }
            finally
            {
                // Runs on success and failure alike, so every file this verification manager
                // loaded is unloaded.
                am.UnloadAll(true);
            }
        }

        // ---------------------------------------------------------------
        // Asset'in StreamData'sını bundle içindeki ilgili dosyadan okuyup
        // (offset, size) aralığını döndürür.
        // ---------------------------------------------------------------
        public static byte[] ReadStreamData(AssetsTools.NET.Extra.BundleFileInstance bun,
                                            string streamPath, long offset, int size)
        {
            // For example, "archive:/dir/name.resS" becomes "name.resS", which is then compared
            // case-insensitively with the entry names.
            string fileName = Path.GetFileName(streamPath.Replace("archive:/", ""));
            var infos = bun.file.BlockAndDirInfo.DirectoryInfos;
            for (int i = 0; i < infos.Count; i++)
            {
                if (string.Equals(infos[i].Name, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    var r = bun.file.DataReader;
                    // The offset is relative to the start of the matched entry in the bundle data,
                    // and size is not checked against the entry's length.
                    r.Position = infos[i].Offset + offset;
                    return r.ReadBytes(size);
                }
            }
            throw new FileNotFoundException("Paket içinde akış verisi bulunamadı: " + streamPath);
        }
    }
}
