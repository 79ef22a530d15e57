/*
 * Reads the English string tables out of a localization bundle and writes translated text back
 * into them. Tables loads the key data from the shared bundle and pairs each table entry's text
 * field with its key by id. ReadEnglish and Export only read those fields, while Patch checks
 * every translation against the English and the font, writes accepted ones into the fields in
 * place and saves the bundle. Translations are matched by collection name and key through Index,
 * which joins the two with a newline. Each AssetsManager is unloaded in a finally, so the shared
 * bundle opened inside Tables is released along with the table bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace RobRunTurkce
{
    /// <summary>
    /// Reads the game's English string tables (Unity Localization) and writes the Chinese ones.
    /// A table entry holds only an id and its text; the key comes from the collection's
    /// SharedTableData in the shared bundle, matched by m_Id.
    /// </summary>
    public static class StringTablePatcher
    {
        /// <summary>
        /// Opened from dataDir on every call to Tables, whichever table bundle is being read.
        /// </summary>
        private const string SharedBundle = "localization-assets-shared_assets_all.bundle";
        /// <summary>
        /// Export reads this installed table when no backup table path is given.
        /// </summary>
        private const string EnglishTable = "localization-string-tables-english(unitedstates)(en-us)_assets_all.bundle";
        private const string FontBundle = "inbuild_assets_all.bundle";

        // Placeholders ({0}, {0:N0}) and rich-text tags (<b>, <color=#FFD60A>, </color>, <#FFF>).
        private static readonly Regex Markup = new Regex(@"\{[^{}]+\}|</?[#a-zA-Z][^<>]*>");

        /// <summary>
        /// One loaded table. Texts holds references into the m_Localized fields of Base, so
        /// assigning a text there changes Base, which Patch then stores back through Info.
        /// </summary>
        private sealed class Table
        {
            public string Collection;
            public AssetFileInfo Info;
            public AssetTypeValueField Base;
            public readonly List<KeyValuePair<string, AssetTypeValueField>> Texts = new List<KeyValuePair<string, AssetTypeValueField>>();
        }

        /// <summary>
        /// Maps collection name to key to English text. A second table with the same collection
        /// replaces the first, and a key listed twice in one collection makes ToDictionary throw.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> ReadEnglish(string dataDir, string table)
        {
            var result = new Dictionary<string, Dictionary<string, string>>();
            var am = new AssetsManager();
            try
            {
                BundleFileInstance bun = BundleIO.Open(am, table);
                AssetsFileInstance inst = am.LoadAssetsFileFromBundle(bun, AssetsIndex(bun), false);
                foreach (Table t in Tables(am, dataDir, inst))
                    result[t.Collection] = t.Texts.ToDictionary(kv => kv.Key, kv => kv.Value.AsString);
            }
            finally { am.UnloadAll(true); }
            return result;
        }

        /// <summary>
        /// Writes every English string with its translation in the ceviri.json form, so the file
        /// can be given back with --ceviri. A translation made from other English is left out.
        /// </summary>
        public static void Export(string dataDir, string backupTable, Translations translations, string outFile)
        {
            var english = ReadEnglish(dataDir, backupTable ?? Path.Combine(dataDir, EnglishTable));
            var byKey = Index(translations);
            var sb = new StringBuilder("{\n");
            sb.Append("  \"surum\": ").Append(Json.Quote(translations.Version)).Append(",\n");
            sb.Append("  \"metinler\": [\n");
            sb.Append(string.Join(",\n", english.SelectMany(t => t.Value.Select(s =>
            {
                // A missing entry leaves e null, which the next line turns into an empty
                // translation.
                byKey.TryGetValue(t.Key + "\n" + s.Key, out Translations.Entry e);
                // Example: the English changed from "Start" to "Start game" while the entry's
                // Source is still "Start", so ceviri is written as "" and the line has to be
                // translated again.
                string text = e != null && e.Source == s.Value ? e.Text : "";
                return "    {\"tablo\": " + Json.Quote(t.Key) + ", \"anahtar\": " + Json.Quote(s.Key) +
                       ", \"ingilizce\": " + Json.Quote(s.Value) + ", \"ceviri\": " + Json.Quote(text) + "}";
            }))));
            sb.Append("\n  ]\n}\n");
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(outFile, sb.ToString(), new UTF8Encoding(false));
        }

        public static PatchReport Patch(string dataDir, string src, string dst, Translations translations, bool allowMissingGlyphs)
        {
            var report = new PatchReport();
            var byKey = Index(translations);
            // The patched font holds its own characters plus the ones FontPatcher composes.
            HashSet<char> glyphs = null;
            // When allowMissingGlyphs is set, glyphs stays null and Invalid skips the font check
            // entirely.
            if (!allowMissingGlyphs)
            {
                glyphs = new HashSet<char>(FontPatcher.Charset());
                glyphs.UnionWith(FontPatcher.FontChars(Path.Combine(dataDir, FontBundle)));
            }
            var am = new AssetsManager();
            try
            {
                BundleFileInstance bun = BundleIO.Open(am, src);
                int dirIndex = AssetsIndex(bun);
                AssetsFileInstance inst = am.LoadAssetsFileFromBundle(bun, dirIndex, false);
                foreach (Table t in Tables(am, dataDir, inst))
                {
                    foreach (var kv in t.Texts)
                    {
                        // Every entry ends in exactly one of Untranslated, Outdated, Rejected or
                        // Applied, so these four always sum to Total.
                        report.Total++;
                        string en = kv.Value.AsString, where = t.Collection + "/" + kv.Key;
                        // Same newline-joined key that Index builds. An entry with null or empty
                        // text counts as untranslated, not as a problem.
                        if (!byKey.TryGetValue(t.Collection + "\n" + kv.Key, out Translations.Entry e) || string.IsNullOrEmpty(e.Text))
                        {
                            report.Untranslated++;
                            continue;
                        }
                        // Plain string equality, so any change to the English, even in whitespace,
                        // keeps the English in place and reports both versions.
                        if (e.Source != en)
                        {
                            report.Outdated++;
                            report.Problems.Add(where + "：英文原文已变更（翻译基于「" + e.Source + "」，现为「" + en + "」），保留英文。");
                            continue;
                        }
                        string reason = Invalid(en, e.Text, glyphs);
                        if (reason != null)
                        {
                            report.Rejected++;
                            report.Problems.Add(where + "：" + reason + "，未应用。");
                            continue;
                        }
                        // Writes into the m_Localized field held in t.Base. Nothing reaches the
                        // file until SetNewData and Save.
                        kv.Value.AsString = e.Text;
                        report.Applied++;
                    }
                    // Called for each table, changed or not, so the edited base field is stored as
                    // the asset's new data before the bundle is saved.
                    t.Info.SetNewData(t.Base);
                }
                // Written to dst, so src is only read.
                BundleIO.Save(bun, inst, dirIndex, dst);
            }
            finally { am.UnloadAll(true); }
            return report;
        }

        // Why a translation cannot replace the English, or null when it can.
        private static string Invalid(string en, string text, HashSet<char> glyphs)
        {
            // Example: "Pay {0:N0} <b>now</b>" gives "</b>", "<b>", "{0:N0}". A translation must
            // have exactly these marks, each as many times, in any order.
            List<string> want = Marks(en), have = Marks(text);
            if (!want.SequenceEqual(have))
                return "占位符或富文本标签与英文不一致（英文：" + List(want) + "；翻译：" + List(have) + "）";
            if (glyphs == null) return null;
            // Tags and placeholders are not drawn, so only the visible text needs glyphs.
            string missing = new string(Markup.Replace(text, "").Where(c => !char.IsWhiteSpace(c) && !glyphs.Contains(c)).Distinct().ToArray());
            // Distinct reports each missing character once, in the order it first appears.
            // Whitespace never counts as missing.
            return missing.Length > 0 ? "字体缺少字符「" + missing + "」" : null;
        }

        // The placeholders and tags of a text as a sorted list: order may differ between languages.
        private static List<string> Marks(string s)
        {
            // The ordinal sort keeps the comparison independent of culture.
            return Markup.Matches(s).Cast<Match>().Select(m => m.Value).OrderBy(v => v, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Used only in problem messages. An empty list prints a placeholder word instead of
        /// nothing.
        /// </summary>
        private static string List(List<string> marks) => marks.Count == 0 ? "无" : string.Join(" ", marks);

        private static Dictionary<string, Translations.Entry> Index(Translations translations)
        {
            var byKey = new Dictionary<string, Translations.Entry>();
            // A later entry with the same table and key replaces an earlier one.
            foreach (Translations.Entry e in translations.Entries) byKey[e.Table + "\n" + e.Key] = e;
            return byKey;
        }

        /// <summary>The index of the bundle's (first) assets file entry.</summary>
        internal static int AssetsIndex(BundleFileInstance bun)
        {
            // First throws InvalidOperationException when the bundle holds no assets file.
            return Enumerable.Range(0, bun.file.BlockAndDirInfo.DirectoryInfos.Count).First(i => bun.file.IsAssetsFile(i));
        }

        // The string tables of a loaded bundle, each with its texts by key in the shared data's order.
        private static List<Table> Tables(AssetsManager am, string dataDir, AssetsFileInstance inst)
        {
            // Keyed by the shared asset's PathId, which tables reference through
            // m_SharedData.m_PathID. The file id of that reference is not checked.
            var shared = new Dictionary<long, AssetTypeValueField>();
            // Loaded into the caller's AssetsManager, so the caller's UnloadAll releases it too.
            BundleFileInstance sbun = BundleIO.Open(am, Path.Combine(dataDir, SharedBundle));
            AssetsFileInstance sinst = am.LoadAssetsFileFromBundle(sbun, AssetsIndex(sbun), false);
            foreach (AssetFileInfo info in sinst.file.GetAssetsOfType(AssetClassID.MonoBehaviour))
            {
                AssetTypeValueField f = am.GetBaseField(sinst, info);
                // Only MonoBehaviours that carry a collection name count as key data.
                if (!f["m_TableCollectionName"].IsDummy) shared[info.PathId] = f;
            }

            var tables = new List<Table>();
            foreach (AssetFileInfo info in inst.file.GetAssetsOfType(AssetClassID.MonoBehaviour))
            {
                AssetTypeValueField f = am.GetBaseField(inst, info);
                // Skips MonoBehaviours that are not string tables.
                if (f["m_TableData"].IsDummy) continue;
                if (!shared.TryGetValue(f["m_SharedData.m_PathID"].AsLong, out AssetTypeValueField keys))
                    throw new InvalidDataException("找不到字符串表 " + f["m_Name"].AsString + " 的键数据。游戏结构可能已变化。");
                // Maps entry id to its text field. Two entries with one id make ToDictionary
                // throw.
                var byId = f["m_TableData.Array"].Children.ToDictionary(c => c["m_Id"].AsLong, c => c["m_Localized"]);
                var t = new Table { Collection = keys["m_TableCollectionName"].AsString, Info = info, Base = f };
                // Order follows the shared key list. Keys with no entry in this table are left
                // out, and table entries whose id has no key are dropped.
                foreach (AssetTypeValueField k in keys["m_Entries.Array"].Children)
                    if (byId.TryGetValue(k["m_Id"].AsLong, out AssetTypeValueField text))
                        t.Texts.Add(new KeyValuePair<string, AssetTypeValueField>(k["m_Key"].AsString, text));
                tables.Add(t);
            }
            return tables;
        }
    }
}
