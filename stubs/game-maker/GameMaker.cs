// Makes the stand-in ROB RUN folder stubs/game that the tests copy: the folder layout, the
// Addressables settings and catalog, and the bundles in the AssetsTools.NET stand-in's own layout
// (English string tables, their shared key data, two TMP fonts with rendered Latin atlases, locales).
// Not the real game: the strings below are made up for the stand-in. No timestamps or random ids,
// so every run on the same machine writes the same files.
// Make it again, from the repository root:
//   dotnet build stubs/game-maker && mono stubs/game-maker/bin/Debug/net48/game-maker.exe stubs/game
// catalog.bin layout (the stand-in's own): "CTLG", int count, then count strings, each an int
// little-endian length and its ASCII bytes. Atlases are Alpha8, rows bottom-up as in Unity, and
// glyph rects count Y from the bottom.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AssetsTools.NET;

namespace GameMaker
{
    /// <summary>
    /// Main lays out the folder, then calls one writer per bundle. Each writer builds field trees
    /// from the Strings, Fonts and Locales tables with F, Vector, Mono and PPtr, turns each tree
    /// into an asset with an MD5-derived path id through Add, and hands the assets file to
    /// SaveBundle, which packs it with LZ4. The catalog written last is built from the same bundle
    /// constants, table names and font names, so editing those tables changes both the bundles and
    /// the catalog. Ids, keys and CAB names all come from MD5 of fixed strings, which keeps the
    /// output repeatable.
    /// </summary>
    public static class Program
    {
        const string CatalogName = "catalog_1.0.0";
        const string RuntimePath = "{UnityEngine.AddressableAssets.Addressables.RuntimePath}";
        const string StringsBundle = "localization-string-tables-english(unitedstates)(en-us)_assets_all.bundle";
        const string SharedBundle = "localization-assets-shared_assets_all.bundle";
        const string FontBundle = "inbuild_assets_all.bundle";
        const string LocalesBundle = "localization-locales_assets_all.bundle";

        // Table collection, key, English text.
        static readonly (string Table, string Key, string En)[] Strings =
        {
            ("UI", "menu.play", "Play"),
            ("UI", "menu.continue", "Continue"),
            ("UI", "menu.settings", "Settings"),
            ("UI", "menu.credits", "Credits"),
            ("UI", "menu.quit", "Quit Game"),
            ("UI", "settings.language", "Language"),
            ("UI", "settings.volume", "Master Volume"),
            ("UI", "settings.fullscreen", "Fullscreen"),
            ("UI", "hud.money", "Cash: ${0}"),
            ("UI", "hud.wanted", "<color=#FF3B30>WANTED</color>"),
            ("UI", "hud.time_left", "Time left: {0}s"),
            ("UI", "hud.objective", "<b>Objective:</b> {0}"),
            ("UI", "pause.title", "Paused"),
            ("UI", "pause.resume", "Resume"),
            ("UI", "dialog.confirm_quit", "Are you sure you want to quit? Unsaved progress will be lost."),
            ("UI", "dialog.yes", "Yes"),
            ("UI", "dialog.no", "No"),
            ("UI", "shop.buy", "Buy for <color=#FFD60A>${0}</color>"),
            ("UI", "shop.not_enough", "Not enough cash."),
            ("UI", "heist.escaped", "<b>You escaped!</b> Loot secured: {0} items worth ${1}."),
            ("Items", "item.lockpick.name", "Lockpick"),
            ("Items", "item.lockpick.desc", "Opens simple locks. Breaks after {0} uses."),
            ("Items", "item.drill.name", "Thermal Drill"),
            ("Items", "item.drill.desc", "Cuts through safe doors. <b>Loud.</b>"),
            ("Items", "item.usb.name", "Hacking USB"),
            ("Items", "item.usb.desc", "Plug it into a computer to disable the alarms for {0} seconds."),
            ("Items", "item.gold_bar.name", "Gold Bar"),
            ("Items", "item.gold_bar.desc", "Heavy and valuable. The fence pays <color=#FFD60A>${0}</color> for it."),
            ("Items", "item.keycard.name", "Red Keycard"),
            ("Items", "item.keycard.desc", "Opens red security doors."),
            ("Items", "item.mask.name", "Clown Mask"),
            ("Items", "item.duffel.name", "Duffel Bag"),
            ("Items", "item.duffel.desc", "Carries up to {0} kg of loot."),
            ("Missions", "mission.jewelry.title", "Jewelry Store"),
            ("Missions", "mission.jewelry.brief", "Grab the diamonds from the display cases before the police arrive."),
            ("Missions", "mission.bank.title", "First City Bank"),
            ("Missions", "mission.bank.brief", "Drill the vault and escape with at least <b>{0}</b> gold bars."),
            ("Missions", "mission.failed", "<color=#FF3B30>Mission failed</color>"),
            ("Missions", "mission.reward", "Reward: ${0}"),
        };

        // Font asset name, family, style, pixel size, atlas width and height.
        static readonly (string Name, string Family, FontStyle Style, int Size, int Width, int Height)[] Fonts =
        {
            ("Main SDF", "DejaVu Sans", FontStyle.Regular, 15, 256, 128),
            ("Title SDF", "DejaVu Sans", FontStyle.Bold, 20, 256, 256),
        };

        // Locale asset name, code, display name.
        static readonly (string Name, string Code, string Display)[] Locales =
        {
            ("English (United States) (en-US)", "en-US", "English (United States)"),
            ("French (fr)", "fr", "French"),
            ("German (de)", "de", "German"),
        };

        const int Padding = 2;

        public static void Main(string[] args)
        {
            string game = args.Length > 0 ? args[0] : "game";
            string data = Path.Combine(game, "ROB RUN_Data");
            string aa = Path.Combine(data, "StreamingAssets", "aa");
            string bundles = Path.Combine(aa, "StandaloneWindows64");
            Directory.CreateDirectory(bundles);
            // A zero-byte file stands in for the game's executable, unlike a real Unity player
            // build, whose exe is a runnable Windows program; only its name and place in the
            // folder are imitated.
            File.WriteAllBytes(Path.Combine(game, "ROB RUN.exe"), new byte[0]);
            File.WriteAllText(Path.Combine(data, "app.info"), "Kefir\nROB RUN");
            File.WriteAllText(Path.Combine(data, "boot.config"),
                "gfx-enable-gfx-jobs=1\nwait-for-native-debugger=0\nbuild-guid=" + Hex(Md5("stand-in build")) + "\n");

            WriteStrings(Path.Combine(bundles, StringsBundle));
            WriteShared(Path.Combine(bundles, SharedBundle));
            WriteFonts(Path.Combine(bundles, FontBundle));
            WriteLocales(Path.Combine(bundles, LocalesBundle));

            var catalog = new List<string>
            {
                "UnityEngine.ResourceManagement.ResourceProviders.AssetBundleProvider",
                "UnityEngine.ResourceManagement.ResourceProviders.BundledAssetProvider",
            };
            foreach (string b in new[] { StringsBundle, SharedBundle, FontBundle, LocalesBundle })
                catalog.Add(RuntimePath + "\\StandaloneWindows64\\" + b);
            catalog.AddRange(Strings.Select(s => s.Table).Distinct().Select(t => t + "_en-US"));
            catalog.AddRange(Fonts.Select(f => f.Name));
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("CTLG"));
            w.Write(catalog.Count);
            foreach (string s in catalog)
            {
                w.Write(s.Length);
                w.Write(Encoding.ASCII.GetBytes(s));
            }
            byte[] cat = ms.ToArray();
            File.WriteAllBytes(Path.Combine(aa, "catalog.bin"), cat);
            File.WriteAllBytes(Path.Combine(aa, CatalogName + ".bin"), cat);
            File.WriteAllText(Path.Combine(aa, CatalogName + ".hash"), Hex(Md5(cat)));
            File.WriteAllText(Path.Combine(aa, "settings.json"), "{\n" +
                "  \"m_buildTarget\": \"StandaloneWindows64\",\n" +
                "  \"m_SettingsHash\": \"" + Hex(Md5("settings")) + "\",\n" +
                "  \"m_CatalogLocations\": [\n" +
                "    {\"m_Keys\": [\"AddressablesMainContentCatalog\"], \"m_InternalId\": \"" + RuntimePath + "/catalog.bin\", " +
                "\"m_Provider\": \"UnityEngine.AddressableAssets.ResourceProviders.ContentCatalogProvider\", " +
                "\"m_Dependencies\": [\"AddressablesMainContentCatalogRemoteHash\", \"AddressablesMainContentCatalogCacheHash\"]},\n" +
                "    {\"m_Keys\": [\"AddressablesMainContentCatalogRemoteHash\"], \"m_InternalId\": \"" + RuntimePath + "/" + CatalogName + ".hash\", " +
                "\"m_Provider\": \"UnityEngine.ResourceManagement.ResourceProviders.TextDataProvider\", \"m_Dependencies\": []},\n" +
                "    {\"m_Keys\": [\"AddressablesMainContentCatalogCacheHash\"], " +
                "\"m_InternalId\": \"{UnityEngine.Application.persistentDataPath}/com.unity.addressables/" + CatalogName + ".hash\", " +
                "\"m_Provider\": \"UnityEngine.ResourceManagement.ResourceProviders.TextDataProvider\", \"m_Dependencies\": []}\n" +
                "  ]\n}\n");
        }

        static void WriteStrings(string path)
        {
            var file = new AssetsFile();
            foreach (var table in Strings.GroupBy(s => s.Table))
            {
                // Entries in id order, not in the shared data's key order, as the ids are what join them.
                var entries = table.OrderBy(s => KeyId(s.Table, s.Key)).Select(s => Entry(KeyId(s.Table, s.Key), "m_Localized", s.En));
                Add(file, table.Key + "_en-US", 114, Mono(table.Key + "_en-US", "StringTable",
                    F("m_LocaleId", "LocaleIdentifier", null, F("m_Code", "string", "en-US")),
                    PPtr("m_SharedData", 1, Id(table.Key + " Shared Data")),
                    Metadata(),
                    Vector("m_TableData", Entry(0, "m_Localized", ""), entries)));
            }
            SaveBundle(path, file, null);
        }

        static void WriteShared(string path)
        {
            var file = new AssetsFile();
            foreach (var table in Strings.GroupBy(s => s.Table))
                Add(file, table.Key + " Shared Data", 114, Mono(table.Key + " Shared Data", "SharedTableData",
                    F("m_TableCollectionName", "string", table.Key),
                    Vector("m_Entries", Entry(0, "m_Key", ""), table.Select(s => Entry(KeyId(s.Table, s.Key), "m_Key", s.Key)))));
            SaveBundle(path, file, null);
        }

        static void WriteLocales(string path)
        {
            var file = new AssetsFile();
            for (int i = 0; i < Locales.Length; i++)
                Add(file, Locales[i].Name, 114, Mono(Locales[i].Name, "Locale",
                    F("m_Identifier", "LocaleIdentifier", null, F("m_Code", "string", Locales[i].Code)),
                    Metadata(),
                    F("m_LocaleName", "string", Locales[i].Display),
                    F("m_SortOrder", "int", i)));
            SaveBundle(path, file, null);
        }

        sealed class Glyph { public char C; public int X, Y, W, H; public float BearingX, BearingY, Advance; }

        static void WriteFonts(string path)
        {
            var file = new AssetsFile();
            var resS = new MemoryStream();
            string cab = Cab(path);
            foreach (var spec in Fonts)
            {
                byte[] atlas = new byte[spec.Width * spec.Height];
                var used = new List<AssetTypeValueField>();
                var free = new List<AssetTypeValueField>();
                List<Glyph> glyphs;
                float ascent, descent, lineHeight;
                using (var font = new Font(spec.Family, spec.Size, spec.Style, GraphicsUnit.Pixel))
                {
                    FontFamily ff = font.FontFamily;
                    float em = ff.GetEmHeight(spec.Style);
                    ascent = ff.GetCellAscent(spec.Style) * spec.Size / em;
                    descent = ff.GetCellDescent(spec.Style) * spec.Size / em;
                    lineHeight = ff.GetLineSpacing(spec.Style) * spec.Size / em;
                    glyphs = Render(font, ascent, spec.Width, spec.Height, atlas, used, free);
                }
                long offset = resS.Position;
                resS.Write(atlas, 0, atlas.Length);

                string texName = spec.Name + " Atlas";
                Add(file, texName, 28, F("Base", "Texture2D", null,
                    F("m_Name", "string", texName),
                    F("m_Width", "int", spec.Width),
                    F("m_Height", "int", spec.Height),
                    F("m_CompleteImageSize", "int", atlas.Length),
                    F("m_TextureFormat", "int", 1),
                    F("image data", "TypelessData", new byte[0]),
                    F("m_StreamData", "StreamingInfo", null,
                        F("offset", "UInt64", (ulong)offset),
                        F("size", "UInt32", (uint)atlas.Length),
                        F("path", "string", "archive:/" + cab + "/" + cab + ".resS"))));

                Add(file, spec.Name, 114, Mono(spec.Name, "TMP_FontAsset",
                    F("m_FaceInfo", "FaceInfo", null,
                        F("m_FamilyName", "string", spec.Family),
                        F("m_PointSize", "int", spec.Size),
                        F("m_Scale", "float", 1f),
                        F("m_LineHeight", "float", lineHeight),
                        F("m_AscentLine", "float", ascent),
                        F("m_BaseLine", "float", 0f),
                        F("m_DescentLine", "float", -descent)),
                    Vector("m_GlyphTable", GlyphField(0, new Glyph()), glyphs.Select(g => GlyphField(GlyphIndex(g.C), g))),
                    Vector("m_CharacterTable", CharacterField(0, 0), glyphs.Select(g => CharacterField(g.C, GlyphIndex(g.C)))),
                    Vector("m_AtlasTextures", PPtr("data", 0, 0), new[] { PPtr("data", 0, Id(texName)) }),
                    F("m_AtlasWidth", "int", spec.Width),
                    F("m_AtlasHeight", "int", spec.Height),
                    F("m_AtlasPadding", "int", Padding),
                    Vector("m_UsedGlyphRects", Rect("data", 0, 0, 0, 0), used),
                    Vector("m_FreeGlyphRects", Rect("data", 0, 0, 0, 0), free)));
            }
            SaveBundle(path, file, resS.ToArray());
        }

        // Renders printable ASCII into the atlas, packed in shelves from the bottom up, and notes
        // the used and free rects (used rects include the padding around each glyph).
        static List<Glyph> Render(Font font, float ascent, int width, int height, byte[] atlas,
                                  List<AssetTypeValueField> used, List<AssetTypeValueField> free)
        {
            var glyphs = new List<Glyph>();
            var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            int cell = (int)(font.Size * 2), origin = (int)(font.Size / 2);
            int x = 0, shelfY = 0, shelfH = 0;
            using (var bmp = new Bitmap(cell, cell))
            using (var g = Graphics.FromImage(bmp))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                for (char c = ' '; c <= '~'; c++)
                {
                    g.Clear(Color.Black);
                    // The atlas gets plain anti-aliased coverage drawn by GDI+, not the signed
                    // distance values that TextMesh Pro's SDF font assets hold, even though the
                    // font asset names end in SDF.
                    g.DrawString(c.ToString(), font, Brushes.White, origin, origin, format);
                    int left = cell, top = cell, right = -1, bottom = -1;
                    for (int py = 0; py < cell; py++)
                        for (int px = 0; px < cell; px++)
                            if (bmp.GetPixel(px, py).R > 0)
                            {
                                left = Math.Min(left, px); right = Math.Max(right, px);
                                top = Math.Min(top, py); bottom = Math.Max(bottom, py);
                            }
                    var glyph = new Glyph { C = c, Advance = g.MeasureString(c.ToString(), font, PointF.Empty, format).Width };
                    glyphs.Add(glyph);
                    if (right < 0) continue;   // the space has no ink and no rect
                    glyph.W = right - left + 1;
                    glyph.H = bottom - top + 1;
                    glyph.BearingX = left - origin;
                    glyph.BearingY = origin + ascent - top;
                    int bw = glyph.W + 2 * Padding, bh = glyph.H + 2 * Padding;
                    if (x + bw > width)
                    {
                        free.Add(Rect("data", x, shelfY, width - x, shelfH));
                        shelfY += shelfH; x = 0; shelfH = 0;
                    }
                    if (shelfY + bh > height) throw new InvalidOperationException("Atlas too small for " + font.Name);
                    glyph.X = x + Padding;
                    glyph.Y = shelfY + Padding;
                    used.Add(Rect("data", x, shelfY, bw, bh));
                    x += bw;
                    shelfH = Math.Max(shelfH, bh);
                    for (int r = 0; r < glyph.H; r++)
                        for (int col = 0; col < glyph.W; col++)
                            atlas[(glyph.Y + glyph.H - 1 - r) * width + glyph.X + col] = bmp.GetPixel(left + col, top + r).R;
                }
            }
            free.Add(Rect("data", x, shelfY, width - x, shelfH));
            free.Add(Rect("data", 0, shelfY + shelfH, width, height - shelfY - shelfH));
            return glyphs;
        }

        // Glyph indices as in a TrueType font whose glyph 3 is the space.
        static uint GlyphIndex(char c) => (uint)(c - 29);

        static AssetTypeValueField GlyphField(uint index, Glyph g) => F("data", "Glyph", null,
            F("m_Index", "UInt32", index),
            F("m_Metrics", "GlyphMetrics", null,
                F("m_Width", "float", (float)g.W),
                F("m_Height", "float", (float)g.H),
                F("m_HorizontalBearingX", "float", g.BearingX),
                F("m_HorizontalBearingY", "float", g.BearingY),
                F("m_HorizontalAdvance", "float", g.Advance)),
            Rect("m_GlyphRect", g.X, g.Y, g.W, g.H),
            F("m_Scale", "float", 1f),
            F("m_AtlasIndex", "int", 0));

        static AssetTypeValueField CharacterField(uint unicode, uint glyph) => F("data", "TMP_Character", null,
            F("m_ElementType", "int", 1),
            F("m_Unicode", "UInt32", unicode),
            F("m_GlyphIndex", "UInt32", glyph),
            F("m_Scale", "float", 1f));

        static AssetTypeValueField Rect(string name, int x, int y, int w, int h) => F(name, "GlyphRect", null,
            F("m_X", "int", x), F("m_Y", "int", y), F("m_Width", "int", w), F("m_Height", "int", h));

        // A string table or shared data entry: id, text (m_Localized or m_Key) and empty metadata.
        static AssetTypeValueField Entry(long id, string textField, string text) => F("data", "TableEntryData", null,
            F("m_Id", "SInt64", id), F(textField, "string", text), Metadata());

        static AssetTypeValueField Metadata() => F("m_Metadata", "MetadataCollection", null,
            Vector("m_Items", F("data", "IMetadata"), new AssetTypeValueField[0]));

        static AssetTypeValueField PPtr(string name, int fileId, long pathId) => F(name, "PPtr", null,
            F("m_FileID", "int", fileId), F("m_PathID", "SInt64", pathId));

        // A MonoBehaviour's base field: its usual header, then the script's own fields.
        static AssetTypeValueField Mono(string name, string script, params AssetTypeValueField[] fields) =>
            F("Base", "MonoBehaviour", null, new[]
            {
                PPtr("m_GameObject", 0, 0),
                F("m_Enabled", "bool", true),
                PPtr("m_Script", 1, Id(script)),
                F("m_Name", "string", name),
            }.Concat(fields).ToArray());

        // A list field: one child "Array" holding the elements and the element template.
        static AssetTypeValueField Vector(string name, AssetTypeValueField template, IEnumerable<AssetTypeValueField> items)
        {
            AssetTypeValueField array = F("Array", "Array", null, items.ToArray());
            array.Template = template;
            return F(name, "vector", null, array);
        }

        static AssetTypeValueField F(string name, string type, object value = null, params AssetTypeValueField[] children)
        {
            var f = new AssetTypeValueField { FieldName = name, TypeName = type, Children = children.ToList() };
            switch (value)
            {
                case int v: f.AsInt = v; break;
                case uint v: f.AsUInt = v; break;
                case long v: f.AsLong = v; break;
                case ulong v: f.AsULong = v; break;
                case float v: f.AsFloat = v; break;
                case bool v: f.AsBool = v; break;
                case string v: f.AsString = v; break;
                case byte[] v: f.AsByteArray = v; break;
            }
            return f;
        }

        static void Add(AssetsFile file, string name, int typeId, AssetTypeValueField baseField)
        {
            var info = new AssetFileInfo { PathId = Id(name), TypeId = typeId };
            info.SetNewData(baseField);
            file.AssetInfos.Add(info);
        }

        // Entry 0 the assets file (flag 4), entry 1 the .resS stream file when given; LZ4-packed.
        static void SaveBundle(string path, AssetsFile file, byte[] resS)
        {
            string cab = Cab(path);
            var bundle = new AssetBundleFile { Header = new AssetBundleHeader { Signature = "UnityFS" }, BlockAndDirInfo = new AssetBundleBlockAndDirInfo() };
            var assets = new AssetBundleDirectoryInfo { Name = cab, Flags = 4 };
            assets.SetNewData(file);
            bundle.BlockAndDirInfo.DirectoryInfos.Add(assets);
            if (resS != null)
            {
                var stream = new AssetBundleDirectoryInfo { Name = cab + ".resS" };
                stream.SetNewData(resS);
                bundle.BlockAndDirInfo.DirectoryInfos.Add(stream);
            }
            using (FileStream fs = File.Create(path))
            {
                var w = new AssetsFileWriter(fs);
                bundle.Pack(w, AssetBundleCompressionType.LZ4, false, null);
                w.Flush();
            }
        }

        static string Cab(string bundlePath) => "CAB-" + Hex(Md5(Path.GetFileName(bundlePath)));
        static long Id(string name) => BitConverter.ToInt64(Md5(name), 0);
        /// <summary>
        /// Unity Localization makes key ids with its own id generator; here they are the first
        /// eight MD5 bytes of "table/key", masked with 0x7FFFFFFFFFFF so each id keeps only its low
        /// 47 bits and is never negative.
        /// </summary>
        static long KeyId(string table, string key) => BitConverter.ToInt64(Md5(table + "/" + key), 0) & 0x7FFFFFFFFFFF;
        static byte[] Md5(string s) => Md5(Encoding.UTF8.GetBytes(s));
        static byte[] Md5(byte[] b) { using (var md5 = MD5.Create()) return md5.ComputeHash(b); }
        static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }
}
