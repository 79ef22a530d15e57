/*
 * Runs the program's console jobs end to end: each test builds a fresh TestGame, starts the
 * executable on it as a child process through RunOnGame or Run, and checks the exit code, the
 * Chinese console text and which files exist afterwards. An install run writes zh0 copies of three
 * bundles, a cached catalog and a state file, so the status, uninstall and game-folder tests start
 * with an install and then change or remove those files. Other tests call StringTablePatcher
 * directly to count what a translation file applies, rejects or exports. The helpers below only
 * build paths inside the copy; they create nothing.
 */
using System.IO;
using System.Linq;
using System.Text;
using RobRunTurkce;
using Xunit;

namespace RobRunCN.Tests
{
    public class ConsoleJobTests
    {
        /// <summary>
        /// File name of the English string table bundle, both the source that patches read and the
        /// table some tests overwrite or check.
        /// </summary>
        const string Table = "localization-string-tables-english(unitedstates)(en-us)_assets_all.bundle";
        /// <summary>
        /// The translation file under src/data, loaded once for all tests; the program's default
        /// results (39 entries, 39 applied) are compared against it.
        /// </summary>
        static readonly Translations Embedded = Translations.LoadFile(Path.Combine(TestGame.Repo, "src", "data", "ceviri.json"));

        // A translation file of UI strings: key, the English it was made from, the translation.
        static Translations Write(string file, params (string Key, string En, string Zh)[] rows)
        {
            // Builds the JSON by hand with a fixed "UI" table and version 2.0, writes it without a
            // byte order mark, then reloads it through Translations.LoadFile so the test works
            // with exactly what the loader parses.
            File.WriteAllText(file, "{\"surum\": \"2.0\", \"metinler\": [" + string.Join(",", rows.Select(r => "{\"tablo\": \"UI\", \"anahtar\": " +
                Json.Quote(r.Key) + ", \"ingilizce\": " + Json.Quote(r.En) + ", \"ceviri\": " + Json.Quote(r.Zh) + "}")) + "]}", new UTF8Encoding(false));
            return Translations.LoadFile(file);
        }

        /// <summary>
        /// Paths of the three zh0 bundle copies an install puts beside the game's bundles; index 1
        /// is the copy of the English string table.
        /// </summary>
        static string[] Copies(TestGame t) => new[] { "inbuild", "localization-string-tables-english(unitedstates)(en-us)", "localization-locales" }
            .Select(b => Path.Combine(t.BundleDir, b + "_assets_zh0.bundle")).ToArray();
        /// <summary>
        /// The catalog copy in the cache folder; ext is ".bin" or ".hash".
        /// </summary>
        static string Cached(TestGame t, string ext) => Path.Combine(t.Cache, "com.unity.addressables", "catalog_1.0.0" + ext);
        /// <summary>
        /// Catalog files and settings.json sit in the parent of the bundle folder.
        /// </summary>
        static string Aa(TestGame t, string name) => Path.Combine(Path.GetDirectoryName(t.BundleDir), name);
        /// <summary>
        /// The install record kept in the backup folder.
        /// </summary>
        static string State(TestGame t) => Path.Combine(t.Backup, "durum.json");

        [Fact]
        public void StatusFollowsInstallAndGameUpdate()
        {
            using (var t = new TestGame())
            {
                string output = t.RunOnGame("--durum").Output;
                Assert.Contains("工具版本   : " + Program.Version + "（翻译 1.0）", output);
                Assert.Contains("游戏目录   : " + t.Game, output);
                Assert.Contains("缓存目录   : " + Path.Combine(t.Cache, "com.unity.addressables"), output);
                Assert.Contains("当前状态   : 未安装汉化", output);
                t.RunOnGame("--kur", "--kabul");
                // After install the status shows the record's time as yyyy-MM-dd HH:mm, matched by
                // pattern because it depends on when the test runs.
                Assert.Matches(@"汉化已安装（\d{4}-\d\d-\d\d \d\d:\d\d）", t.RunOnGame("--durum").Output);
                // These three steps mimic a game update: a new catalog name appears and
                // settings.json points at it, so the cached catalog no longer matches what the
                // game loads and status reports the translation as inactive.
                File.Copy(Aa(t, "catalog_1.0.0.bin"), Aa(t, "catalog_1.0.1.bin"));
                File.Copy(Aa(t, "catalog_1.0.0.hash"), Aa(t, "catalog_1.0.1.hash"));
                File.WriteAllText(Aa(t, "settings.json"), File.ReadAllText(Aa(t, "settings.json")).Replace("catalog_1.0.0", "catalog_1.0.1"));
                Assert.Contains("游戏已更新，汉化暂时失效", t.RunOnGame("--durum").Output);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StatusSaysUpdatedWhenACopyOrTheCachedCatalogIsGone(bool copy)
        {
            using (var t = new TestGame())
            {
                t.RunOnGame("--kur", "--kabul");
                // Removing either a single zh0 copy or the cached hash is enough for status to
                // report the game as updated.
                File.Delete(copy ? Copies(t)[1] : Cached(t, ".hash"));
                Assert.Contains("游戏已更新", t.RunOnGame("--durum").Output);
            }
        }

        [Fact]
        public void InstallNeedsAcceptanceThenWritesCopiesCatalogAndState()
        {
            using (var t = new TestGame())
            {
                // Without --kabul the job stops with code 1 and leaves no state file, so
                // acceptance is checked before anything is written.
                var (code, output) = t.RunOnGame("--kur");
                Assert.Equal(1, code);
                Assert.Contains("无界面安装须用 --kabul 声明已接受风险条款。", output);
                Assert.False(File.Exists(State(t)));
                (code, output) = t.RunOnGame("--kur", "--kabul");
                Assert.Equal(0, code);
                Assert.Contains("安装完成。", output);
                // Every copy plus the cached catalog must exist; the second argument names the
                // missing file in a failure.
                Assert.All(Copies(t).Append(Cached(t, ".bin")), f => Assert.True(File.Exists(f), f));
                // The cached hash must equal the game's current catalog hash, compared as text.
                Assert.Equal(File.ReadAllText(Aa(t, "catalog_1.0.0.hash")), File.ReadAllText(Cached(t, ".hash")));
                Assert.Contains("\"yontem\": \"zh0\"", File.ReadAllText(State(t)));
            }
        }

        [Fact]
        public void InstallRefusesEnglishTableThatHoldsChinese()
        {
            using (var t = new TestGame())
            {
                string en = Path.Combine(t.BundleDir, Table);
                // Patches the game's own English table in place with the embedded translation, so
                // the English source holds Chinese; install must then refuse with code 1 and
                // create none of the copies.
                StringTablePatcher.Patch(t.BundleDir, en, en, Embedded, true);
                var (code, output) = t.RunOnGame("--kur", "--kabul");
                Assert.Equal(1, code);
                Assert.Contains("游戏目录里的英文字符串表似乎被改过", output);
                Assert.All(Copies(t), f => Assert.False(File.Exists(f)));
            }
        }

        [Fact]
        public void UninstallRemovesCopiesThenFindsNoRecord()
        {
            using (var t = new TestGame())
            {
                t.RunOnGame("--kur", "--kabul");
                Assert.Contains("已还原：中文副本与目录清单已删除，游戏下次启动回到英文。", t.RunOnGame("--kaldir").Output);
                // Uninstall removes the copies, both cached catalog files and the state file; a
                // second run finds no state and says nothing needs restoring.
                Assert.All(Copies(t).Concat(new[] { Cached(t, ".bin"), Cached(t, ".hash"), State(t) }), f => Assert.False(File.Exists(f), f));
                Assert.Contains("没有找到安装记录，无需还原。", t.RunOnGame("--kaldir").Output);
            }
        }

        [Fact]
        public void ExportWritesEveryStringWithItsTranslationAsATranslationFile()
        {
            using (var t = new TestGame())
            {
                string file = Path.Combine(t.Root, "out.json"), en = Path.Combine(t.BundleDir, Table);
                Assert.Contains("已导出: " + file, t.RunOnGame("--disa-aktar", file).Output);
                Translations exported = Translations.LoadFile(file);
                // The English read straight from the game's table is the reference each exported
                // Source must equal.
                var english = StringTablePatcher.ReadEnglish(t.BundleDir, en);
                Assert.Equal("1.0", exported.Version);
                Assert.Equal(39, exported.Entries.Count);
                Assert.All(exported.Entries, e => Assert.Equal(english[e.Table][e.Key], e.Source));
                // Keys are joined as table/key so texts compare across tables; the exported texts
                // must match the embedded file exactly.
                Assert.Equal(Embedded.Entries.ToDictionary(e => e.Table + "/" + e.Key, e => e.Text), exported.Entries.ToDictionary(e => e.Table + "/" + e.Key, e => e.Text));
                // Feeding the export back into Patch applies all 39 entries, so an export is a
                // complete translation file in its own right.
                Assert.Equal(39, StringTablePatcher.Patch(t.BundleDir, en, Path.Combine(t.Root, "zh.bundle"), exported, true).Applied);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CopyToFolderWritesChineseTableAndReport(bool ownFile)
        {
            using (var t = new TestGame())
            {
                string dir = Path.Combine(t.Root, "out"), file = Path.Combine(t.Root, "tr.json");
                // Three rows with one result each: menu.play applies, hud.money drops its ${0}
                // placeholder and is rejected, and menu.quit was made from "Quit" while the table
                // now says "Quit Game", so it is outdated; 39 minus these 3 leaves 36
                // untranslated.
                Write(file, ("menu.play", "Play", "开始"), ("hud.money", "Cash: ${0}", "现金"), ("menu.quit", "Quit", "退出"));
                var (code, output) = ownFile ? t.RunOnGame("--kopyaya", dir, "--ceviri", file) : t.RunOnGame("--kopyaya", dir);
                Assert.Equal(0, code);
                Assert.Contains(ownFile ? "1/39 条文本已翻译，36 条未翻译，1 条格式错误，1 条已过期。" : "39/39 条文本已翻译，0 条未翻译，0 条格式错误，0 条已过期。", output);
                // Each rejected or outdated entry prints one line starting with two spaces and
                // "!", so the own file gives 2 and the embedded file 0.
                Assert.Equal(ownFile ? 2 : 0, output.Split('\n').Count(l => l.StartsWith("  ! ")));
                Assert.Contains("汉化文件已写入: " + dir, output);
                var ui = StringTablePatcher.ReadEnglish(t.BundleDir, Path.Combine(dir, Table))["UI"];
                // The rejected hud.money keeps its English text, while the embedded file
                // translates both keys.
                Assert.Equal(ownFile ? ("开始", "Cash: ${0}") : ("开始游戏", "现金：${0}"), (ui["menu.play"], ui["hud.money"]));
            }
        }

        [Fact]
        public void CommandsSayGameNotFound()
        {
            using (var t = new TestGame(copyGame: false))
            {
                // Run omits the game, cache and backup options and the copy has no game folder, so
                // the lookup fails with code 1.
                var (code, output) = t.Run("--kur", "--kabul");
                Assert.Equal(1, code);
                Assert.Contains("未找到 ROB RUN 目录", output);
            }
        }

        [Fact]
        public void PatchAppliesOnlyTranslationsThatMatchTheCurrentEnglish()
        {
            using (var t = new TestGame())
            {
                string dst = Path.Combine(t.Root, "zh.bundle"), file = Path.Combine(t.Root, "out.json");
                // Seven rows: two apply, three are rejected for placeholders or tags, one is
                // outdated and one has an empty text.
                Translations tr = Write(Path.Combine(t.Root, "tr.json"),
                    ("menu.play", "Play", "开始"),
                    ("hud.objective", "<b>Objective:</b> {0}", "{0}<b>目标：</b>"),                     // order may differ
                    ("hud.money", "Cash: ${0}", "现金：${1}"),                                           // other placeholder
                    ("hud.wanted", "<color=#FF3B30>WANTED</color>", "通缉中"),                           // tags dropped
                    ("shop.buy", "Buy for <color=#FFD60A>${0}</color>", "<color=#FFD60A>${0}</color>{0}"), // one {0} too many
                    ("menu.quit", "Quit", "退出"),                                                       // English changed since
                    ("menu.continue", "Continue", ""));
                PatchReport r = StringTablePatcher.Patch(t.BundleDir, Path.Combine(t.BundleDir, Table), dst, tr, true);
                // Untranslated counts the empty row and every table string with no row: 39 minus 2
                // applied, 3 rejected and 1 outdated gives 33.
                Assert.Equal((2, 33, 3, 1, 39), (r.Applied, r.Untranslated, r.Rejected, r.Outdated, r.Total));
                Assert.Equal(4, r.Problems.Count);
                // Each rejected or outdated key gets exactly one problem line starting with "UI/",
                // the key and a full-width colon; the empty menu.continue gets none.
                Assert.All(new[] { "hud.money", "hud.wanted", "shop.buy", "menu.quit" }, k => Assert.Single(r.Problems, p => p.StartsWith("UI/" + k + "：")));
                var ui = StringTablePatcher.ReadEnglish(t.BundleDir, dst)["UI"];
                // Rejected, outdated and empty rows all leave the English text in the written
                // table.
                Assert.Equal(new[] { "开始", "{0}<b>目标：</b>", "Cash: ${0}", "<color=#FF3B30>WANTED</color>", "Quit Game", "Continue" },
                    new[] { "menu.play", "hud.objective", "hud.money", "hud.wanted", "menu.quit", "menu.continue" }.Select(k => ui[k]));
                // Export keeps a translation only with the English it was made from.
                StringTablePatcher.Export(t.BundleDir, null, tr, file);
                var back = Translations.LoadFile(file).Entries.ToDictionary(e => e.Key, e => e.Text);
                // Export was given null as its second argument; menu.quit comes back with an empty
                // text because its row's English no longer matches the table.
                Assert.Equal(("开始", ""), (back["menu.play"], back["menu.quit"]));
            }
        }

        [Fact]
        public void PatchRejectsCharactersThePatchedFontLacks()
        {
            using (var t = new TestGame())
            {
                string old = Updater.DataRoot;
                // DataRoot is static, so it is pointed at a folder inside this copy and restored
                // in finally for the tests that follow.
                Updater.DataRoot = Path.Combine(t.Root, "data");
                try
                {
                    // The ideographic space in the first row is accepted; 鑫 in the second row is
                    // reported as missing from the font.
                    Translations tr = Write(Path.Combine(t.Root, "tr.json"), ("menu.play", "Play", "开始　游戏"), ("menu.quit", "Quit Game", "退出鑫"));
                    // Unlike the other Patch calls here this one passes false as its last
                    // argument, and its report holds a font-based rejection.
                    PatchReport r = StringTablePatcher.Patch(t.BundleDir, Path.Combine(t.BundleDir, Table), Path.Combine(t.Root, "zh.bundle"), tr, false);
                    Assert.Equal((1, 1), (r.Applied, r.Rejected));
                    Assert.StartsWith("UI/menu.quit：字体缺少字符「鑫」", r.Problems.Single());
                }
                finally { Updater.DataRoot = old; }
            }
        }

        [Theory]
        [InlineData("--kaldir")]
        [InlineData("--kur")]
        public void LegacyInstallInGameFolderIsUndone(string job)
        {
            using (var t = new TestGame())
            {
                // Recreates an install made in the game folder: the table's unpatched hash is
                // taken, a backup copy is made, then the game's table is patched in place.
                string en = Path.Combine(t.BundleDir, Table), bak = Path.Combine(t.Backup, Table), original = Installer.Sha256(en), file = Path.Combine(t.Root, "out.json");
                Directory.CreateDirectory(t.Backup);
                File.Copy(en, bak);
                StringTablePatcher.Patch(t.BundleDir, en, en, Embedded, true);
                // The state file records method oyun-klasoru with both hashes, which status reads
                // and reports together with the stored time.
                File.WriteAllText(State(t), "{\"surum\": \"0.9\", \"yontem\": \"oyun-klasoru\", \"tarih\": \"2024-05-01 12:00\", \"dosyalar\": [{\"ad\": " +
                    Json.Quote(Table) + ", \"orijinalSha256\": \"" + original + "\", \"yamaliSha256\": \"" + Installer.Sha256(en) + "\"}]}");
                Assert.Contains("汉化已安装（2024-05-01 12:00）", t.RunOnGame("--durum").Output);
                if (job == "--kaldir")
                {
                    // With the game's table patched, export reads the English from the backup.
                    t.RunOnGame("--disa-aktar", file);
                    Assert.Equal("Play", Translations.LoadFile(file).Entries.Single(e => e.Key == "menu.play").Source);
                }
                // Either job must restore the table to its unpatched hash and delete the backup;
                // only --kur then records a new zh0 install.
                var (code, output) = job == "--kur" ? t.RunOnGame("--kur", "--kabul") : t.RunOnGame("--kaldir");
                Assert.Equal(0, code);
                Assert.Equal(original, Installer.Sha256(en));
                Assert.False(File.Exists(bak));
                Assert.Contains(job == "--kur" ? "发现旧版本安装残留" : "已还原：游戏文件恢复为原版（英文）。", output);
                // For --kaldir the state file must be gone or hold no zh0 method.
                Assert.Equal(job == "--kur", File.Exists(State(t)) && File.ReadAllText(State(t)).Contains("\"yontem\": \"zh0\""));
            }
        }
    }
}
