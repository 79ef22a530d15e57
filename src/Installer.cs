/*
 * Installs and removes a Chinese translation for a Unity Addressables game without overwriting the
 * shipped bundles. Install unpacks three embedded gzip payloads into renamed `_zh0` copies beside
 * the originals. It rewrites the bundle names inside a copy of the game's catalog.bin and stores
 * that catalog, with the game's own .hash, in the persistent `com.unity.addressables` cache
 * folder. A JSON state file under BackupRoot records the method, the catalog name and SHA-256
 * hashes; GetStatus and Uninstall read it back, and they also handle records left by two older
 * methods. Install and Uninstall both refuse to run while a matching game process is alive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RobRunTurkce
{
    /// <summary>
    /// Holds one game folder plus its backup and cache locations; every method works from these
    /// three paths and the logging callback.
    /// </summary>
    public sealed class Installer
    {
        /// <summary>
        /// Game install root; bundle, catalog and app.info paths are all built under it.
        /// </summary>
        public readonly string Game;
        /// <summary>
        /// Holds durum.json and, for the old game-folder method, the backup copies that
        /// RestoreLegacy compares against recorded hashes.
        /// </summary>
        public readonly string BackupRoot;
        /// <summary>
        /// Always ends in com.unity.addressables, which is the only folder name DeleteCacheFile
        /// will delete from.
        /// </summary>
        public readonly string CacheDir;
        private readonly Action<string> log;

        // 原版地址前缀，以及要换成的缓存地址前缀。
        private const string RuntimeToken = "{UnityEngine.AddressableAssets.Addressables.RuntimePath}";
        /// <summary>
        /// ReadCatalog swaps these tokens for real folders; OldPrefix and NewPrefix are the
        /// token-based addresses that Redirect swaps byte for byte.
        /// </summary>
        private const string PersistentToken = "{UnityEngine.Application.persistentDataPath}";
        /// <summary>
        /// OldPrefix is 77 characters and NewPrefix 68, so CacheName pads file names by the
        /// 9-character difference.
        /// </summary>
        private const string OldPrefix = RuntimeToken + "\\StandaloneWindows64\\";
        private const string NewPrefix = PersistentToken + "/com.unity.addressables/";
        /// <summary>
        /// Appended to log lines and exception messages whenever the game files may need restoring
        /// through Steam.
        /// </summary>
        public const string VerifyHint = "Steam → 库 → ROB RUN → 属性 → 已安装文件 → 「验证游戏文件的完整性」";

        /// <summary>
        /// Paired by index with Zh0Bundles: Install writes the payload at index i as the `_zh0`
        /// copy of Zh0Bundles[i], so both arrays must keep the same order and length.
        /// </summary>
        private static readonly string[] PayloadResources = { "inbuild.gz", "strings.gz", "locales.gz" };
        /// <summary>
        /// The three shipped bundles that get `_zh0` copies; PatchNames requires each name to occur
        /// in the catalog.
        /// </summary>
        private static readonly string[] Zh0Bundles = {
            "inbuild_assets_all.bundle",
            "localization-string-tables-english(unitedstates)(en-us)_assets_all.bundle",
            "localization-locales_assets_all.bundle"
        };

        /// <summary>
        /// Used only by PersistentDataPath; the returned string is freed with FreeCoTaskMem after
        /// copying.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// OpenProcess, CloseHandle and QueryFullProcessImageName together let ProcessPath read an
        /// executable's full path.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageName", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

        /// <summary>
        /// CacheDir comes from cacheRoot, else Program.CacheRootOverride, else the game's
        /// persistent data path, and in every case gets "com.unity.addressables" appended.
        /// </summary>
        public Installer(string game, Action<string> log, string backupRoot = null, string cacheRoot = null)
        {
            Game = game;
            this.log = log;
            BackupRoot = backupRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RobRunCN", "yedek");
            CacheDir = Path.Combine(cacheRoot ?? Program.CacheRootOverride ?? PersistentDataPath(game),
                "com.unity.addressables");
        }

        /// <summary>
        /// State file inside BackupRoot; its presence is what LoadState treats as an existing
        /// install.
        /// </summary>
        private string StatePath => Path.Combine(BackupRoot, "durum.json");
        /// <summary>
        /// "_all" and "zh0" are both three characters, so a `_zh0` name has the same byte length as
        /// its original, e.g. inbuild_assets_all.bundle becomes inbuild_assets_zh0.bundle.
        /// </summary>
        private static string Zh0(string bundle) => bundle.Replace("_all.bundle", "_zh0.bundle");

        /// <summary>
        /// Loads the manifest resource "RobRunCN." + resName and returns its fully gunzipped bytes;
        /// a missing resource throws instead of returning empty data.
        /// </summary>
        private static byte[] Unpack(string resName)
        {
            using (Stream s = typeof(Installer).Assembly.GetManifestResourceStream("RobRunCN." + resName))
            {
                if (s == null) throw new InvalidOperationException("缺少内嵌资源：" + resName);
                using (GZipStream g = new GZipStream(s, CompressionMode.Decompress))
                using (MemoryStream m = new MemoryStream())
                {
                    g.CopyTo(m);
                    return m.ToArray();
                }
            }
        }

        // 目录清单里 bundle 的地址是 ASCII 包名。同长不同名，不影响其它长度字段。
        private static int PatchNames(byte[] cat)
        {
            // Replaces, in place, every ASCII occurrence of each bundle name with its `_zh0` name
            // and returns the total count. Because the lengths match, no offsets or length
            // prefixes move. Any bundle with zero hits throws, so a partly matching catalog is
            // never returned.
            int n = 0;
            foreach (string bundle in Zh0Bundles)
            {
                byte[] from = Encoding.ASCII.GetBytes(bundle);
                byte[] to = Encoding.ASCII.GetBytes(Zh0(bundle));
                if (from.Length != to.Length) throw new InvalidOperationException("内部错误：包名长度不相等。");
                int hits = 0;
                // Plain byte search: a first-byte check, then compare the rest; on a full match
                // the copy is written and i skips past it so the loop's increment lands just after
                // the match.
                for (int i = 0; i <= cat.Length - from.Length; i++)
                {
                    if (cat[i] != from[0]) continue;
                    int j = 1;
                    while (j < from.Length && cat[i + j] == from[j]) j++;
                    if (j != from.Length) continue;
                    Buffer.BlockCopy(to, 0, cat, i, to.Length);
                    hits++;
                    i += to.Length - 1;
                }
                if (hits == 0)
                    throw new InvalidDataException("游戏目录清单里找不到 " + bundle + " 的地址。游戏结构可能已变化。");
                n += hits;
            }
            return n;
        }

        /// <summary>
        /// Rebuilds Unity's persistentDataPath as known folder, company and product. If the shell
        /// call throws, the path falls back to USERPROFILE\AppData\LocalLow.
        /// </summary>
        public static string PersistentDataPath(string game)
        {
            string locallow;
            try
            {
                IntPtr p;
                SHGetKnownFolderPath(new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16"), 0, IntPtr.Zero, out p);
                locallow = Marshal.PtrToStringUni(p);
                Marshal.FreeCoTaskMem(p);
            }
            catch
            {
                locallow = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? "", "AppData", "LocalLow");
            }
            string company = "Kefir", product = "ROB RUN";
            try
            {
                string[] lines = File.ReadAllLines(
                    Path.Combine(game, "ROB RUN_Data", "app.info"));
                if (lines.Length >= 2 && lines[0].Trim().Length > 0)
                {
                    company = lines[0].Trim();
                    product = lines[1].Trim();
                }
            }
            catch { /* 读不到 app.info 时使用默认值 */ }
            return Path.Combine(locallow, company, product);
        }

        /// <summary>
        /// Remote paths point into StreamingAssets\aa; Cache paths point into CacheDir; Name is the
        /// remote hash file name without extension, e.g. catalog_x for catalog_x.hash.
        /// </summary>
        public sealed class CatalogInfo
        {
            public string RemoteBin, RemoteHash, CacheBin, CacheHash, Name;
        }

        /// <summary>
        /// Finds the main catalog through settings.json: the m_CatalogLocations entries keyed as
        /// remote hash and cache hash give the two internal ids. Resolve maps the runtime token to
        /// the aa folder, the persistent token to CacheDir's parent, and turns '/' into '\\'.
        /// </summary>
        public CatalogInfo ReadCatalog()
        {
            string aa = Path.Combine(Game, "ROB RUN_Data", "StreamingAssets", "aa");
            Func<string, string> Resolve = id => id.Replace(RuntimeToken, aa)
                .Replace(PersistentToken, Path.GetDirectoryName(CacheDir))
                .Replace('/', '\\');

            Json.Obj cfg = (Json.Obj)Json.Parse(File.ReadAllText(Path.Combine(aa, "settings.json"), Encoding.UTF8));
            string remote = null, cache = null;
            foreach (Json.Obj loc in (List<object>)cfg["m_CatalogLocations"])
            {
                List<string> keys = ((List<object>)loc["m_Keys"]).OfType<string>().ToList();
                if (keys.Contains("AddressablesMainContentCatalogRemoteHash")) remote = loc["m_InternalId"] as string;
                if (keys.Contains("AddressablesMainContentCatalogCacheHash")) cache = loc["m_InternalId"] as string;
            }
            // Both ids must be present; a settings.json without a cache-hash location is treated
            // as an unknown game layout.
            if (remote == null || cache == null)
                throw new InvalidDataException("游戏目录配置不是预期格式（找不到缓存支持）。游戏结构可能已变化。");

            var c = new CatalogInfo
            {
                RemoteHash = Resolve(remote),
                CacheHash = Path.Combine(CacheDir, Path.GetFileName(Resolve(cache))),
            };
            c.RemoteBin = Path.ChangeExtension(c.RemoteHash, ".bin");
            c.CacheBin = Path.ChangeExtension(c.CacheHash, ".bin");
            c.Name = Path.GetFileNameWithoutExtension(c.RemoteHash);
            // Both the remote .bin and .hash must exist, even though Install itself reads
            // aa\catalog.bin directly.
            if (!File.Exists(c.RemoteBin) || !File.Exists(c.RemoteHash))
                throw new FileNotFoundException("找不到游戏的目录清单文件: " + Path.GetFileName(c.RemoteBin));
            return c;
        }

        // 缓存文件名补齐长度，使新地址与原地址等长
        private static string CacheName(string bundle)
        {
            // Pads the bundle's file name so NewPrefix + name equals OldPrefix + original in
            // length. With pad 9, tail is "_cn" plus six underscores, so foo.bundle becomes
            // foo_cn______.bundle. A negative pad throws rather than producing a shorter address.
            int pad = OldPrefix.Length - NewPrefix.Length;
            if (pad < 0) throw new InvalidOperationException("缓存地址比游戏地址长，当前版本不支持。");
            string tail = ("_cn" + new string('_', Math.Max(0, pad))).Substring(0, pad);
            return Path.GetFileNameWithoutExtension(bundle) + tail + ".bundle";
        }

        /// <summary>
        /// Swaps one full address in place. The search starts at 4 so a 4-byte length prefix can
        /// always be read before a match. Exactly one hit is required, and the Int32 before it must
        /// equal the address length before the bytes are overwritten.
        /// </summary>
        private static void Redirect(byte[] cat, string bundle)
        {
            byte[] from = Encoding.ASCII.GetBytes(OldPrefix + bundle);
            byte[] to = Encoding.ASCII.GetBytes(NewPrefix + CacheName(bundle));
            if (from.Length != to.Length) throw new InvalidOperationException("内部错误：地址长度不相等。");
            var hits = new List<int>();
            for (int i = 4; i <= cat.Length - from.Length; i++)
            {
                if (cat[i] != from[0]) continue;
                int j = 1;
                while (j < from.Length && cat[i + j] == from[j]) j++;
                if (j == from.Length) hits.Add(i);
            }
            if (hits.Count != 1)
                throw new InvalidDataException(string.Format("清单里 {0} 的地址出现 {1} 次（应为 1 次）。游戏结构可能已变化。", bundle, hits.Count));
            int pos = hits[0];
            // 字符串前 4 字节是长度前缀。
            if (BitConverter.ToInt32(cat, pos - 4) != from.Length)
                throw new InvalidDataException("清单里 " + bundle + " 地址的长度字段与预期不符。");
            Buffer.BlockCopy(to, 0, cat, pos, to.Length);
        }

        public enum PatchStatus { NotInstalled, Installed, Outdated }

        /// <summary>
        /// Original and Patched are lowercase hex SHA-256 strings in the format produced by Sha256
        /// and HashBytes; either may be null.
        /// </summary>
        public sealed class FileState
        {
            public string Name, Original, Patched;
        }

        /// <summary>
        /// Method "zh0" is the current copy-based install, "onbellek" the older cache method; any
        /// other value, including the default LoadState assigns, is the older in-place game-folder
        /// method.
        /// </summary>
        public sealed class State
        {
            public string Version, BuildGuid, Date, Mode, Method, Catalog, CacheDir;
            public List<FileState> Files = new List<FileState>();
            public bool IsCacheMethod => Method == "onbellek";
            public bool IsZh0 => Method == "zh0";
        }

        /// <summary>
        /// A missing state or an empty file list means NotInstalled. For zh0, all three copies, a
        /// matching catalog name (case-insensitive) and both cache catalog files must exist. The
        /// game-folder method rehashes recorded files in the bundle folder. The cache method also
        /// needs the cache .hash text to equal the remote .hash text, then rehashes files in the
        /// recorded cache folder. Exceptions count as Outdated.
        /// </summary>
        public PatchStatus GetStatus()
        {
            State st = LoadState();
            if (st == null || st.Files.Count == 0) return PatchStatus.NotInstalled;
            if (st.IsZh0)
            {
                try
                {
                    string bdir = GameLocator.BundleDir(Game);
                    if (!Zh0Bundles.All(b => File.Exists(Path.Combine(bdir, Zh0(b))))) return PatchStatus.Outdated;
                    CatalogInfo cur = ReadCatalog();
                    if (!string.Equals(cur.Name, st.Catalog, StringComparison.OrdinalIgnoreCase))
                        return PatchStatus.Outdated;
                    if (!File.Exists(Path.Combine(CacheDir, cur.Name + ".bin"))
                        || !File.Exists(Path.Combine(CacheDir, cur.Name + ".hash")))
                        return PatchStatus.Outdated;
                    return PatchStatus.Installed;
                }
                catch { return PatchStatus.Outdated; }
            }

            if (!st.IsCacheMethod)
            {
                string dir = GameLocator.BundleDir(Game);
                bool ok = st.Files.All(f => File.Exists(Path.Combine(dir, f.Name)) &&
                                            Sha256(Path.Combine(dir, f.Name)) == f.Patched);
                return ok ? PatchStatus.Installed : PatchStatus.Outdated;
            }
            try
            {
                CatalogInfo cur = ReadCatalog();
                // This comparison is ordinal and case-sensitive, unlike the zh0 branch above.
                if (cur.Name != st.Catalog) return PatchStatus.Outdated;                  // 游戏目录已更新
                if (!File.Exists(cur.CacheHash) ||
                    File.ReadAllText(cur.CacheHash).Trim() != File.ReadAllText(cur.RemoteHash).Trim())
                    return PatchStatus.Outdated;                                          // 缓存已被覆盖
                bool ok = st.Files.All(f => File.Exists(Path.Combine(st.CacheDir, f.Name)) &&
                                            Sha256(Path.Combine(st.CacheDir, f.Name)) == f.Patched);
                return ok ? PatchStatus.Installed : PatchStatus.Outdated;
            }
            catch { return PatchStatus.Outdated; }
        }

        /// <summary>
        /// GetStatus reloads the state itself; st.Date is read only in the Installed case, which
        /// requires a loaded state.
        /// </summary>
        public string StatusText(Translations tr)
        {
            State st = LoadState();
            var sb = new StringBuilder();
            sb.AppendLine("工具版本   : " + Program.Version + "（翻译 " + tr.Version + "）");
            sb.AppendLine("游戏目录   : " + Game);
            sb.AppendLine("缓存目录   : " + CacheDir);
            switch (GetStatus())
            {
                case PatchStatus.NotInstalled: sb.Append("当前状态   : 未安装汉化"); break;
                case PatchStatus.Installed: sb.Append("当前状态   : 汉化已安装（" + st.Date + "）"); break;
                default: sb.Append("当前状态   : 游戏已更新，汉化暂时失效。请重新点「一键汉化」。"); break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Streams the file and returns lowercase hex without dashes, so results compare equal to
        /// HashBytes output for the same content.
        /// </summary>
        public static string Sha256(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns null when the state file is absent. Optional string fields come back null when
        /// missing or not strings; a record without "yontem" is treated as the old game-folder
        /// method.
        /// </summary>
        public State LoadState()
        {
            if (!File.Exists(StatePath)) return null;
            Json.Obj j = (Json.Obj)Json.Parse(File.ReadAllText(StatePath, Encoding.UTF8));
            var st = new State
            {
                Version = j["surum"] as string,
                BuildGuid = j["oyunBuild"] as string,
                Date = j["tarih"] as string,
                Mode = j["harfModu"] as string,
                Method = j["yontem"] as string ?? "oyun-klasoru",
                Catalog = j["katalog"] as string,
                CacheDir = j["onbellekKlasoru"] as string,
            };
            foreach (Json.Obj f in (List<object>)j["dosyalar"])
                st.Files.Add(new FileState { Name = (string)f["ad"], Original = f["orijinalSha256"] as string, Patched = f["yamaliSha256"] as string });
            return st;
        }

        /// <summary>
        /// Writes the JSON by hand as UTF-8 without a BOM; BuildGuid, Catalog, CacheDir, Mode and
        /// Original fall back to "" when null. It creates BackupRoot first, since a first install
        /// may have no folder yet.
        /// </summary>
        private void SaveState(State st)
        {
            Directory.CreateDirectory(BackupRoot);
            var sb = new StringBuilder("{\n");
            sb.Append("  \"surum\": ").Append(Json.Quote(st.Version)).Append(",\n");
            sb.Append("  \"yontem\": ").Append(Json.Quote(st.Method)).Append(",\n");
            sb.Append("  \"oyunBuild\": ").Append(Json.Quote(st.BuildGuid ?? "")).Append(",\n");
            sb.Append("  \"katalog\": ").Append(Json.Quote(st.Catalog ?? "")).Append(",\n");
            sb.Append("  \"onbellekKlasoru\": ").Append(Json.Quote(st.CacheDir ?? "")).Append(",\n");
            sb.Append("  \"tarih\": ").Append(Json.Quote(st.Date)).Append(",\n");
            sb.Append("  \"harfModu\": ").Append(Json.Quote(st.Mode ?? "")).Append(",\n");
            sb.Append("  \"dosyalar\": [\n");
            sb.Append(string.Join(",\n", st.Files.Select(f =>
                "    {\"ad\": " + Json.Quote(f.Name) + ", \"orijinalSha256\": " + Json.Quote(f.Original ?? "") +
                ", \"yamaliSha256\": " + Json.Quote(f.Patched) + "}")));
            sb.Append("\n  ]\n}\n");
            File.WriteAllText(StatePath, sb.ToString(), new UTF8Encoding(false));
        }

        // --- 游戏进程 ---

        private static string ProcessPath(Process p)
        {
            // Returns null when the handle can't be opened or the query fails; n carries the
            // buffer capacity in and the written length out, and the handle is closed in every
            // case.
            IntPtr h = OpenProcess(0x1000, false, p.Id);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int n = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        public bool GameRunning() { return GameProcesses().Count > 0; }

        /// <summary>
        /// Matches two process names, then keeps those whose image path lies under Game. The
        /// trailing separator on dir stops a sibling folder like "Game2" matching "Game".
        /// </summary>
        private List<Process> GameProcesses()
        {
            var result = new List<Process>();
            string dir = Path.GetFullPath(Game).TrimEnd('\\', '/') + "\\";
            foreach (Process p in Process.GetProcesses())
            {
                string name;
                // Reading ProcessName can throw for a process that has exited or cannot be
                // inspected; such entries are skipped.
                try { name = p.ProcessName; } catch { continue; }   // 已退出或无权限
                if (!name.Equals("ROB RUN", StringComparison.OrdinalIgnoreCase) &&
                    !name.Equals("start_protected_game", StringComparison.OrdinalIgnoreCase)) continue;
                string path = ProcessPath(p);
                // 不认识的路径也算游戏：宁可误判需要关游戏，不能留下写到一半的文件
                if (path == null || Path.GetFullPath(path).StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                    result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Only asks processes with a main window to close, never kills. It polls every 400 ms
        /// until none remain or timeoutMs passes (20 s by default) and returns whether the game is
        /// gone.
        /// </summary>
        public bool CloseGame(int timeoutMs = 20000)
        {
            foreach (Process p in GameProcesses())
            {
                try { if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow(); } catch { }
            }
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (!GameRunning()) return true;
                System.Threading.Thread.Sleep(400);
            }
            return !GameRunning();
        }

        // --- 安装 / 卸载 ---

        private bool LooksPatched(string name, string path)
        {
            // Only the English string-table bundle is ever checked. It counts as patched when any
            // table value contains a character in U+4E00–U+9FFF. Other names and any read error
            // give false.
            try
            {
                if (name == "localization-string-tables-english(unitedstates)(en-us)_assets_all.bundle")
                    return StringTablePatcher.ReadEnglish(GameLocator.BundleDir(Game), path)
                        .Values.SelectMany(t => t.Values)
                        .Any(v => v.Any(c => c >= 0x4E00 && c <= 0x9FFF));
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Copies src to dst + ".cntmp" first, then swaps it in with File.Replace, or Move when dst
        /// is missing. If either throws PlatformNotSupportedException or IOException, it copies
        /// over dst and deletes the temp file.
        /// </summary>
        private static void ReplaceFile(string src, string dst)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            string tmp = dst + ".cntmp";
            File.Copy(src, tmp, true);
            try
            {
                if (File.Exists(dst)) File.Replace(tmp, dst, null);
                else File.Move(tmp, dst);
            }
            catch (PlatformNotSupportedException) { File.Copy(tmp, dst, true); File.Delete(tmp); }
            catch (IOException) { File.Copy(tmp, dst, true); File.Delete(tmp); }
        }

        /// <summary>
        /// Per recorded file: a file already matching Original is left alone. One matching Patched
        /// is restored only when its backup still hashes to Original; anything else is logged and
        /// marks the run incomplete. Backups are deleted only when every file was accounted for, so
        /// a partial result keeps them for a later attempt.
        /// </summary>
        private bool RestoreLegacy(State st)
        {
            string dir = GameLocator.BundleDir(Game);
            bool allKnown = true;
            foreach (FileState f in st.Files)
            {
                string cur = Path.Combine(dir, f.Name);
                string bak = Path.Combine(BackupRoot, f.Name);
                string curHash = File.Exists(cur) ? Sha256(cur) : null;
                if (curHash == f.Original) continue;
                if (curHash == f.Patched && File.Exists(bak) && Sha256(bak) == f.Original)
                {
                    ReplaceFile(bak, cur);
                    log("  " + f.Name + ": 已从备份恢复为原版");
                }
                else
                {
                    allKnown = false;
                    log("  " + f.Name + ": 备份不属于当前版本，未改动。");
                }
            }
            if (allKnown)
                foreach (FileState f in st.Files)
                    try { File.Delete(Path.Combine(BackupRoot, f.Name)); } catch { }
            return allKnown;
        }

        /// <summary>
        /// Checks run before anything is written: the game must be closed, and catalog.bin plus all
        /// three `_all` bundles must exist. Leftovers of older methods are cleaned, and a
        /// Chinese-looking English table aborts. Copies are then written and verified, and the
        /// catalog is patched in memory. Stale `_zh0` and catalog_* files are removed before the
        /// state and the new catalog pair are written.
        /// </summary>
        public void Install(Translations tr, string version)
        {
            if (GameRunning()) throw new InvalidOperationException("游戏正在运行。请先完全退出 ROB RUN。");
            string bdir = GameLocator.BundleDir(Game);
            string catalog = Path.Combine(Game, "ROB RUN_Data", "StreamingAssets", "aa", "catalog.bin");
            if (!File.Exists(catalog))
                throw new FileNotFoundException("找不到游戏目录清单 catalog.bin。游戏结构可能已变化。");
            foreach (string b in Zh0Bundles)
                if (!File.Exists(Path.Combine(bdir, b)))
                    throw new FileNotFoundException("找不到预期的游戏文件（游戏结构可能已变化）：" + b);

            log("1/4 检查安装环境...");
            State old = LoadState();
            if (old != null && !old.IsZh0)
            {
                // 旧版本曾替换游戏文件 / 运行时缓存。覆盖翻译文件前先清理残留。
                log("  发现旧版本安装残留，尝试恢复游戏文件");
                if (old.IsCacheMethod) foreach (FileState f in old.Files) DeleteCacheFile(old.CacheDir, f.Name);
                else RestoreLegacy(old);
                // The old record is dropped after cleanup; the new zh0 state replaces the file
                // when SaveState runs.
                old = null;
                log("  如仍提示文件被修改，请先在 Steam 验证文件完整性：" + VerifyHint);
            }

            string enPath = Path.Combine(bdir, "localization-string-tables-english(unitedstates)(en-us)_assets_all.bundle");
            if (LooksPatched(Path.GetFileName(enPath), enPath))
                throw new IOException("游戏目录里的英文字符串表似乎被改过（可能是旧版安装残留）。请先在 Steam 验证文件完整性：\n" +
                          VerifyHint + "\n完成后再点「一键汉化」。");

            CatalogInfo cat = ReadCatalog();
            log("  当前游戏目录版本：" + cat.Name);

            log("2/4 写入中文副本（字体包 + 语言包 + 语言注册表，v1.0 同款）...");
            State st = new State
            {
                Version = version, Method = "zh0", BuildGuid = GameLocator.BuildGuid(Game),
                Catalog = cat.Name, CacheDir = CacheDir,
                Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), Mode = "zh0",
            };
            // 不改动游戏目录里的 _all.bundle，只写 _zh0 副本。
            for (int i = 0; i < PayloadResources.Length; i++)
            {
                string originalName = Zh0Bundles[i];
                string outPath = Path.Combine(bdir, Zh0(originalName));
                var data = Unpack(PayloadResources[i]);
                st.Files.Add(new FileState { Name = Zh0(originalName), Patched = HashBytes(data) });
                File.WriteAllBytes(outPath, data);
                // Rehashes the file read back from disk and compares it with the hash of the
                // unpacked bytes, so a short or altered write stops the install.
                if (Sha256(outPath) != st.Files[st.Files.Count - 1].Patched)
                    throw new IOException(Zh0(originalName) + " 写入后校验失败。");
            }

            log("3/4 生成中文目录清单（主清单副本，游戏目录文件不改动）...");
            byte[] cb = File.ReadAllBytes(catalog);
            // Throws if any bundle name is missing from the catalog, before any cache file is
            // touched.
            int ch = PatchNames(cb);
            log("     已改写 " + ch + " 处 bundle 地址 → _zh0 中文副本");
            string binOut = Path.Combine(CacheDir, cat.Name + ".bin");
            string hashOut = Path.Combine(CacheDir, cat.Name + ".hash");

            st.Files.Add(new FileState { Name = cat.Name + ".bin", Patched = HashBytes(cb) });
            // The .hash entry has no Patched hash; it is a verbatim copy of the game's remote hash
            // file.
            st.Files.Add(new FileState { Name = cat.Name + ".hash", Patched = null });

            log("4/4 清理旧版残留并完成写入...");
            // Deletes `_zh0` bundles not among the three just written; delete failures are
            // ignored.
            foreach (string f in Directory.GetFiles(bdir, "*_zh0.bundle"))
            {
                if (st.Files.Any(x => x.Name.Equals(Path.GetFileName(f), StringComparison.OrdinalIgnoreCase)))
                    continue;
                try { File.Delete(f); log("  已删除旧文件: " + Path.GetFileName(f)); } catch { }
            }
            if (Directory.Exists(CacheDir))
                foreach (string f in Directory.GetFiles(CacheDir, "catalog_*"))
                    if (!f.Equals(binOut, StringComparison.OrdinalIgnoreCase) &&
                        !f.Equals(hashOut, StringComparison.OrdinalIgnoreCase))
                        DeleteCacheFile(CacheDir, Path.GetFileName(f));
            // The state is saved before the catalog pair is written; if that write fails,
            // GetStatus finds the .bin or .hash missing and reports Outdated.
            SaveState(st);
            Directory.CreateDirectory(CacheDir);
            File.WriteAllBytes(binOut, cb);
            // Copying the game's own .hash gives the cached catalog the same hash text as the
            // shipped catalog.
            File.Copy(cat.RemoteHash, hashOut, true);
            log("     目录清单: " + CacheDir);
            log("安装完成。游戏内语言保持 English 即可（中文文本会在进入游戏时自动生效）。");
        }

        /// <summary>
        /// Same lowercase-hex format as Sha256, so in-memory and on-disk hashes compare as plain
        /// strings.
        /// </summary>
        internal static string HashBytes(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private void DeleteCacheFile(string dir, string name)
        {
            // 只删除 com.unity.addressables 目录下的单个文件名，防止误删。
            if (string.IsNullOrEmpty(dir) || !Path.GetFileName(dir.TrimEnd('\\', '/')).Equals("com.unity.addressables", StringComparison.OrdinalIgnoreCase))
                return;
            if (name.IndexOfAny(new[] { '\\', '/' }) >= 0 || name.Contains(".."))
                return;
            string p = Path.Combine(dir, name);
            if (File.Exists(p)) { File.Delete(p); log("  已删除: " + name); }
        }

        /// <summary>
        /// The zh0 path, or no state at all, deletes every `_zh0` bundle and every catalog_* cache
        /// file. The game-folder method restores from backups and keeps the state file if any file
        /// couldn't be restored. The cache method deletes each recorded cache file.
        /// </summary>
        public void Uninstall()
        {
            if (GameRunning()) throw new InvalidOperationException("游戏正在运行。请先完全退出 ROB RUN。");
            string bdir = GameLocator.BundleDir(Game);
            State st = LoadState();

            if (st == null || st.IsZh0)
            {
                // Counts only deletions that succeeded; with a state present but nothing deleted,
                // no message is logged.
                int n = 0;
                foreach (string f in Directory.GetFiles(bdir, "*_zh0.bundle"))
                {
                    try { File.Delete(f); n++; } catch { }
                }
                if (Directory.Exists(CacheDir))
                    foreach (string f in Directory.GetFiles(CacheDir, "catalog_*"))
                        DeleteCacheFile(CacheDir, Path.GetFileName(f));
                if (st != null) try { File.Delete(StatePath); } catch { }
                if (n > 0) { log("已还原：中文副本与目录清单已删除，游戏下次启动回到英文。"); return; }
                else if (st == null) log("没有找到安装记录，无需还原。");
                return;
            }

            if (!st.IsCacheMethod)
            {
                if (RestoreLegacy(st))
                {
                    try { File.Delete(StatePath); } catch { }
                    log("已还原：游戏文件恢复为原版（英文）。");
                    return;
                }
                log("部分文件无法自动还原。彻底解决：" + VerifyHint + "。");
            }
            else
            {
                // Uses the cache folder saved in the state, not the current CacheDir;
                // DeleteCacheFile still rejects it unless it ends in com.unity.addressables.
                foreach (FileState f in st.Files) DeleteCacheFile(st.CacheDir, f.Name);
                try { File.Delete(StatePath); } catch { }
                log("已还原：中文缓存文件已删除。游戏下次启动回到英文。");
            }
        }
    }
}
