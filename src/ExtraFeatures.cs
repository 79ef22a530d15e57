/*
 * Provides a small JSON reader and writer, a settings file that remembers the game folder, desktop
 * and Start-menu shortcut management, and a borderless launcher window. Shortcuts point at a copy
 * of the running executable kept under Updater.DataRoot, and Create refreshes that copy before
 * writing the links. The launcher first renders its window. It then runs Work on a background
 * thread, which resolves the game folder, reads the patch status and optionally updates the app,
 * translation and wiki. Work reapplies the patch when needed and then launches the game through
 * Steam, or hands over to MainWindow or a two-button choice. Worker-thread UI changes go through
 * the window's Dispatcher.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfSize = System.Windows.Size;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace RobRunTurkce
{
    /// <summary>
    /// Maps JSON to plain objects. Objects become Obj, arrays become List&lt;object&gt;, strings
    /// become String, numbers become double, true and false become bool, and null becomes null.
    /// Quote does the reverse for a single string.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Reads one value starting at index 0 and then allows only whitespace to remain. For
        /// example, "[1] x" reads the array, stops at 'x' and throws.
        /// </summary>
        public static object Parse(String s) { int i = 0; object v = ReadValue(s, ref i); SkipWs(s, ref i); if (i != s.Length) throw Err(s, i, "fazladan karakter"); return v; }
        static Exception Err(String s, int i, String msg) { int line = 1; for (int k = 0; k < i && k < s.Length; k++) if (s[k] == '\n') line++; return new FormatException("JSON hatası (" + line + ". satır): " + msg); }
        static void SkipWs(String s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static object ReadValue(String s, ref int i)
        {
            SkipWs(s, ref i); if (i >= s.Length) throw Err(s, i, "beklenmeyen dosya sonu");
            char c = s[i];
            // Reads a key string, a colon and a value, then loops on ',' or finishes on '}'. Pairs
            // are added in order, so a repeated key is appended again and the indexer returns the
            // first one.
            if (c == '{') { var o = new Obj(); i++; SkipWs(s, ref i); if (s[i] == '}') { i++; return o; } while (true) { SkipWs(s, ref i); if (s[i] != '"') throw Err(s, i, "anahtar bekleniyordu"); String k = ReadString(s, ref i); SkipWs(s, ref i); if (s[i] != ':') throw Err(s, i, "':' bekleniyordu"); i++; o.Add(new KeyValuePair<String, object>(k, ReadValue(s, ref i))); SkipWs(s, ref i); if (s[i] == ',') { i++; continue; } if (s[i] == '}') { i++; return o; } throw Err(s, i, "',' veya '}' bekleniyordu"); } }
            // Elements are read recursively. After each one, ',' continues and ']' ends the array,
            // and an empty array is caught right after '['.
            if (c == '[') { var a = new List<object>(); i++; SkipWs(s, ref i); if (s[i] == ']') { i++; return a; } while (true) { a.Add(ReadValue(s, ref i)); SkipWs(s, ref i); if (s[i] == ',') { i++; continue; } if (s[i] == ']') { i++; return a; } throw Err(s, i, "',' veya ']' bekleniyordu"); } }
            if (c == '"') return ReadString(s, ref i);
            if (s.Length - i >= 4 && s.Substring(i, 4) == "true") { i += 4; return true; }
            if (s.Length - i >= 5 && s.Substring(i, 5) == "false") { i += 5; return false; }
            if (s.Length - i >= 4 && s.Substring(i, 4) == "null") { i += 4; return null; }
            // A number is the longest run of sign, digit, dot and exponent characters. It is
            // parsed with the invariant culture, so '.' is always the decimal mark and "-1.5e2"
            // gives -150.
            int st = i; while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (st == i) throw Err(s, i, "geçersiz değer");
            return double.Parse(s.Substring(st, i - st), CultureInfo.InvariantCulture);
        }
        static String ReadString(String s, ref int i)
        {
            // Entered with i on the opening quote, which is skipped here. It returns with i just
            // past the closing quote.
            i++; var sb = new StringBuilder();
            while (true)
            {
                if (i >= s.Length) throw Err(s, i, "kapanmamış metin");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // The character after a backslash selects the escape. A u escape reads four hex
                // digits as one UTF-16 code unit, so a surrogate pair arrives as two escapes
                // appended in turn.
                switch (s[i++])
                {
                    case '"': sb.Append('"'); break; case '\\': sb.Append('\\'); break; case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break; case 'f': sb.Append('\f'); break; case 'n': sb.Append('\n'); break; case 'r': sb.Append('\r'); break; case 't': sb.Append('\t'); break;
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    default: throw Err(s, i, "geçersiz kaçış dizisi");
                }
            }
        }
        public static String Quote(String v)
        {
            if (v == null) return "\"\"";
            var sb = new StringBuilder("\"");
            foreach (char c in v)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break; case '\\': sb.Append("\\\\"); break; case '\n': sb.Append("\\n"); break; case '\r': sb.Append("\\r"); break; case '\t': sb.Append("\\t"); break;
                    default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            return sb.Append('"').ToString();
        }
        /// <summary>
        /// Keeps members in insertion order as a list of pairs, and key lookup is a linear scan.
        /// </summary>
        public sealed class Obj : List<KeyValuePair<String, object>>
        {
            /// <summary>
            /// Getting a missing key returns null, the same as a key holding JSON null. Setting
            /// replaces the first pair with that key in place, or appends a new pair at the end.
            /// </summary>
            public object this[String key] { get { foreach (var kv in this) if (kv.Key == key) return kv.Value; return null; } set { for (int k = 0; k < Count; k++) if (this[k].Key == key) { this[k] = new KeyValuePair<String, object>(key, value); return; } Add(new KeyValuePair<String, object>(key, value)); } }
        }
    }
    /// <summary>
    /// Stores the chosen game folder under the key "oyun" in ayarlar.json inside Updater.DataRoot.
    /// </summary>
    public static class AppSettings
    {
        static String FilePath { get { return Path.Combine(Updater.DataRoot, "ayarlar.json"); } }
        public static String Game
        {
            // A missing file, a parse error, a root that is not an object or a non-string value
            // all yield null, so callers only have to handle null.
            get { try { return File.Exists(FilePath) ? ((Json.Obj)Json.Parse(File.ReadAllText(FilePath, Encoding.UTF8)))["oyun"] as String : null; } catch { return null; } }
            // Rewrites the whole file with this single key as UTF-8 without BOM, storing null as
            // an empty string. Write errors are swallowed, so the value is simply not kept.
            set { try { Directory.CreateDirectory(Updater.DataRoot); File.WriteAllText(FilePath, "{\n  \"oyun\": " + Json.Quote(value ?? "") + "\n}\n", new UTF8Encoding(false)); } catch { } }
        }
    }
    // Kısayol
    public static class Shortcuts
    {
        public const String Name = "ROB RUN";
        /// <summary>
        /// The installed copy lives here, and the shortcuts always target AppExe rather than the
        /// path the tool was launched from.
        /// </summary>
        public static String AppDir { get { return Path.Combine(Updater.DataRoot, "uygulama"); } }
        public static String AppExe { get { return Path.Combine(AppDir, "RobRunTurkceYama.exe"); } }
        static String Desktop { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ROB RUN.lnk"); } }
        static String StartMenu { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ROB RUN.lnk"); } }
        public static bool Exist { get { return File.Exists(Desktop) || File.Exists(StartMenu); } }
        static String Self { get { return Assembly.GetExecutingAssembly().Location; } }
        /// <summary>
        /// Compares full paths case-insensitively. When true, Create skips copying onto itself and
        /// Remove keeps the folder it is running from.
        /// </summary>
        static bool RunningFromAppDir { get { return String.Equals(Path.GetFullPath(Self), Path.GetFullPath(AppExe), StringComparison.OrdinalIgnoreCase); } }
        public static void Create()
        {
            if (!RunningFromAppDir)
            {
                Directory.CreateDirectory(AppDir);
                bool copy = !File.Exists(AppExe);
                if (!copy) try
                    {
                        // Copies when the installed file version is not newer than this build and
                        // the SHA-256 hashes differ. For example, installed 1.2 against running
                        // 1.3 with different bytes gets a copy, while installed 1.4 is kept. Any
                        // error reading the version or hash forces a copy.
                        copy = Updater.ParseVersion(FileVersionInfo.GetVersionInfo(AppExe).FileVersion) <= Updater.ParseVersion(Program.Version)
                            && Installer.Sha256(AppExe) != Installer.Sha256(Self);
                    }
                    catch { copy = true; }
                // Overwrites the existing installed file.
                if (copy) File.Copy(Self, AppExe, true);
            }
            // Kısayol güncelleme öncesi bırakılan eski araç yollarına gitmesin
            foreach (String path in new String[] { Desktop, StartMenu })
                MakeLink(path, AppExe, "--baslat", "检查汉化更新，必要时重新应用并启动 ROB RUN");
        }
        /// <summary>
        /// Deletes both links, ignoring failures one link at a time, then deletes the app folder
        /// recursively unless running from it.
        /// </summary>
        public static void Remove()
        {
            foreach (String path in new String[] { Desktop, StartMenu })
                try { if (File.Exists(path)) File.Delete(path); }
                catch { }
            if (!RunningFromAppDir) try { if (Directory.Exists(AppDir)) Directory.Delete(AppDir, true); } catch { }
        }
        // Kısayolu WScript.Shell üzerinden oluşturur (Add reference gerektirmez)
        static void MakeLink(String path, String target, String args, String description)
        {
            // Uses late-bound COM through the WScript.Shell ProgID. CreateShortcut returns a link
            // object whose properties are set by name through reflection, and nothing is written
            // until Save.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            Object shell = Activator.CreateInstance(shellType);
            Object link = null;
            try
            {
                link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new Object[] { path });
                Type lt = link.GetType();
                Action<String, String> Set = delegate(String prop, String value) { lt.InvokeMember(prop, BindingFlags.SetProperty, null, link, new Object[] { value }); };
                Set("TargetPath", target); Set("Arguments", args);
                Set("WorkingDirectory", Path.GetDirectoryName(target));
                // ",0" selects the first icon embedded in the target executable.
                Set("IconLocation", target + ",0"); Set("Description", description);
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            // The link, when created, is released before the shell, also when a step above fails.
            finally { if (link != null) Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
        }
    }
    // Oyun üstünden küçük başlatma penceresi.
    public sealed class LauncherWindow : Window
    {
        /// <summary>
        /// The game is launched through the shell with this steam: URL, not by starting its
        /// executable.
        /// </summary>
        public const String SteamUrl = "steam://rungameid/4262460";
        /// <summary>
        /// gameArg and backupRoot come from the caller; a null gameArg makes Work fall back to the
        /// saved setting and then a search.
        /// </summary>
        readonly String gameArg, backupRoot;
        readonly bool dryRun;
        /// <summary>
        /// These elements belong to the UI thread, so the worker changes them only through Ui.
        /// </summary>
        readonly TextBlock status, detail;
        readonly StackPanel buttons;
        readonly Border bar;
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        /// <summary>
        /// Converts a string such as "#1C1C1E" with ColorConverter; an invalid string throws.
        /// </summary>
        static WpfColor C(String hex) { return (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(hex); }
        public LauncherWindow(String gameArg, String backupRoot, bool dryRun)
        {
            this.gameArg = gameArg; this.backupRoot = backupRoot; this.dryRun = dryRun;
            Title = "ROB RUN 简体中文汉化攻略工具";
            // Width is fixed and height follows the content. The window has no border and cannot
            // be resized, so dragging is supplied by the mouse handler below.
            Width = 400; SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new System.Windows.Media.SolidColorBrush(C("#1C1C1E"));
            Foreground = new System.Windows.Media.SolidColorBrush(C("#F5F5F7"));
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
            // A missing embedded logo makes Create throw, which is caught and leaves the default
            // icon.
            try { this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(typeof(LauncherWindow).Assembly.GetManifestResourceStream("assets/logo.png")); } catch { }
            var root = new StackPanel { Margin = new Thickness(28, 26, 28, 22) };
            var logo = new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(15), HorizontalAlignment = HorizontalAlignment.Center };
            // OnLoad decodes the image fully during EndInit. If loading fails, the catch makes the
            // logo a plain colored square.
            try { var bmp = new System.Windows.Media.Imaging.BitmapImage(); bmp.BeginInit(); bmp.StreamSource = typeof(LauncherWindow).Assembly.GetManifestResourceStream("assets/logo.png"); bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bmp.EndInit(); logo.Background = new System.Windows.Media.ImageBrush(bmp) { Stretch = System.Windows.Media.Stretch.UniformToFill }; }
            catch { logo.Background = new System.Windows.Media.SolidColorBrush(C("#E30A17")); }
            logo.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Direction = 270, Opacity = 0.5 };
            root.Children.Add(logo);
            root.Children.Add(new TextBlock { Text = "ROB RUN 简体中文汉化攻略工具", FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI"), FontSize = 20, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) });
            status = new TextBlock { Text = "正在准备…", FontSize = 13.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
            root.Children.Add(status);
            detail = new TextBlock { FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush(C("#98989F")), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            root.Children.Add(detail);
            var track = new Border { Height = 5, CornerRadius = new CornerRadius(2.5), Background = new System.Windows.Media.SolidColorBrush(C("#3A3A3C")), Margin = new Thickness(40, 18, 40, 0), ClipToBounds = true };
            bar = new Border { Width = 90, CornerRadius = new CornerRadius(2.5), Background = new System.Windows.Media.SolidColorBrush(C("#0A84FF")), HorizontalAlignment = HorizontalAlignment.Left };
            var tr = new System.Windows.Media.TranslateTransform();
            bar.RenderTransform = tr; track.Child = bar; root.Children.Add(track);
            // The 90-wide bar slides from -90 to 260 every 1.1 s, forever. The track clips it, so
            // it enters hidden at the left and sweeps across as an indeterminate progress
            // indicator.
            tr.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(-90, 260, TimeSpan.FromMilliseconds(1100)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever, EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } });
            // Stays collapsed until ShowChoice adds its buttons.
            buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0), Visibility = Visibility.Collapsed };
            root.Children.Add(buttons);
            this.Content = new Border { BorderBrush = new System.Windows.Media.SolidColorBrush(C("#3A3A3C")), BorderThickness = new Thickness(1), Child = root };
            // DragMove throws when the left button is no longer pressed, hence the empty catch.
            this.MouseLeftButtonDown += delegate { try { DragMove(); } catch { } };
            SourceInitialized += delegate
            {
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // Return codes are ignored and any exception, such as dwmapi.dll not being found,
                // is swallowed, so this frame styling is best-effort.
                try { int dark = 1; DwmSetWindowAttribute(h, 20, ref dark, 4); int round = 2; DwmSetWindowAttribute(h, 33, ref round, 4); } catch { }
            };
            // Work starts only after the first render, so the window is visible before any
            // blocking I/O. It runs as a background thread, so it cannot keep the process alive.
            ContentRendered += delegate { new Thread(Work) { IsBackground = true }.Start(); };
        }
        /// <summary>
        /// Dispatcher.Invoke blocks the worker until the UI thread has run the action, so each Say
        /// is applied before Work continues.
        /// </summary>
        void Ui(Action a) { Dispatcher.Invoke(a); }
        void Say(String s, String d = "") { Ui(delegate { status.Text = s; detail.Text = d; }); }
        void Work()
        {
            try { Updater.CleanupOld(); } catch { }
            // The game folder comes from the argument, then the saved setting, then
            // GameLocator.Find, and each candidate must pass IsGameDir.
            String game = gameArg ?? AppSettings.Game;
            if (!GameLocator.IsGameDir(game)) game = GameLocator.Find();
            if (!GameLocator.IsGameDir(game)) { OpenMain(null); return; }
            Installer inst;
            Installer.PatchStatus st;
            // A no-op log is passed because only the status is needed here. Any failure falls back
            // to the main window.
            try { inst = new Installer(game, _ => { }, backupRoot, null); st = inst.GetStatus(); }
            catch { OpenMain(game); return; }
            // Çevrilmemiş veya oyun açık → normal davranış
            if (st == Installer.PatchStatus.NotInstalled) { OpenMain(game); return; }
            // If the game is already running, patching is skipped and the main window opens
            // instead.
            if (inst.GameRunning()) { OpenMain(game); return; }
            Translations tr = Translations.LoadActive();
            if (Updater.Enabled)
            {
                Say("正在检查更新…", "");
                try
                {
                    // The check uses a 5000 ms timeout. Any exception in this block, including a
                    // failed download, keeps the current versions and goes on to the reinstall
                    // test.
                    UpdateInfo info = Updater.Check(5000);
                    // Self-update happens only when this executable's folder is writable.
                    // UpdateApp gets restart arguments carrying the same options, then this
                    // process shuts down and the rest of Work is skipped.
                    if (info != null && info.AppNewer && CanReplaceSelf())
                    {
                        Say("正在下载新版本…", "版本 " + info.App);
                        // With gameArg set and dryRun true, this yields --baslat, then --oyun with
                        // the path quoted by Program.Quote, then --deneme, followed by
                        // PassThrough's options.
                        String reargs = "--baslat" + (gameArg != null ? " --oyun " + Program.Quote(gameArg) : "")
                            + (backupRoot != null ? " --yedek-klasoru " + Program.Quote(backupRoot) : "") + (dryRun ? " --deneme" : "") + PassThrough();
                        Updater.UpdateApp(info, reargs, 60000);
                        Ui(delegate { System.Windows.Application.Current.Shutdown(); });
                        return;
                    }
                    if (info != null && info.TrNewer(tr))
                    {
                        Say("正在下载新翻译…", "翻译 " + info.Tr);
                        // tr is replaced with the downloaded translation, which the version
                        // comparison below then uses.
                        tr = Updater.UpdateTranslation(info, 20000);
                    }
                    // Wiki, çeviri sürümünden bağımsız olarak her açılışta güncellenir
                    if (info != null && info.WikiNewer(Wiki.LoadActive()))
                    {
                        Say("攻略正在更新…", "攻略 " + info.Wiki);
                        // A wiki failure is swallowed here so it cannot undo the translation
                        // already fetched.
                        try { Updater.UpdateWiki(info, 20000); } catch { }
                    }
                }
                catch { /* internet yok / sunucu erişilemez → mevcut sürüm */ }
            }
            // Reinstalls when a game update made the patch outdated, or when the active
            // translation is newer than the one recorded at install; for example, translation 1.3
            // against a recorded 1.2 reinstalls.
            if (st == Installer.PatchStatus.Outdated || Updater.ParseVersion(tr.Version) > InstalledTranslationVersion(inst))
            {
                Say(st == Installer.PatchStatus.Outdated ? "游戏已更新，正在重新应用汉化…" : "翻译正在更新…", "");
                try
                {
                    var ins = new Installer(game, line =>
                    {
                        // A line such as "2/5 Copying files. more" becomes 步骤 2/5 · Copying files.
                        // Only single-digit step counts match, and the text stops at the first
                        // dot.
                        Match m = Regex.Match(line.Trim(), @"^(\d)/(\d) (.+?)\..*$");
                        if (m.Success) Ui(delegate { detail.Text = "步骤 " + m.Groups[1].Value + "/" + m.Groups[2].Value + " · " + m.Groups[3].Value; });
                    }, backupRoot, null);
                    // The stored label embeds 翻译 and the translation version, which
                    // InstalledTranslationVersion reads back on later runs.
                    ins.Install(tr, Program.Version + " / 翻译 " + tr.Version);
                }
                catch (Exception e)
                {
                    // On failure the window stays open with two buttons instead of launching.
                    Ui(delegate { ShowChoice("汉化未能应用", e.Message, game); });
                    return;
                }
            }
            // Reached both when nothing needed reinstalling and after a successful reinstall.
            Finish("正在启动 ROB RUN…", "汉化就绪 · 翻译 " + tr.Version, true);
        }
        /// <summary>
        /// Forwards the update-source and cache-folder options from this process's command line, so
        /// the restarted process uses the same ones. An absent option adds nothing.
        /// </summary>
        static String PassThrough()
        {
            String[] a = Environment.GetCommandLineArgs();
            String feed = Program.Arg(a, "--guncelleme-kaynagi"), cache = Program.Arg(a, "--onbellek-klasoru");
            return (feed != null ? " --guncelleme-kaynagi " + Program.Quote(feed) : "") + (cache != null ? " --onbellek-klasoru " + Program.Quote(cache) : "");
        }
        static Version InstalledTranslationVersion(Installer inst)
        {
            // Takes the token after çeviri or 翻译 in the saved label, so "1.0 / 翻译 2.3" gives 2.3.
            // No state, no match or a parse error gives 0.0.
            try { System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(inst.LoadState()?.Version ?? "", @"(?:çeviri|翻译)\s+(\S+)"); return m.Success ? Updater.ParseVersion(m.Groups[1].Value) : new Version(0, 0); }
            catch { return new Version(0, 0); }
        }
        // Kendini değiştirecekse kurulu kopyası aynı lokal hesaba yazılabilir olmalıdır.
        static bool CanReplaceSelf()
        {
            // Any exception, such as a null location directory, counts as not writable.
            try { return Program.CanWrite(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)); }
            catch { return false; }
        }
        /// <summary>
        /// Sleeps on the worker thread so the message stays readable, 1400 ms after a launch or
        /// 2200 ms otherwise, then closes the window on the UI thread.
        /// </summary>
        void Finish(String s, String d, bool launch)
        {
            Say(s, d);
            if (launch) StartGame(dryRun);
            Thread.Sleep(launch ? 1400 : 2200);
            Ui(delegate { Close(); });
        }
        public static void StartGame(bool dryRun)
        {
            // A dry run skips launching, so the whole flow can run without starting the game.
            if (dryRun) return;
            try { Process.Start(new ProcessStartInfo(SteamUrl) { UseShellExecute = true }); }
            catch { /* Steam yok / eylem abone değil → sessiz */ }
        }
        /// <summary>
        /// Called through Ui, so it runs on the UI thread. Work calls it only once, so the buttons
        /// are added once.
        /// </summary>
        void ShowChoice(String title, String text, String game)
        {
            status.Text = title; detail.Text = text + "\n游戏将以英文启动；可打开本程序点击「重新安装」。";
            bar.Visibility = Visibility.Hidden; buttons.Visibility = Visibility.Visible;
            buttons.Children.Add(StyledButton("打开主程序", "SecondaryButton", delegate { OpenMain(game); }));
            buttons.Children.Add(StyledButton("仍然启动游戏", "PrimaryButton", delegate { StartGame(dryRun); Close(); }, 10));
        }
        void OpenMain(String game)
        {
            Ui(delegate
            {
                // Makes MainWindow the application's main window and switches to OnMainWindowClose
                // before this launcher closes, so closing the launcher does not end the app.
                var w = new MainWindow(game, null, backupRoot);
                System.Windows.Application.Current.MainWindow = w;
                System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
                w.Show(); Close();
            });
        }
        internal static System.Windows.Controls.Button StyledButton(String t, String style, Action a, double marginLeft = 0)
        {
            var b = new System.Windows.Controls.Button { Content = t, Margin = new Thickness(marginLeft, 0, 0, 0) };
            // A missing style resource leaves the default button look. marginLeft separates buttons.
            var s = System.Windows.Application.Current.TryFindResource(style) as System.Windows.Style; if (s != null) b.Style = s;
            // The click runs the action and ignores the event arguments.
            b.Click += delegate { a(); }; return b;
        }
    }

}
