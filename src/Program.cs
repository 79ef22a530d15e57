/*
 * Entry point that chooses between console commands and the WPF interface. It first hooks assembly
 * resolution so an embedded library can load from a resource, then reads the global override
 * options. Any known command token in the arguments sends control to the console path, which
 * handles help, the update check, export, copy or preview, status, install and uninstall in that
 * order of priority. Otherwise the GUI runs screenshot capture, the launcher, or the main window.
 * Small helpers for argument lookup, write probing, elevation, quoting and resources are shared
 * with the rest of the program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace RobRunTurkce {
	public static class Program {
		/// <summary>
		/// Only these tokens switch to console mode; options such as --oyun or --ceviri on their
		/// own still open the GUI.
		/// </summary>
		static readonly string[] CliCommands = { "--kur", "--kaldir", "--durum", "--disa-aktar", "--kopyaya",
			"--font-onizleme", "--guncelleme-denetle", "--yardim", "-h", "/?" };

		public static string CacheRootOverride;

		[System.Runtime.InteropServices.DllImport ("kernel32.dll")]
		static extern bool AttachConsole (int pid);

		/// <summary>
		/// Three parts of the assembly version, e.g. 1.2.3.
		/// </summary>
		public static string Version => System.Reflection.Assembly.GetExecutingAssembly ().GetName ().Version.ToString (3);

		[STAThread]
		public static int Main (string[] args) {
			// AssetsTools.NET 程序集内嵌在主程序里，由此程序集按需供给。
			AppDomain.CurrentDomain.AssemblyResolve += (s, e) => {
				if (!e.Name.StartsWith ("AssetsTools.NET", StringComparison.OrdinalIgnoreCase)) return null;
				using (var stream = Assembly.GetExecutingAssembly ().GetManifestResourceStream ("AssetsTools.NET.dll"))
				using (var mem = new System.IO.MemoryStream ()) {
					stream.CopyTo (mem);
					return Assembly.Load (mem.ToArray ());
				}
			};
			// Read before dispatch so that both the console and GUI paths see them.
			CacheRootOverride = Arg (args, "--onbellek-klasoru");
			Updater.SourceOverride = Arg (args, "--guncelleme-kaynagi");
			if (args.Any (a => CliCommands.Contains (a))) return RunCli (args);
			return RunGui (args);
		}
		static int RunGui (string[] args) {
			System.Windows.Forms.Application.EnableVisualStyles ();
			var app = new System.Windows.Application {
				ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose
			};
			app.Resources.MergedDictionaries.Add (new System.Windows.ResourceDictionary {
				Source = new Uri ("pack://application:,,,/RobRunCN;component/Theme.xaml")
			});
			var shot = Arg (args, "--ekran-goruntusu");
			// Screenshot mode returns without ever starting the application loop.
			if (shot != null) {
				MainWindow.CaptureScreens (shot, Arg (args, "--oyun"), Arg (args, "--yedek-klasoru"));
				return 0;
			}
			if (args.Contains ("--baslat")) {
				app.Run (new LauncherWindow (Arg (args, "--oyun"), Arg (args, "--yedek-klasoru"), args.Contains ("--deneme")));
				return 0;
			}
			// Runs as a background thread so it cannot keep the process alive, and its failures
			// are ignored.
			new System.Threading.Thread (() => { try { Updater.CleanupOld (); } catch { } }) { IsBackground = true }.Start ();

			var win = new MainWindow (Arg (args, "--oyun"), Arg (args, "--otomatik"), Arg (args, "--yedek-klasoru"));
			app.Run (win);
			return 0;
		}
		/// <summary>
		/// Returns the token after the first occurrence of name, or null if it is absent or last.
		/// {"--oyun","D:\\G"} gives "D:\\G", while {"--oyun","--kur"} gives "--kur".
		/// </summary>
		public static string Arg (string[] a, string name) {
			int i = Array.IndexOf (a, name);
			return (i >= 0 && i + 1 < a.Length) ? a[i + 1] : null;
		}
		/// <summary>
		/// Writes and deletes a probe file; any exception, including a missing directory, counts as
		/// not writable.
		/// </summary>
		public static bool CanWrite (string dir) {
			try {
				string probe = System.IO.Path.Combine (dir, ".robrun-turkce-yazma-testi");
				System.IO.File.WriteAllText (probe, "x");
				System.IO.File.Delete (probe);
				return true;
			} catch {
				return false;
			}
		}
		/// <summary>
		/// The runas verb asks for elevation through UAC. A cancelled prompt surfaces as
		/// Win32Exception and gives false; other exceptions propagate. True means the process
		/// started, not that it finished.
		/// </summary>
		public static bool RestartElevated (string arguments) {
			var psi = new ProcessStartInfo (Assembly.GetExecutingAssembly ().Location) {
				UseShellExecute = true, Verb = "runas", Arguments = arguments
			};
			try { Process.Start (psi); return true; }
			catch (System.ComponentModel.Win32Exception) { return false; }  // 取消 UAC
		}
		/// <summary>
		/// Embedded quotes are removed rather than escaped: a"b becomes "ab".
		/// </summary>
		public static string Quote (string s) => "\"" + s.Replace ("\"", "") + "\"";
		public static string ReadResource (string name) {
			using (var s = Assembly.GetExecutingAssembly ().GetManifestResourceStream (name))
			using (var r = new System.IO.StreamReader (s, System.Text.Encoding.UTF8)) return r.ReadToEnd ();
		}
		/// <summary>
		/// Null on any failure, for example when the file cannot be read.
		/// </summary>
		public static string OwnSha256 () {
			try { return Installer.Sha256 (Assembly.GetExecutingAssembly ().Location); }
			catch { return null; }
		}

		// ------------------------------------------------------------
		// 命令行（供更新脚本、自动化、翻译者使用；不含任何交互）
		// ------------------------------------------------------------
		static int RunCli (string[] args) {
			// -1 attaches to the parent process's console so output reaches the calling terminal;
			// the result is ignored.
			AttachConsole (-1);
			try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
			Console.WriteLine ();
			// Any exception becomes a printed message and exit code 1.
			try { return Cli (args); }
			catch (Exception e) { Console.WriteLine ("错误: " + e.Message); return 1; }
		}
		static int Cli (string[] args) {
			// Help takes priority over every other option.
			if (args.Contains ("--yardim") || args.Contains ("-h") || args.Contains ("/?")) {
				Console.WriteLine (
					"用法: RobRunTurkceYama.exe [选项]\n" +
					"  (不带选项)                    打开图形界面（普通用户使用）\n" +
					"  --oyun <目录>                 手动指定游戏目录\n" +
					"  --kur --kabul                 无界面安装（须声明已接受风险条款）\n" +
					"  --kaldir                      无界面还原原版\n" +
					"  --durum                       显示安装状态\n" +
					"  --disa-aktar <文件.json>      导出游戏内英文文本和现有翻译（供翻译者使用）\n" +
					"  --ceviri <tr.json>            用该文件替代内嵌翻译\n" +
					"  --kopyaya <目录>              不触碰游戏，把汉化后的文件写入该目录（测试用）\n" +
					"  --font-onizleme <目录>        输出生成字形的预览图（.png）\n" +
					"  --yedek-klasoru <目录>        状态记录保存的目录（默认: %LOCALAPPDATA%\\RobRunTurkceYama\\yedek）\n" +
					"  --onbellek-klasoru <目录>     测试用: 用该目录替代 Unity 缓存根目录\n" +
					"  --baslat                      启动器: 检查更新，必要时重新应用汉化，再启动 ROB RUN\n" +
					"  --guncelleme-denetle          检查官网是否有新版本，不做任何修改\n" +
					"  --guncelleme-kaynagi <地址>   测试用: 用该地址替代更新源\n" +
					"  --deneme                      测试用: --baslat 不启动游戏（Steam）");
				return 0;
			}
			if (args.Contains ("--guncelleme-denetle")) {
				if (!Updater.Enabled) {
					Console.WriteLine ("更新功能已停用。请到官网 patch-site.example 或 Q 群 10000000 获取新版本。");
					return 0;
				}
				var u = Updater.Check (8000);
				var tr = Translations.LoadActive ();
				// Printed only once Check has returned without throwing.
				Console.WriteLine ("签名验证通过。");
				Console.WriteLine ($"程序 : 本机 {Version}，最新 {u.App}{(u.AppNewer ? "  (有新版本)" : "")}");
				Console.WriteLine ($"翻译 : 本机 {tr.Version}，最新 {u.Tr}{(u.TrNewer (tr) ? "  (有新翻译)" : "")}");
				var wk = Wiki.LoadActive ();
				Console.WriteLine ("攻略 : 本机 " + wk.Version + "，最新 " + (u.Wiki == null ? "无" : u.Wiki.ToString ()) + (u.WikiNewer (wk) ? "  (有新攻略)" : ""));
				return 0;
			}

			// A --ceviri file replaces the embedded translations for every command below.
			var translations = Arg (args, "--ceviri") is string tf ? Translations.LoadFile (tf) : Translations.LoadActive ();
			// An explicit --oyun wins over auto-detection, but either way it must pass IsGameDir.
			string gameDir = Arg (args, "--oyun") ?? GameLocator.Find ();
			if (gameDir == null || !GameLocator.IsGameDir (gameDir))
				throw new System.IO.DirectoryNotFoundException ("未找到 ROB RUN 目录。请用 --oyun \"<目录>\" 指定。");
			string dataDir = GameLocator.BundleDir (gameDir);
			var inst = new Installer (gameDir, Console.WriteLine, Arg (args, "--yedek-klasoru"));

			if (Arg (args, "--disa-aktar") is string outFile) {
				var state = inst.LoadState ();
				string backupTable = null;
				// State may be null when nothing is recorded. If the current bundle's hash differs
				// from the recorded original, the game copy is already patched, so the backup is
				// read instead.
				var entry = state?.Files.FirstOrDefault (f => f.Name == "localization-string-tables-english(unitedstates)(en-us)_assets_all.bundle");
				if (entry != null && Installer.Sha256 (System.IO.Path.Combine (dataDir, "localization-string-tables-english(unitedstates)(en-us)_assets_all.bundle")) != entry.Original)
					backupTable = System.IO.Path.Combine (inst.BackupRoot, "localization-string-tables-english(unitedstates)(en-us)_assets_all.bundle");
				StringTablePatcher.Export (dataDir, backupTable, translations, outFile);
				Console.WriteLine ("已导出: " + outFile);
				return 0;
			}
			string toFolder = Arg (args, "--kopyaya");
			string fontPreview = Arg (args, "--font-onizleme");
			if (toFolder != null || fontPreview != null) {
				// A preview without --kopyaya writes into a temp folder.
				string dest = toFolder ?? System.IO.Path.Combine (System.IO.Path.GetTempPath (), "RobRunTurkceYama-onizleme");
				System.IO.Directory.CreateDirectory (dest);
				var fr = FontPatcher.Patch (
					System.IO.Path.Combine (dataDir, "inbuild_assets_all.bundle"),
					System.IO.Path.Combine (dest, "inbuild_assets_all.bundle"), fontPreview);
				foreach (string l in fr.Lines) Console.WriteLine (l);
				if (toFolder != null) {
					var report = StringTablePatcher.Patch (dataDir,
						System.IO.Path.Combine (dataDir, "localization-string-tables-english(unitedstates)(en-us)_assets_all.bundle"),
						System.IO.Path.Combine (dest, "localization-string-tables-english(unitedstates)(en-us)_assets_all.bundle"),
						translations, allowMissingGlyphs: fr.Composed == 0);
					Console.WriteLine ($"{report.Applied}/{report.Total} 条文本已翻译，{report.Untranslated} 条未翻译，{report.Rejected} 条格式错误，{report.Outdated} 条已过期。");
					foreach (string p in report.Problems) Console.WriteLine ("  ! " + p);
					Console.WriteLine ("汉化文件已写入: " + dest);
				}
				return 0;
			}
			if (args.Contains ("--durum")) {
				Console.WriteLine (inst.StatusText (translations));
				return 0;
			}
			if (args.Contains ("--kur") || args.Contains ("--kaldir")) {
				if (args.Contains ("--kur") && !args.Contains ("--kabul"))
					throw new InvalidOperationException ("无界面安装须用 --kabul 声明已接受风险条款。");
				// The install label combines the program version and the translation version.
				if (args.Contains ("--kur"))
					inst.Install (translations, Version + " / 翻译 " + translations.Version);
				else
					inst.Uninstall ();
				return 0;
			}
			// Reached when a command lacks its value, e.g. --disa-aktar as the last argument, so
			// the exit is 0 with nothing done.
			return 0;
		}
	}
}
