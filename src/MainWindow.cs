/*
 * Builds the main WPF window entirely in code: a side bar with the install entry, the guide's
 * section list and links, and a right column that stacks the install page and the guide, switched
 * by ShowInstall. The game folder comes from the argument, the saved setting or a Steam search.
 * Install, reinstall and restore go through Run, which either restarts the program elevated with
 * --otomatik arguments or hands the job to Work. Work runs an Installer on a background thread
 * while busy, UpdateButtons and Refresh keep the controls in step. CaptureScreens sets capturing
 * and renders the window and guide pages to PNG files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RobRunTurkce
{
    // 主窗口：左侧是「汉化安装」和攻略目录，右侧是安装页或攻略。
    public sealed class MainWindow : Window
    {
        /// <summary>
        /// Shown in the risk card; the action buttons stay disabled until the accept box under it
        /// is checked.
        /// </summary>
        const string Terms =
            "本工具是玩家制作的非官方汉化，与 ROB RUN 的开发商和发行商无关。\n" +
            "安装会在游戏目录写入中文副本文件（*_zh0.bundle），并在游戏的本地缓存目录写入改写后的目录清单；游戏原有文件不会被修改。\n" +
            "游戏更新后汉化可能暂时失效，届时请点「重新安装」。若游戏出现异常，请点「还原原版」，或在 Steam 验证游戏文件完整性：" +
            Installer.VerifyHint + "\n" +
            "使用本工具的一切风险由您自行承担。";
        // --otomatik 的取值：一键汉化、重新安装、还原原版。
        static readonly string[] Actions = { "kur", "yeniden-kur", "kaldir" };
        static readonly FontFamily Display = new FontFamily("Segoe UI Variable Display, Segoe UI");
        static readonly FontFamily Icons = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        /// <summary>
        /// Frozen by B, so these shared static brushes can be used from any thread.
        /// </summary>
        static readonly Brush Label = B("#F5F5F7"), Secondary = B("#98989F"), Surface = B("#2C2C2E"), Line = B("#3A3A3C");
        // Screenshot mode opens no folder picker and runs no --otomatik action.
        static bool capturing;

        /// <summary>
        /// May be null; it is handed to every Installer and forwarded as --yedek-klasoru when the
        /// program restarts elevated.
        /// </summary>
        readonly string backupRoot;
        readonly Wiki data;
        readonly WikiView wiki;
        readonly Grid root = new Grid { Background = B("#1C1C1E") };
        readonly ScrollViewer installPage = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        readonly Border installNav;
        readonly TextBlock gameText = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        readonly TextBlock status = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 21 };
        readonly CheckBox accept = new CheckBox { Content = "我已阅读并接受以上风险条款", Foreground = Label, Margin = new Thickness(0, 12, 0, 0) };
        readonly CheckBox shortcut = new CheckBox { Content = "桌面和开始菜单快捷方式「ROB RUN」（启动游戏前自动检查汉化更新）", Foreground = Label, Margin = new Thickness(0, 18, 0, 0) };
        readonly TextBox log = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 190, FontSize = 12,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brushes.Transparent,
            Foreground = Label, BorderThickness = new Thickness(0)
        };
        readonly Button choose, install, reinstall, restore, closeGame;
        /// <summary>
        /// Null until a folder passes GameLocator.IsGameDir; Run and Work rely on it being set by
        /// then.
        /// </summary>
        string game;
        /// <summary>
        /// True while a Work job runs; it disables the buttons and stops Activated from refreshing
        /// mid-job.
        /// </summary>
        bool busy;

        /// <summary>
        /// Accepts ColorConverter strings, including the eight-digit form with alpha used by
        /// ShowInstall.
        /// </summary>
        static Brush B(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }

        /// <summary>
        /// game is a folder passed on the command line and may be null or invalid; auto only starts
        /// an action when it is one of the values in Actions.
        /// </summary>
        public MainWindow(string game, string auto, string backupRoot)
        {
            this.backupRoot = backupRoot;
            Title = "ROB RUN 简体中文汉化攻略工具";
            Width = 1280; Height = 800; MinWidth = 960; MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = B("#1C1C1E"); Foreground = Label;
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            // A missing or unreadable resource leaves the window with its default icon.
            try { Icon = BitmapFrame.Create(typeof(MainWindow).Assembly.GetManifestResourceStream("assets/logo.png")); } catch { }

            // The first valid folder wins: --oyun, the saved choice, then a search. A found folder
            // is saved; with none, the picker opens once the window is on screen.
            this.game = new[] { game, AppSettings.Game }.FirstOrDefault(GameLocator.IsGameDir);
            if (this.game == null)
            {
                string found = GameLocator.Find();
                // Only a valid search result is saved; otherwise game stays null and the picker
                // opens after rendering.
                if (GameLocator.IsGameDir(found)) AppSettings.Game = this.game = found;
            }

            // ---- side bar: logo, install page, the guide's own section list, links
            var side = new DockPanel { Width = 250 };
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 20, 18, 18) };
            var logo = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(10) };
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = typeof(MainWindow).Assembly.GetManifestResourceStream("assets/logo.png");
                // OnLoad decodes the stream during EndInit, so the image does not depend on the
                // resource stream afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                logo.Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
            }
            catch { logo.Background = B("#0A84FF"); }
            head.Children.Add(logo);
            var names = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(new TextBlock { Text = "ROB RUN", FontFamily = Display, FontSize = 17, FontWeight = FontWeights.Bold });
            names.Children.Add(new TextBlock { Text = "简体中文汉化攻略工具", FontSize = 11.5, Foreground = Secondary });
            head.Children.Add(names);
            DockPanel.SetDock(head, Dock.Top); side.Children.Add(head);

            var navRow = new StackPanel { Orientation = Orientation.Horizontal };
            navRow.Children.Add(new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(6), Background = B("#0A84FF"),
                Child = new TextBlock { Text = "\uE896", FontFamily = Icons, FontSize = 12, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            });
            navRow.Children.Add(new TextBlock { Text = "汉化安装", FontSize = 13.5, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            installNav = new Border
            {
                CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 4, 10, 4), Margin = new Thickness(10, 0, 10, 0),
                Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Child = navRow
            };
            installNav.MouseLeftButtonUp += (s, e) => ShowInstall(true);
            DockPanel.SetDock(installNav, Dock.Top); side.Children.Add(installNav);

            var guideHead = new TextBlock { Text = "中文攻略", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Secondary, Margin = new Thickness(18, 18, 0, 6) };
            DockPanel.SetDock(guideHead, Dock.Top); side.Children.Add(guideHead);

            var release = ReleaseInfo.Load();
            var links = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 10, 18, 18) };
            links.Children.Add(Link("GitHub", release.GitHub, 0));
            links.Children.Add(Link("Discord", release.Discord, 8));
            DockPanel.SetDock(links, Dock.Bottom); side.Children.Add(links);

            data = Wiki.LoadActive();
            wiki = new WikiView(data);
            wiki.Nav.Margin = new Thickness(10, 0, 10, 0);
            // A click on a section in the side bar also brings the guide forward.
            wiki.Nav.PreviewMouseLeftButtonUp += (s, e) => ShowInstall(false);
            side.Children.Add(wiki.Nav);

            // The side bar column sizes to its 250-wide content; the star column takes the rest of
            // the window.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = side });

            // ---- install page
            var page = new StackPanel { Margin = new Thickness(40, 4, 40, 28), MaxWidth = 780, HorizontalAlignment = HorizontalAlignment.Left };
            page.Children.Add(new TextBlock { Text = "汉化安装", FontFamily = Display, FontSize = 26, FontWeight = FontWeights.Bold });
            page.Children.Add(new TextBlock { Text = "把简体中文翻译装入 ROB RUN。游戏内语言保持 English 即可。", FontSize = 12.5, Foreground = Secondary, Margin = new Thickness(0, 2, 0, 0) });

            choose = LauncherWindow.StyledButton("选择其他目录", "SecondaryButton", ChooseFolder, 12);
            var gameRow = new DockPanel();
            DockPanel.SetDock(choose, Dock.Right); gameRow.Children.Add(choose);
            gameRow.Children.Add(gameText);
            page.Children.Add(Card("游戏目录", gameRow));
            page.Children.Add(Card("状态", status));

            var terms = new StackPanel();
            terms.Children.Add(new TextBlock { Text = Terms, FontSize = 12.5, Foreground = Secondary, TextWrapping = TextWrapping.Wrap, LineHeight = 20 });
            terms.Children.Add(accept);
            // Both events are needed, since unchecking must disable the buttons again.
            accept.Checked += (s, e) => UpdateButtons();
            accept.Unchecked += (s, e) => UpdateButtons();
            page.Children.Add(Card("风险条款", terms));

            // These three buttons pass mayElevate = true, so a click may restart the program
            // elevated.
            install = LauncherWindow.StyledButton("一键汉化", "PrimaryButton", () => Run("kur", true));
            reinstall = LauncherWindow.StyledButton("重新安装", "SecondaryButton", () => Run("yeniden-kur", true), 8);
            restore = LauncherWindow.StyledButton("还原原版", "SecondaryButton", () => Run("kaldir", true), 8);
            closeGame = LauncherWindow.StyledButton("关闭游戏", "SecondaryButton", () =>
            {
                Log("正在请求 ROB RUN 退出…");
                // Runs on the worker thread through Work, so the buttons stay locked until the
                // exit request finishes.
                Work(inst => Log(inst.CloseGame() ? "游戏已退出。" : "游戏仍在运行，请在游戏内退出后再试。"));
            }, 8);
            var buttons = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
            foreach (var b in new[] { install, reinstall, restore, closeGame }) buttons.Children.Add(b);
            page.Children.Add(buttons);

            // Reflects the shortcuts that actually exist, not a saved preference.
            shortcut.IsChecked = Shortcuts.Exist;
            // Click comes only from the user, so setting IsChecked back below starts nothing.
            shortcut.Click += (s, e) =>
            {
                try
                {
                    if (shortcut.IsChecked == true) { Shortcuts.Create(); Log("已在桌面和开始菜单创建快捷方式。"); }
                    else { Shortcuts.Remove(); Log("已删除快捷方式。"); }
                }
                catch (Exception x) { Log("快捷方式操作失败：" + x.Message); }
                // Re-read after the attempt, so a failed create or remove puts the box back to the
                // real state.
                shortcut.IsChecked = Shortcuts.Exist;
            };
            page.Children.Add(shortcut);
            page.Children.Add(Card("日志", log));
            installPage.Content = page;

            // WikiView keeps only a small top margin of its own.
            var content = new Grid { Margin = new Thickness(0, 24, 0, 0) };
            // Both pages share one grid cell; ShowInstall collapses one of them at a time.
            content.Children.Add(installPage);
            content.Children.Add(wiki);
            Grid.SetColumn(content, 1);
            root.Children.Add(content);
            Content = root;
            ShowInstall(true);

            // An elevated restart was asked for after the terms were accepted in the first window.
            bool runAuto = Array.IndexOf(Actions, auto) >= 0;
            // Ticks the terms box for an automatic run, since they were already accepted in the
            // window that asked for elevation.
            if (runAuto) accept.IsChecked = true;
            Refresh();
            // Rechecks the status each time the window regains focus, picking up changes made
            // while it was in the background; it is skipped while a job runs.
            Activated += (s, e) => { if (!busy) Refresh(); };
            ContentRendered += (s, e) =>
            {
                if (capturing) return;
                // Runs after the first render, so the picker or the action starts with the window
                // already on screen. The automatic action passes mayElevate = false, so it never
                // restarts itself again.
                if (this.game == null) ChooseFolder();
                else if (runAuto) Run(auto, false);
            };
        }

        static Border Card(string heading, UIElement body)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = heading, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Secondary, Margin = new Thickness(0, 0, 0, 8) });
            sp.Children.Add(body);
            return new Border { Background = Surface, CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 16), Margin = new Thickness(0, 16, 0, 0), Child = sp };
        }

        /// <summary>
        /// Opens the URL through the shell and ignores failures; a null URL hides the button
        /// entirely.
        /// </summary>
        static Button Link(string text, string url, double ml)
        {
            var b = LauncherWindow.StyledButton(text, "SecondaryButton", () =>
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            }, ml);
            if (url == null) b.Visibility = Visibility.Collapsed;
            return b;
        }

        void ShowInstall(bool on)
        {
            installPage.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            wiki.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            // Highlights the install entry with a translucent blue while its page is shown.
            installNav.Background = on ? B("#3A0A84FF") : Brushes.Transparent;
        }

        /// <summary>Callable from any thread: the line is added on the UI thread, in order.</summary>
        void Log(string line)
        {
            // InvokeAsync queues the lines on the dispatcher, so lines logged from the worker
            // thread appear in the order they were logged.
            Dispatcher.InvokeAsync(() => { log.AppendText(line + Environment.NewLine); log.ScrollToEnd(); });
        }

        /// <summary>
        /// A throwaway Installer with a no-op log reads the status text and whether the game is
        /// running. The close-game button shows only while the game runs, and any read error
        /// replaces the status text.
        /// </summary>
        void Refresh()
        {
            gameText.Text = game ?? "未找到 ROB RUN 游戏目录，请点「选择其他目录」。";
            closeGame.Visibility = Visibility.Collapsed;
            if (game == null) status.Text = "尚未选择游戏目录。";
            else
            {
                try
                {
                    var inst = new Installer(game, _ => { }, backupRoot);
                    status.Text = inst.StatusText(Translations.LoadActive());
                    if (inst.GameRunning()) closeGame.Visibility = Visibility.Visible;
                }
                catch (Exception e) { status.Text = "无法读取安装状态：" + e.Message; }
            }
            UpdateButtons();
        }

        void UpdateButtons()
        {
            // The three action buttons need an idle window, a game folder and accepted terms; the
            // folder and close-game buttons need only an idle window.
            bool ready = !busy && game != null && accept.IsChecked == true;
            install.IsEnabled = reinstall.IsEnabled = restore.IsEnabled = ready;
            choose.IsEnabled = closeGame.IsEnabled = !busy;
        }

        void ChooseFolder()
        {
            // Starts from the current folder; a cancelled dialog changes nothing.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "请选择 ROB RUN 的游戏目录（包含 ROB RUN.exe 的文件夹）", SelectedPath = game ?? "" })
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                // An invalid choice is logged and the previous folder is kept.
                if (!GameLocator.IsGameDir(dlg.SelectedPath)) { Log("所选文件夹不是 ROB RUN 游戏目录：" + dlg.SelectedPath); return; }
                AppSettings.Game = game = dlg.SelectedPath;
            }
            Log("游戏目录：" + game);
            Refresh();
        }

        void Run(string action, bool mayElevate)
        {
            // The elevated copy does the action itself (--otomatik) and never asks again, so a
            // folder that stays unwritable ends in Installer's error instead of a loop.
            if (mayElevate && !Program.CanWrite(GameLocator.BundleDir(game)))
            {
                Log("写入游戏目录需要管理员权限，正在以管理员身份重新打开本程序…");
                // Builds a command line such as --otomatik kaldir --oyun "<folder>", adding the
                // backup folder only when one is set.
                string args = "--otomatik " + action + " --oyun " + Program.Quote(game)
                    + (backupRoot != null ? " --yedek-klasoru " + Program.Quote(backupRoot) : "");
                // The window closes only after the elevated copy was started; a declined prompt
                // keeps this window open.
                if (Program.RestartElevated(args)) Close();
                else Log("已取消：没有管理员权限，无法写入游戏目录。");
                return;
            }
            Log(action == "kur" ? "开始安装汉化…" : action == "kaldir" ? "开始还原原版…" : "开始重新安装：先还原，再安装…");
            Work(inst =>
            {
                // kur only installs, kaldir only uninstalls, and yeniden-kur uninstalls and then
                // installs.
                if (action != "kur") inst.Uninstall();
                if (action != "kaldir")
                {
                    var tr = Translations.LoadActive();
                    // LauncherWindow reads the translation version back from this label.
                    inst.Install(tr, Program.Version + " / 翻译 " + tr.Version);
                }
            });
        }

        /// <summary>
        /// Runs the job off the UI thread with an Installer that logs into the window. A
        /// foreground thread: closing the window does not cut a write short.
        /// </summary>
        void Work(Action<Installer> job)
        {
            busy = true;
            UpdateButtons();
            // Copied so that choosing another folder mid-job does not change the folder the job
            // works on.
            string g = game;
            new Thread(() =>
            {
                try { job(new Installer(g, Log, backupRoot)); }
                catch (Exception e) { Log("失败：" + e.Message); }
                // Runs even after a failure, so the buttons always unlock and the status is read
                // again on the UI thread.
                Dispatcher.InvokeAsync(() => { busy = false; Refresh(); });
            }).Start();
        }

        // ------------------------------------------------------------ screenshot mode

        public static void CaptureScreens(string dir, string game, string backupRoot)
        {
            // capturing is set before the window is built, so its ContentRendered handler opens no
            // picker and runs no action.
            Directory.CreateDirectory(dir);
            capturing = true;
            var w = new MainWindow(game, null, backupRoot) { WindowStartupLocation = WindowStartupLocation.Manual, Left = 0, Top = 0 };
            w.Show();
            Shot(w.root, dir, "01-anzhuang.png");

            w.ShowInstall(false);
            Wiki d = w.data;
            // Indexed by section number; each file name carries both the index and this name.
            string[] names = { "wupin", "wuqi", "jinhuo", "jiaohuan", "jianzhu", "qiangjie", "ditu", "xinshou", "shebei", "jidi" };
            for (int sec = 0; sec < names.Length; sec++)
            {
                // The sections WikiView leaves out of its side bar are skipped, as Show would.
                if (!w.wiki.Available(sec)) continue;
                w.wiki.Show(sec);
                Shot(w.root, dir, "02-gonglue-" + sec + "-" + names[sec] + ".png");
            }
            // The starter-pack plan is captured only when the guide data has guides.
            if (d.Guides != null)
            {
                w.wiki.PlanStarterPack();
                Shot(w.root, dir, "03-jihua.png");
            }
            // The first item the map's loot names, if any; else the first item.
            string id = d.Map == null ? null : d.Map.Objects.SelectMany(o => o.Loot).Select(l => l.Id)
                .Concat(d.Map.Pois.SelectMany(p => p.Loot).Select(r => r.Id))
                .FirstOrDefault(x => x != null && d.ItemById.ContainsKey(x));
            if (id != null)
            {
                w.wiki.ShowItemOnMap(id);
                Shot(w.root, dir, "04-ditu-wupin.png");
            }
            // Falls back to the first item when the map names none, or when there is no map.
            WItem item = id != null ? d.ItemById[id] : d.Items.FirstOrDefault();
            if (item != null)
            {
                w.wiki.GoToPage(item);
                // Lets the detail page lay out first, so the scroll offset applies to real
                // content.
                Settle();
                w.wiki.ScrollDetail(320);
                Shot(w.root, dir, "05-xiangqing.png");
                PipWindow.Open(w.wiki, item);
                // Open is expected to set Last to the window it just opened, which is captured and
                // then closed.
                var pip = PipWindow.Last;
                Shot(pip, dir, "06-fuchuang.png");
                pip.Close();
            }
            w.Close();
        }

        /// <summary>Lets the dispatcher run layout, rendering and the views' short animations.</summary>
        static void Settle()
        {
            // Pushes a nested dispatcher loop that ends when a Background-priority timer fires
            // after 600 ms. Work queued at higher priority, such as layout and rendering, runs
            // first, and PushFrame returns once Continue is false.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(600) };
            timer.Tick += (s, e) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }

        static void Shot(FrameworkElement el, string dir, string name)
        {
            Settle();
            // Renders at 96 DPI with the element's actual size rounded up to whole pixels.
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(el.ActualWidth), (int)Math.Ceiling(el.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(el);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (var f = File.Create(Path.Combine(dir, name))) png.Save(f);
        }
    }
}
