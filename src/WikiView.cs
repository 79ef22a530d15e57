/*
 * Builds a WPF browser over a Wiki data object, laid out as a header with search, a strip of
 * filter chips, a virtualized list and a detail pane, plus a sliding preview overlay for following
 * links. Show is the hub: it rebuilds the rows for a section, rebuilds the chips and calls
 * ApplyFilter, whose selection drives ShowDetail. Every detail page comes from BuildDetail, which
 * temporarily swaps the shared linkOpen, mainContext and subject fields so that Rich, Ref and Hero
 * know where links open and whether to add main-window buttons. The map section swaps the list for
 * a lazily created WikiMap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace RobRunTurkce
{
    /// <summary>
    /// The view is itself a 3×3 grid: a header row, a chip row and a content row, over a 300-pixel
    /// list column, a 22-pixel gap and a detail column. Nav is filled here but never added to this
    /// grid's children, so whatever hosts the view has to place it.
    /// </summary>
    public sealed class WikiView : Grid
    {
        /// <summary>
        /// Used for "N0" number formatting, culture-aware sorting and all case folding in search.
        /// Turkish casing applies, so "I".ToLower(Tr) gives dotless "ı" rather than "i", and
        /// "i".ToUpper(Tr) gives "İ".
        /// </summary>
        static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
        /// <summary>
        /// Comma-separated family lists; WPF uses the next family when the first is not installed.
        /// </summary>
        static readonly FontFamily Icons = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        static readonly FontFamily Display = new FontFamily("Segoe UI Variable Display, Segoe UI");

        /// <summary>
        /// Parses a hex colour string. Any exception from the converter, such as malformed text
        /// from the data, falls back to gray instead of breaking the page being built.
        /// </summary>
        static Color C(string hex)
        {
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch { return Colors.Gray; }
        }
        /// <summary>
        /// Every call allocates a new frozen brush. Freezing makes it immutable and cheaper to
        /// render, and the static fields below cache the colours used most often.
        /// </summary>
        static Brush B(string hex) { var b = new SolidColorBrush(C(hex)); b.Freeze(); return b; }
        static readonly Brush Label = B("#F5F5F7");
        static readonly Brush Secondary = B("#98989F");
        static readonly Brush Surface = B("#2C2C2E");
        static readonly Brush Sep = B("#38383A");
        static readonly Brush Blue = B("#0A84FF");
        /// <summary>
        /// A null or empty colour gives a transparent brush, so rows and tiles without a rarity
        /// colour draw no accent border.
        /// </summary>
        static Brush Rarity(string hex) => string.IsNullOrEmpty(hex) ? Brushes.Transparent : B(hex);

        /// <summary>
        /// Indexed by the Sec* constants below: entry 0 is the items section and entry 9 is the
        /// base section. Each name is used as the page title and nav label, each glyph goes in the
        /// nav icon box, and each colour feeds the nav gradient. Reordering this table without
        /// renumbering the constants would mismatch every section.
        /// </summary>
        static readonly (string Name, string Glyph, string Color)[] Sections =
        {
            ("物品", "\uE7B8", "#0A84FF"),
            ("Silahlar", "\uE945", "#FF453A"),
            ("Larry 进货", "\uE81E", "#30D158"),
            ("Takaslar", "\uE8AB", "#FF9F0A"),
            ("Binalar", "\uE80F", "#5E5CE6"),
            ("Soygunlar", "\uE72E", "#BF5AF2"),
            ("Looty Bay 地图", "\uE707", "#64D2FF"),
            ("新手开局指南", "\uE8F1", "#FF375F"),
            ("累计型设备", "\uE916", "#FFB340"),
            ("地产与基地", "\uE81D", "#AC8E68"),
        };
        /// <summary>
        /// Navigation display order, which differs from the index order. Constants may be used here
        /// before their declaration because they are compile-time values.
        /// </summary>
        static readonly int[] NavOrder = { SecGuide, SecBase, SecItems, SecMap, SecTree, SecWeapons, SecDevices, SecBarters, SecBuildings, SecRobberies };
        const int SecItems = 0, SecWeapons = 1, SecTree = 2, SecBarters = 3, SecBuildings = 4,
                  SecRobberies = 5, SecMap = 6, SecGuide = 7, SecDevices = 8, SecBase = 9;

        /// <summary>
        /// Single data source. Every id lookup (ItemById, NodeById) and every list goes through it.
        /// </summary>
        readonly Wiki w;
        readonly StackPanel navStack = new StackPanel();
        public readonly ScrollViewer Nav = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        readonly TextBlock title = new TextBlock(), subtitle = new TextBlock();
        readonly TextBox search = new TextBox();
        readonly TextBlock searchHint = new TextBlock();
        readonly StackPanel chips = new StackPanel { Orientation = Orientation.Horizontal };
        /// <summary>
        /// Assigned in the constructor because it needs the chips panel as content.
        /// </summary>
        readonly ScrollViewer chipScroll;
        readonly Border listCard;
        readonly ListBox list = new ListBox();
        readonly ScrollViewer detail = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        readonly Border detailHost = new Border();
        readonly TextBlock empty = new TextBlock();
        /// <summary>
        /// Created on the first visit to the map section by SetMapMode, then only hidden or shown.
        /// </summary>
        WikiMap mapView;
        /// <summary>
        /// Starts at -1 so the first Show counts as a switch: it clears the chip and search and
        /// plays the entry animation.
        /// </summary>
        int section = -1;
        /// <summary>
        /// Unfiltered rows of the current section; ApplyFilter derives the visible list from them
        /// on each keystroke or chip change.
        /// </summary>
        List<WRow> rows = new List<WRow>();
        /// <summary>
        /// Value of the checked chip; null means no category filter. In the tree section it always
        /// holds a branch name once Show has run.
        /// </summary>
        string chip;
        readonly Dictionary<int, Border> navItems = new Dictionary<int, Border>();
        /// <summary>
        /// Ids of planner nodes. The set survives section switches and rebuilds, and only the clear
        /// button empties it. Ordinal comparison treats ids as exact keys.
        /// </summary>
        readonly HashSet<string> plan = new HashSet<string>(StringComparer.Ordinal);
        public readonly WikiLinks Links;
        /// <summary>
        /// True only while BuildDetail is building for the main pane. Detail builders check it to
        /// decide whether to add buttons that navigate the main window or open a separate window.
        /// </summary>
        bool mainContext = true;
        const double MapCardWidth = 320;
        /// <summary>
        /// Callback that links built during the current BuildDetail invoke. Ref and Rich copy it at
        /// build time, so restoring it afterwards does not retarget links that are already built.
        /// </summary>
        Action<object> linkOpen;
        /// <summary>
        /// Object whose page is being built. Rich leaves mentions of it as plain text, and Hero
        /// binds its separate-window button to it.
        /// </summary>
        object subject;
        readonly Border peek = new Border();
        readonly ScrollViewer peekBody = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        readonly TextBlock peekTitle = new TextBlock();
        /// <summary>
        /// Objects peeked before the current one, most recent on top, for the back button.
        /// </summary>
        readonly Stack<object> peekHistory = new Stack<object>();
        readonly Border peekBack;
        /// <summary>
        /// Object shown in the overlay; it is cleared when the close fade completes.
        /// </summary>
        object peekCurrent;

        public WikiView(Wiki wiki)
        {
            // The setup order matters: Links must exist before Show runs, because building any
            // detail page calls Links.Find through Rich.
            w = wiki;
            Margin = new Thickness(32, 4, 28, 20);
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition());
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            ColumnDefinitions.Add(new ColumnDefinition());

            // The header bar spans all three columns, with titles on the left and the search box
            // in an auto-sized right column.
            var bar = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var heads = new StackPanel();
            title.FontFamily = Display; title.FontSize = 26; title.FontWeight = FontWeights.Bold; title.Foreground = Label;
            subtitle.FontSize = 12.5; subtitle.Foreground = Secondary; subtitle.Margin = new Thickness(0, 2, 0, 0);
            heads.Children.Add(title); heads.Children.Add(subtitle);
            bar.Children.Add(heads);
            var sbox = SearchBox();
            Grid.SetColumn(sbox, 1); sbox.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(sbox);
            Grid.SetColumnSpan(bar, 3); Children.Add(bar);

            chipScroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = chips,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // Turns vertical wheel motion into horizontal chip scrolling. A standard notch has a
            // Delta of 120, so one notch moves the strip 60 pixels. Marking the event handled
            // keeps the wheel from also scrolling an outer container.
            chipScroll.PreviewMouseWheel += (s, e) =>
            {
                chipScroll.ScrollToHorizontalOffset(chipScroll.HorizontalOffset - e.Delta / 2.0);
                e.Handled = true;
            };
            Grid.SetRow(chipScroll, 1); Grid.SetColumnSpan(chipScroll, 3); Children.Add(chipScroll);

            // ListBox — не ItemsControl: у последнего виртуализация включается только
            // с явной панелью (ItemsPanel=VirtualizingStackPanel), из-за чего все
            // 5000 строк раздавались сразу и смена вкладки занимала секунды.
            list.Background = Brushes.Transparent;
            // Templates and styles come from application resources. FindResource throws when a key
            // is missing, so these names must exist in the app's resource dictionaries.
            list.BorderThickness = new Thickness(0);
            list.ItemTemplate = (DataTemplate)Application.Current.FindResource("WikiRow");
            list.ItemContainerStyle = (Style)Application.Current.FindResource("WikiListItem");
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            VirtualizingPanel.SetIsVirtualizing(list, true);
            VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
            // Selection is the only path from the list to the detail pane. ApplyFilter only sets
            // SelectedItem and relies on this handler to build the page.
            list.SelectionChanged += (s, e) =>
            {
                if (list.SelectedItem is WRow r) ShowDetail(r.Tag);
            };
            // The list card sits in column 0 of the content row; SetMapMode hides it in map mode.
            listCard = new Border
            {
                Background = B("#161618"), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(6, 6, 2, 6), Child = list
            };
            Grid.SetRow(listCard, 2); Children.Add(listCard);
            // The empty-state label overlays the list column. ApplyFilter shows it when no row
            // matches, and SetMapMode hides it on the map.
            empty.Text = "没有结果"; empty.Foreground = Secondary;
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.VerticalAlignment = VerticalAlignment.Center;
            empty.Visibility = Visibility.Collapsed;
            Grid.SetRow(empty, 2); Children.Add(empty);
            // The detail host starts in column 2. SetMapMode moves it and restyles it into a
            // floating card when the map is shown.
            detailHost.Child = detail;
            Grid.SetRow(detailHost, 2); Grid.SetColumn(detailHost, 2); Children.Add(detailHost);

            Links = new WikiLinks(w);
            // Outside BuildDetail, links fall back to opening in the preview overlay.
            linkOpen = Peek;

            // Overlay header: a back button, a kind label in the stretching middle column, and
            // tools on the right.
            var card = new Grid { Margin = new Thickness(12, 10, 10, 8) };
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            card.ColumnDefinitions.Add(new ColumnDefinition());
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            peekBack = IconButton("\uE72B", "Geri", PeekBack);
            card.Children.Add(peekBack);
            peekTitle.FontSize = 12; peekTitle.FontWeight = FontWeights.SemiBold;
            peekTitle.Foreground = Secondary;
            peekTitle.VerticalAlignment = VerticalAlignment.Center;
            peekTitle.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(peekTitle, 1); card.Children.Add(peekTitle);
            var tools = new StackPanel { Orientation = Orientation.Horizontal };
            // peekCurrent is copied into o before ClosePeek, because the close fade clears
            // peekCurrent when it completes.
            tools.Children.Add(IconButton("\uE8A7", "在独立窗口打开（悬浮在游戏上方）",
                () => { var o = peekCurrent; ClosePeek(); PipWindow.Open(this, o); }));
            tools.Children.Add(IconButton("\uE76C", "前往该页", () => GoToPage(peekCurrent)));
            tools.Children.Add(IconButton("\uE8BB", "关闭 (Esc)", ClosePeek));
            Grid.SetColumn(tools, 2); card.Children.Add(tools);
            var pc = new DockPanel();
            DockPanel.SetDock(card, Dock.Top);
            pc.Children.Add(card);
            pc.Children.Add(new Rectangle { Height = 1, Fill = Sep, VerticalAlignment = VerticalAlignment.Top });
            peekBody.Padding = new Thickness(16, 12, 8, 8);
            pc.Children.Add(peekBody);
            // The overlay is 370 pixels wide and pinned left. It covers the chip and content rows
            // across all columns, with z-index 20 so it draws above the list and the detail.
            peek.Child = pc; peek.Width = 370; peek.HorizontalAlignment = HorizontalAlignment.Left;
            peek.Visibility = Visibility.Collapsed;
            peek.Background = B("#F2202022");
            peek.CornerRadius = new CornerRadius(14);
            peek.BorderBrush = B("#48484A"); peek.BorderThickness = new Thickness(1);
            peek.Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Direction = 0, Opacity = 0.55 };
            Grid.SetRow(peek, 1); Grid.SetRowSpan(peek, 2); Grid.SetColumnSpan(peek, 3);
            Panel.SetZIndex(peek, 20);
            Children.Add(peek);
            // PreviewKeyDown tunnels down before the focused element sees the key. Marking Escape
            // handled here therefore closes the overlay without the search box also clearing its
            // text.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape && peek.Visibility == Visibility.Visible)
                {
                    ClosePeek(); e.Handled = true;
                }
            };

            // Nav items are built once; later changes to plan or filters do not touch them, apart
            // from the highlight.
            Nav.Content = navStack;
            BuildNav();
            // The guide section opens first when guide data exists, and the items section opens
            // otherwise.
            Show(w.Guides != null ? SecGuide : SecItems);
        }

        /// <summary>
        /// Sections whose data is missing are left out of the nav, and Show ignores requests for
        /// them. The base section needs at least one article, the map needs Map, and the guide and
        /// devices sections need Guides; every other section is always available.
        /// </summary>
        internal bool Available(int sec) => sec switch
        {
            SecBase => (w.Guides?.Base.Count ?? 0) > 0,
            SecMap => w.Map != null,
            SecGuide or SecDevices => w.Guides != null,
            _ => true
        };

        /// <summary>
        /// Builds one clickable row per available section in NavOrder, each with an icon box, a
        /// name and an entry count, then adds a version footer.
        /// </summary>
        void BuildNav()
        {
            // The tree section counts nodes across all branches, and the guide section adds steps,
            // money entries and mistakes. The default arm covers the devices section.
            int Count(int k) => k switch
            {
                SecItems => w.Items.Count,
                SecWeapons => w.Weapons.Count,
                SecTree => w.Branches.Sum(l => l.Nodes.Count),
                SecBarters => w.Barters.Count,
                SecBuildings => w.Buildings.Count,
                SecRobberies => w.Robberies.Count,
                SecMap => w.Map?.Pois.Count ?? 0,
                SecBase => w.Guides?.Base.Count ?? 0,
                SecGuide => (w.Guides != null ? w.Guides.Steps.Count + w.Guides.Money.Count + w.Guides.Mistakes.Count : 0),
                _ => w.Guides?.Devices.Count ?? 0,
            };
            foreach (var sec in NavOrder)
            {
                if (!Available(sec)) continue;
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The top colour of the gradient brightens each channel by 28, clamped at 255. A
                // channel of 10 becomes 38, and 240 becomes 255 instead of wrapping past the byte
                // range.
                var a = Color.FromRgb(
                    (byte)Math.Min(255, C(Sections[sec].Color).R + 28),
                    (byte)Math.Min(255, C(Sections[sec].Color).G + 28),
                    (byte)Math.Min(255, C(Sections[sec].Color).B + 28));
                var box = new Border
                {
                    Width = 24, Height = 24, CornerRadius = new CornerRadius(6),
                    Background = new LinearGradientBrush(a, C(Sections[sec].Color), 90),
                    Child = new TextBlock
                    {
                        Text = Sections[sec].Glyph, FontFamily = Icons, FontSize = 12,
                        Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                row.Children.Add(box);
                var name = new TextBlock
                {
                    Text = Sections[sec].Name, FontSize = 13.5, Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center, Foreground = Label,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(name, 1); row.Children.Add(name);
                var count = new TextBlock
                {
                    Text = Count(sec).ToString("N0", Tr), FontSize = 11.5, Foreground = Secondary,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(count, 2); row.Children.Add(count);

                var item = new Border
                {
                    CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 4, 10, 4),
                    Margin = new Thickness(0, 0, 0, 2), Background = Brushes.Transparent,
                    Child = row, Cursor = Cursors.Hand
                };
                // Hover only tints rows that are not the current section, so the selection
                // highlight set by UpdateNav is not overwritten.
                item.MouseEnter += (s, e) => { if (section != sec) item.Background = B("#1FFFFFFF"); };
                item.MouseLeave += (s, e) => { if (section != sec) item.Background = Brushes.Transparent; };
                // Each iteration has its own sec variable, so every row's handler opens its own
                // section.
                item.MouseLeftButtonUp += (s, e) => Show(sec);
                navItems[sec] = item;
                navStack.Children.Add(item);
            }
            // The game version is appended only when the data supplies one.
            navStack.Children.Add(new TextBlock
            {
                Text = "ROB RUN 中文攻略 · 数据 " + w.Version + (w.GameVersion != null ? " · " + w.GameVersion : ""),
                FontSize = 10.5, Foreground = Secondary, Margin = new Thickness(8, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        void UpdateNav()
        {
            // Resets every nav row and highlights only the current section, which also clears any
            // leftover hover tint.
            foreach (var k in navItems)
                k.Value.Background = k.Key == section ? B("#3A0A84FF") : Brushes.Transparent;
        }

        FrameworkElement SearchBox()
        {
            // The border, search icon, hint text and transparent TextBox all sit in one grid cell.
            // The margins line the hint up with the typed text, and the TextBox starts at 32
            // pixels to clear the icon.
            var grid = new Grid { Width = 250, Height = 34 };
            grid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10), Background = Surface,
                BorderBrush = B("#3A3A3C"), BorderThickness = new Thickness(1)
            });
            grid.Children.Add(new TextBlock
            {
                Text = "\uE721", FontFamily = Icons, FontSize = 13, Foreground = Secondary,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 1, 0, 0)
            });
            searchHint.Text = "Ara"; searchHint.Foreground = B("#6C6C70"); searchHint.FontSize = 13.5;
            searchHint.VerticalAlignment = VerticalAlignment.Center;
            // The hint ignores hit testing so it never intercepts clicks meant for the box.
            searchHint.Margin = new Thickness(36, 0, 0, 0); searchHint.IsHitTestVisible = false;
            grid.Children.Add(searchHint);
            search.Background = Brushes.Transparent; search.BorderThickness = new Thickness(0);
            search.Foreground = Label; search.CaretBrush = Blue; search.FontSize = 13.5;
            search.VerticalContentAlignment = VerticalAlignment.Center;
            search.Margin = new Thickness(32, 0, 10, 0);
            search.SelectionBrush = Blue;
            search.FocusVisualStyle = null;
            // In the map section the query goes to the map; in any other section it refilters the
            // list. Show clears the text only after it updates section, so that clear reaches
            // whichever target the new section uses.
            search.TextChanged += (s, e) =>
            {
                searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (section == SecMap) mapView?.SetQuery(search.Text); else ApplyFilter();
            };
            search.KeyDown += (s, e) =>
            {
                // Escape clears the search unless the overlay is open; the view's PreviewKeyDown
                // consumes Escape first in that case.
                if (e.Key == Key.Escape) { search.Text = ""; return; }
                // Down arrow moves into the list. With nothing selected, index -1 becomes 0, and
                // the item's container gets focus. The container may not exist yet under
                // virtualization, in which case the null check skips the focus.
                if (e.Key == Key.Down && list.Items.Count > 0)
                {
                    list.SelectedIndex = Math.Max(0, list.SelectedIndex);
                    (list.ItemContainerGenerator.ContainerFromIndex(list.SelectedIndex) as UIElement)?.Focus();
                }
            };
            grid.Children.Add(search);
            return grid;
        }

        public void Show(int sec, object select = null)
        {
            // Entry point for every navigation. select, when given, is the data object to
            // preselect (a row tag or a map object). Requests for unavailable sections are ignored
            // silently.
            if (!Available(sec)) return;
            // The overlay belongs to the previous page, so it is closed before the content
            // changes.
            ClosePeek();
            bool switched = sec != section;
            section = sec;
            UpdateNav();
            // The chip and search reset only on a real switch. Re-showing the same section, as
            // GoToPage does for an object there, keeps the current filter until ApplyFilter has to
            // lift it.
            if (switched) { chip = null; search.Text = ""; }
            title.Text = Sections[sec].Name;
            searchHint.Text = sec == SecMap ? "搜索地图（建筑、物品…）" : "Ara";
            // Map mode has to be set first so that mapView exists before BuildMapChips and Reveal
            // use it.
            SetMapMode(sec == SecMap);
            if (sec == SecMap)
            {
                BuildMapChips();
                subtitle.Text = $"{w.Map.Pois.Count} bina ve nokta · {w.Map.Objects.Count.ToString("N0", Tr)} 个搜刮点 · 拖动平移，滚轮缩放";
                // With nothing to reveal, the map card shows the overview page rather than staying
                // empty.
                if (select != null) mapView.Reveal(select); else ShowMapSummary();
            }
            else
            {
                // The tree is always limited to one branch. The chip becomes the selected node's
                // branch if there is one; otherwise it becomes the first branch on a switch or
                // when unset, or it stays as it is. Switching into the tree with no select lands
                // on the first branch.
                if (sec == SecTree && w.Branches.Count > 0)
                    chip = (select as WNode)?.Branch.Name ?? (switched || chip == null ? w.Branches[0].Name : chip);
                // Rows are rebuilt on every Show, so planner check marks are always current.
                rows = BuildRows(sec);
                BuildChips(sec); ApplyFilter(select);
            }
            if (switched)
            {
                // The whole view slides up 10 pixels over 260 ms and fades in from 0.2 opacity,
                // and it does so only when the section changes.
                var t = new TranslateTransform(0, 10);
                RenderTransform = t;
                t.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(260))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(220)));
            }
        }

        void SetMapMode(bool on)
        {
            // The map is inserted just before detailHost in Children. Among siblings with equal
            // z-index, later children draw on top, so the detail card floats over the map.
            if (on && mapView == null)
            {
                mapView = new WikiMap(w.Map, w) { RightInset = 340 };
                // A click on a map object fills the detail card the same way a list selection
                // does.
                mapView.Selected += o => ShowDetail(o);
                Grid.SetRow(mapView, 2); Grid.SetColumnSpan(mapView, 3);
                Children.Insert(Children.IndexOf(detailHost), mapView);
            }
            // The map is hidden rather than removed, so its pan, zoom and toggles persist between
            // visits.
            if (mapView != null) mapView.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            listCard.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            // ApplyFilter does not run on the map, so the empty-state label is hidden explicitly.
            if (on) empty.Visibility = Visibility.Collapsed;
            // Карта — плавающая карточка справа со скруглениями; остальные разделы,
            // как и прежде, сидят в своей колонке на полную высоту.
            Grid.SetColumn(detailHost, on ? 0 : 2);
            // In map mode the card spans all three columns but is right-aligned at 320 pixels
            // wide. NaN restores automatic width for the normal column layout.
            Grid.SetColumnSpan(detailHost, on ? 3 : 1);
            detailHost.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            detailHost.Width = on ? MapCardWidth : double.NaN;
            detailHost.Margin = on ? new Thickness(0, 10, 10, 10) : new Thickness(0);
            detailHost.Padding = on ? new Thickness(16, 14, 6, 6) : new Thickness(0);
            detailHost.CornerRadius = new CornerRadius(on ? 14 : 0);
            detailHost.Background = on ? B("#EB1C1C1E") : null;
            detailHost.BorderBrush = on ? B("#3A3A3C") : null;
            detailHost.BorderThickness = new Thickness(on ? 1 : 0);
            detailHost.Effect = on ? new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Direction = 270, Opacity = 0.45 } : null;
        }

        /// <summary>
        /// Builds the lowercase search text for a row. Null parts are dropped before joining, so
        /// Lower("Kasa", null, "Alet") gives "kasa alet".
        /// </summary>
        static string Lower(params string[] parts) =>
            string.Join(" ", parts.Where(p => p != null)).ToLower(Tr);

        /// <summary>
        /// Maps one section's data into rows. Tag holds the data object that selection passes to
        /// ShowDetail and that SameTag compares; Search holds the text that ApplyFilter matches.
        /// </summary>
        List<WRow> BuildRows(int sec)
        {
            switch (sec)
            {
                case SecItems:
                    // Sorted by name with a Turkish-culture comparer that ignores case.
                    return w.Items.OrderBy(i => i.Name, StringComparer.Create(Tr, true)).Select(i => new WRow
                    {
                        Title = i.Name,
                        Sub = i.Category + (i.Rarity != null ? " · " + i.Rarity : ""),
                        Value = Price(i.Price), IconName = i.Icon,
                        Accent = Rarity(i.Color), Tag = i,
                        Search = Lower(i.Name, i.En, i.Category, i.Rarity, i.Id)
                    }).ToList();
                case SecWeapons:
                    // Sorted by class and then by name with the default comparer.
                    return w.Weapons.OrderBy(x => x.Class).ThenBy(x => x.Name).Select(x => new WRow
                    {
                        Title = x.Name,
                        Sub = x.Class + (x.Rarity != null ? " · " + x.Rarity : ""),
                        Value = x.Dps.HasValue ? "DPS " + Num(x.Dps) : null,
                        IconName = x.Icon, Accent = Rarity(x.Color), Tag = x,
                        Search = Lower(x.Name, x.Family, x.Class, x.Rarity)
                    }).ToList();
                case SecTree:
                    // Branches keep their data order, and nodes within each branch are ordered by
                    // stage. Planned nodes get a check prefix and the blue accent. The prefix is
                    // not part of Search, so it does not affect matching.
                    return w.Branches.SelectMany(b => b.Nodes.OrderBy(n => n.Stage)).Select(n => new WRow
                    {
                        Title = (plan.Contains(n.Id) ? "✓ " : "") + n.Name,
                        Sub = $"第 {n.Stage} 阶段" + (n.Research > 0 ? " · 研究 " + Wiki.Money(n.Research) : ""),
                        Value = Wiki.Money(n.Price), IconName = n.Icon,
                        Accent = plan.Contains(n.Id) ? Blue : Rarity(n.Color), Tag = n,
                        Search = Lower(n.Name, n.En, n.Branch.Name)
                    }).ToList();
                case SecBarters:
                    return w.Barters.Select(b =>
                    {
                        // A null ItemId is looked up as "" because Dictionary throws on a null
                        // key. An unknown result leaves res null, which gives a transparent
                        // accent.
                        w.ItemById.TryGetValue(b.ItemId ?? "", out var res);
                        return new WRow
                        {
                            Title = b.Name, Sub = b.Npc,
                            Value = b.Inputs.Count + " 项输入",
                            IconName = b.Icon, Tag = b,
                            Accent = Rarity(res?.Color),
                            Search = Lower(b.Name, b.Npc, string.Join(" ", b.Inputs.Select(x => x.Name)))
                        };
                    }).ToList();
                case SecBuildings:
                    return w.Buildings.OrderBy(b => b.Name, StringComparer.Create(Tr, true)).Select(b => new WRow
                    {
                        Title = b.Name, Sub = b.Type,
                        Value = b.ItemIds.Count + " 件物品",
                        IconName = b.ItemIds.Select(id => w.ItemById.TryGetValue(id, out var x) ? x.Icon : null).FirstOrDefault(x => x != null),
                        Tag = b,
                        Search = Lower(b.Name, b.En, b.Type)
                    }).ToList();
                case SecRobberies:
                    // Robberies keep their data order, and the accent comes from the status type.
                    return w.Robberies.Select(r => new WRow
                    {
                        Title = r.Name, Sub = r.Group + (r.Status != null ? " · " + r.Status : ""),
                        IconName = r.Icon, Tag = r,
                        Accent = StatusBrush(r.StatusType),
                        Search = Lower(r.Name, r.Group, r.Place)
                    }).ToList();
                // Steps, money methods and mistakes are concatenated in that order. Each is
                // wrapped in a GuideItem whose Kind is also its chip value. Mistakes are
                // three-string tuples: the number label, the title and the text.
                case SecGuide:
                {
                    var g = w.Guides;
                    return g.Steps.Select(s => new WRow
                    {
                        Title = s.Title, Sub = s.No + " · " + s.Badge,
                        Tag = new GuideItem { Kind = "逐条步骤", Value = s },
                        Accent = B("#FF375F"), Search = Lower(s.Title, s.Badge, s.Text)
                    }).Concat(g.Money.Select(m => new WRow
                    {
                        Title = m.Title, Sub = m.Rank, Value = m.Payout, IconName = m.Icon,
                        Tag = new GuideItem { Kind = "赚钱方法", Value = m },
                        Accent = B("#30D158"), Search = Lower(m.Title, m.Rank, m.How)
                    })).Concat(g.Mistakes.Select(m => new WRow
                    {
                        Title = m.Item2, Sub = "常见错误 " + m.Item1,
                        Tag = new GuideItem { Kind = "常见错误", Value = m },
                        Accent = B("#FF9F0A"), Search = Lower(m.Item2, m.Item3)
                    })).ToList();
                }
                case SecBase:
                    // The icon comes from the first related id that resolves to an item with an
                    // icon, or otherwise to a node with an icon.
                    return w.Guides.Base.Select(a => new WRow
                    {
                        Title = a.Title, Sub = a.Badge,
                        IconName = a.Related.Select(id => w.ItemById.TryGetValue(id, out var it) ? it.Icon
                            : (w.NodeById.TryGetValue(id, out var nd) ? nd.Icon : null)).FirstOrDefault(x => x != null),
                        Tag = a, Accent = B("#AC8E68"),
                        Search = Lower(new[] { a.Title, a.Badge }.Concat(a.Paras).Concat(a.Points).ToArray())
                    }).ToList();
                default:
                    // The default arm serves the devices section, since every other index has its
                    // own case.
                    return w.Guides.Devices.Select(d => new WRow
                    {
                        Title = d.Name, Sub = d.Badge, Value = d.Points + " 点",
                        IconName = d.Icon, Tag = d, Accent = Rarity(d.Color),
                        Search = Lower(d.Name, d.Badge, d.HowToFill)
                    }).ToList();
            }
        }

        /// <summary>
        /// "available" gets one colour, and "closed" and "unavailable" share a second. Any other
        /// value, including null, gets the third.
        /// </summary>
        static Brush StatusBrush(string t) => t switch
        {
            "available" => B("#30D158"),
            "closed" or "unavailable" => B("#FF453A"),
            _ => B("#FF9F0A")
        };

        string ChipOf(WRow r)
        {
            // Barters, devices and articles return null, so those sections get no category chips.
            return r.Tag switch
            {
                WItem i => i.Category, WWeapon x => x.Class, WNode n => n.Branch.Name,
                WBuilding b => b.Type, WRobbery rb => rb.Group,
                GuideItem g => g.Kind, _ => null
            };
        }

        /// <summary>
        /// Rebuilds the radio chips for a list section.
        /// </summary>
        void BuildChips(int sec)
        {
            chips.Children.Clear();
            // By default categories are ordered by how many rows they have, largest first. The
            // tree uses branch order and the guide uses a fixed kind order instead.
            var cats = rows.Select(ChipOf).Where(x => x != null).GroupBy(x => x).OrderByDescending(g => g.Count())
                .Select(g => g.Key).ToList();
            if (sec == SecTree) cats = w.Branches.Select(b => b.Name).ToList();
            if (sec == SecGuide) cats = new List<string> { "逐条步骤", "赚钱方法", "常见错误" };
            // With fewer than two categories the strip is hidden and chip is left as it is.
            if (cats.Count < 2) { chipScroll.Visibility = Visibility.Collapsed; return; }
            chipScroll.Visibility = Visibility.Visible;
            // The group name is unique per section, so radio buttons from an earlier strip can
            // never share a group with the new ones.
            string group = "wikichip" + sec;
            // The tree gets no catch-all chip, which matches Show's rule that exactly one branch
            // is always shown. Elsewhere the catch-all chip carries a null value, meaning no
            // filter.
            if (sec != SecTree) Chip("全部", null);
            foreach (var c in cats) Chip(c, c);

            void Chip(string label, string value)
            {
                var b = new RadioButton
                {
                    Content = label, GroupName = group,
                    Style = (Style)Application.Current.FindResource("Chip"),
                    IsChecked = value == chip
                };
                // Only Checked is handled: radio grouping unchecks the previous chip, and the
                // newly checked one sets the filter.
                b.Checked += (s, e) => { chip = value; ApplyFilter(); };
                chips.Children.Add(b);
            }
        }

        void BuildMapChips()
        {
            // Map chips are independent toggles, with groups first, then a thin separator, then
            // layers. Their starting states are read from mapView, so the strip reflects the map's
            // current state.
            chips.Children.Clear();
            chipScroll.Visibility = Visibility.Visible;
            foreach (var g in w.Map.Groups)
            {
                var c = g.Id; var color = WikiMap.GroupColor.TryGetValue(c, out var col) ? col : "#8E8E93";
                chips.Children.Add(Toggle(g.Name, color, mapView.GroupVisible(c), on => mapView.SetGroup(c, on)));
            }
            chips.Children.Add(new Rectangle { Width = 1, Height = 20, Fill = Sep, Margin = new Thickness(4, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
            foreach (var l in w.Map.Layers)
            {
                var c = l.Id;
                chips.Children.Add(Toggle(l.Name, l.Color, mapView.LayerVisible(c), on => mapView.SetLayer(c, on)));
            }

            // IsChecked is set before the handlers are attached, so building a toggle never calls
            // back into the map.
            CheckBox Toggle(string label, string color, bool on, Action<bool> set)
            {
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = B(color), Margin = new Thickness(0, 1, 7, 0), VerticalAlignment = VerticalAlignment.Center });
                content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
                var b = new CheckBox { Content = content, IsChecked = on, Style = (Style)Application.Current.FindResource("ChipToggle") };
                b.Checked += (s, e) => set(true);
                b.Unchecked += (s, e) => set(false);
                return b;
            }
        }

        void ApplyFilter(object select = null)
        {
            // A row is shown when it matches the chip (or no chip is set) and its Search text
            // contains the trimmed, Turkish-lowercased query. With 12 of 340 rows matching, the
            // subtitle reads "12 / 340" followed by the records suffix; with all rows matching it
            // shows only 340.
            var q = search.Text.Trim().ToLower(Tr);
            var filtered = rows.Where(r => (chip == null || ChipOf(r) == chip) &&
                                           (q.Length == 0 || r.Search.Contains(q))).ToList();
            list.ItemsSource = filtered;
            subtitle.Text = filtered.Count == rows.Count
                ? rows.Count.ToString("N0", Tr) + " 条记录"
                : filtered.Count.ToString("N0", Tr) + " / " + rows.Count.ToString("N0", Tr) + " 条记录";
            if (section == SecTree && plan.Count > 0)
                subtitle.Text += $" · 计划中 {plan.Count} 个节点";
            empty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            WRow pick = null;
            // When a specific object must be shown but the current filters hide it, the filters
            // are lifted. The tree falls back to the object's branch rather than to no chip,
            // because the tree always shows one branch.
            if (select != null)
            {
                pick = filtered.FirstOrDefault(r => SameTag(r.Tag, select));
                if (pick == null)
                {
                    // Выбираемый объект отфильтрован — покажем его всё равно.
                    chip = section == SecTree ? (select as WNode)?.Branch.Name : null;
                    // If the box had text, clearing it raises TextChanged and runs a nested
                    // ApplyFilter with the new chip. The lines that follow still set the list and
                    // the selection afterwards.
                    search.Text = "";
                    list.ItemsSource = filtered = rows.Where(r => chip == null || ChipOf(r) == chip).ToList();
                    // Chip values equal their labels, so the matching radio is found by label. The
                    // catch-all label stands in when chip is null.
                    foreach (var c in chips.Children.OfType<RadioButton>())
                        c.IsChecked = (c.Content as string) == (chip ?? "全部");
                    pick = filtered.FirstOrDefault(r => SameTag(r.Tag, select));
                }
            }
            // Falls back to the first visible row. Setting SelectedItem raises SelectionChanged,
            // which builds the detail page.
            list.SelectedItem = pick ?? filtered.FirstOrDefault();
            if (list.SelectedItem != null)
                list.ScrollIntoView(list.SelectedItem);
            else detail.Content = null;
        }

        /// <summary>
        /// Guide rows keep their data inside a GuideItem, so a select value matches either the tag
        /// itself or the tag's wrapped Value. Both comparisons are by reference.
        /// </summary>
        static bool SameTag(object a, object b) =>
            a == b || (a is GuideItem g && g.Value == b);

        void ShowDetail(object tag)
        {
            // Main-pane pages open their links in the overlay and get main-context buttons. The
            // new page fades in over 180 ms from the top of the scroll area.
            var view = BuildDetail(tag,
                Peek, main: true);
            detail.Content = view;
            detail.ScrollToTop();
            view.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }

        // ----------------------------------------------------------------- link-aware: peek & pip

        /// <summary>open — как перейти к упомянутому объекту (в основное окно одной
        /// кнопкой «перейти», во всплывающем просмотре ведёт по цепочке дальше).</summary>
        public StackPanel BuildDetail(object tag, Action<object> open, bool main = false)
        {
            // The three shared fields are saved and restored in finally, even when a builder
            // throws. The main pane, the overlay and outside callers can then each build pages
            // without leaking their link target or context into the others. A GuideItem is
            // unwrapped so builders see the step, money entry or mistake tuple.
            var saved = (linkOpen, mainContext, subject);
            linkOpen = open; mainContext = main;
            this.subject = tag is GuideItem gi ? gi.Value : tag;
            var sp = new StackPanel { Margin = new Thickness(0, 0, 10, 10) };
            try
            {
                switch (subject)
                {
                    case WItem i: ItemDetail(sp, i); break;
                    case WWeapon x: WeaponDetail(sp, x); break;
                    case WNode n: NodeDetail(sp, n); break;
                    case WBarter b: BarterDetail(sp, b); break;
                    case WBuilding b: BuildingDetail(sp, b); break;
                    case WRobbery r: RobberyDetail(sp, r); break;
                    case WPoi p: PoiDetail(sp, p); break;
                    case WObj o: ObjDetail(sp, o); break;
                    case WDevice d: DeviceDetail(sp, d); break;
                    case WArticle a: ArticleDetail(sp, a); break;
                    // Steps, money entries and mistake tuples have no case of their own and are
                    // all handled by GuideDetail.
                    default: GuideDetail(sp, subject); break;
                }
            }
            finally
            {
                (linkOpen, mainContext, subject) = saved;
            }
            return sp;
        }

        /// <summary>Наведение обычное; внутри всплывающего окна — в него же.</summary>
        Action Ref(object target)
        {
            // A null target gives a null action, which Card treats as a row that is not clickable.
            // linkOpen is copied now, so a link built inside an overlay page keeps opening in the
            // overlay after BuildDetail has restored the field.
            if (target == null) return null;
            var open = linkOpen;
            return () => open(target);
        }

        /// <summary>
        /// The short kind label shown in the overlay header, in link tooltips and as the value in
        /// related-item rows. Anything unmatched counts as a guide entry.
        /// </summary>
        public static string KindLabel(object o) => o switch
        {
            WItem => "物品", WWeapon => "武器", WNode => "LARRY 进货", WBarter => "TAKAS",
            WBuilding => "建筑", WRobbery => "SOYGUN", WPoi => "地图 · 建筑 / 地点",
            WObj => "地图 · 搜刮点", WDevice => "累计型设备", WMoney => "赚钱方法",
            WArticle => "地产与基地", _ => "新手开局指南"
        };

        /// <summary>
        /// A mistake tuple's title is Item2. Unknown objects get a fixed fallback label.
        /// </summary>
        public static string TitleOf(object o) => o switch
        {
            WItem i => i.Name, WWeapon x => x.Name, WNode n => n.Name, WBarter b => b.Name,
            WBuilding b => b.Name, WRobbery r => r.Name, WPoi p => p.Name, WObj o2 => o2.Name,
            WDevice d => d.Name, WStep s => s.Title, WMoney m => m.Title,
            WArticle a => a.Title, ValueTuple<string, string, string> t => t.Item2, _ => "Rehber"
        };

        // ----------------------------------------------------------------- peek (transient preview)

        Border IconButton(string glyph, string tip, Action click)
        {
            // Every header tool and separate-window button uses this 28-pixel glyph button. The
            // click is marked handled so the mouse-up does not bubble to an enclosing clickable
            // element.
            var b = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(7),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = tip,
                Margin = new Thickness(2, 0, 0, 0),
                Child = new TextBlock
                {
                    Text = glyph, FontFamily = Icons, FontSize = 12, Foreground = Label,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            b.MouseEnter += (s, e) => b.Background = B("#26FFFFFF");
            b.MouseLeave += (s, e) => b.Background = Brushes.Transparent;
            b.MouseLeftButtonUp += (s, e) => { click(); e.Handled = true; };
            return b;
        }

        /// <summary>Показать объект в выдвижном просмотре. Переход по упоминанию
        /// меняет содержимое на месте, а <see cref="peekHistory"/> остаётся для
        /// кнопки «назад».</summary>
        public void Peek(object target)
        {
            // When the overlay is already open, following a link to a different object pushes the
            // current one for back navigation. Re-peeking the same object only re-renders it.
            // Opening from closed starts with an empty history.
            if (target == null) return;
            bool wasOpen = peek.Visibility == Visibility.Visible;
            if (wasOpen)
            {
                if (peekCurrent != null && peekCurrent != target)
                    peekHistory.Push(peekCurrent);
            }
            else peekHistory.Clear();
            RenderPeek(target);
            // Анимацию уже открытого просмотра не перезапускаем: при каждом
            // переходе панель возвращалась бы к начальному состоянию.
            if (!wasOpen)
            {
                peek.Visibility = Visibility.Visible;
                var slide = new TranslateTransform(-40, 0);
                peek.RenderTransform = slide;
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                slide.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(-40, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
                peek.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            }
        }

        /// <summary>
        /// The back button is shown only when there is history. Overlay pages are built outside the
        /// main context and open their links back into the overlay, forming a chain.
        /// </summary>
        void RenderPeek(object target)
        {
            peekCurrent = target;
            peekTitle.Text = KindLabel(target);
            peekBack.Visibility = peekHistory.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            peekBody.Content = BuildDetail(target, Peek, main: false);
            peekBody.ScrollToTop();
        }

        void PeekBack()
        {
            // Going back pops without pushing, so the history only shrinks on the way back.
            if (peekHistory.Count > 0) RenderPeek(peekHistory.Pop());
        }

        public void ClosePeek()
        {
            // Calling this while the overlay is hidden does nothing. The overlay stays visible
            // during the 150 ms fade, and its content, current object and history are cleared only
            // when the fade completes.
            if (peek.Visibility != Visibility.Visible) return;
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
            fade.Completed += (s, e) =>
            {
                peek.Visibility = Visibility.Collapsed; peekBody.Content = null; peekCurrent = null;
                peekHistory.Clear();
            };
            peek.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>Перейти на страницу объекта (и закрыть просмотр).</summary>
        public void GoToPage(object o)
        {
            // Maps an object's type to its section and selects it there. Map objects clear the map
            // filters before revealing so that the target is not hidden. Steps and money open the
            // guide with a selection, while anything else opens the guide without one.
            ClosePeek();
            switch (o)
            {
                case WItem: Show(SecItems, o); break;
                case WWeapon: Show(SecWeapons, o); break;
                case WNode: Show(SecTree, o); break;
                case WBarter: Show(SecBarters, o); break;
                case WBuilding: Show(SecBuildings, o); break;
                case WRobbery: Show(SecRobberies, o); break;
                case WPoi or WObj:
                    Show(SecMap); mapView.ClearFilters(); mapView.Reveal(o); break;
                case WDevice: Show(SecDevices, o); break;
                case WStep or WMoney: Show(SecGuide, o); break;
                case WArticle: Show(SecBase, o); break;
                default: Show(SecGuide); break;
            }
        }

        /// <summary>
        /// Returns a wrapping TextBlock in which every mention found by Links.Find becomes a
        /// hyperlink. Text from pos up to each match is added as a plain run. For "Use X and Y"
        /// with only Y matched, the result is a run "Use X and " followed by a link on "Y".
        /// Mentions of the page's own subject are skipped without advancing pos, so they stay
        /// inside the next plain run.
        /// </summary>
        TextBlock Rich(string text, double size, Brush fg, double lineHeight = double.NaN)
        {
            var tb = new TextBlock { FontSize = size, Foreground = fg, TextWrapping = TextWrapping.Wrap };
            if (!double.IsNaN(lineHeight)) tb.LineHeight = lineHeight;
            if (string.IsNullOrEmpty(text)) return tb;
            int pos = 0;
            foreach (var (start, len, target) in Links.Find(text))
            {
                if (target == subject) continue;
                if (start > pos) tb.Inlines.Add(new Run(text.Substring(pos, start - pos)));
                var run = new Run(text.Substring(start, len));
                var link = new Hyperlink(run)
                {
                    Foreground = B("#64D2FF"), TextDecorations = null,
                    Cursor = Cursors.Hand, ToolTip = KindLabel(target).ToLower(Tr) + " · 点击"
                };
                // linkOpen is copied now, because BuildDetail restores the field once this page is
                // built.
                var go = linkOpen;
                link.Click += (s, e) => go(target);
                link.MouseEnter += (s, e) => link.TextDecorations = TextDecorations.Underline;
                link.MouseLeave += (s, e) => link.TextDecorations = null;
                tb.Inlines.Add(link);
                pos = start + len;
            }
            if (pos < text.Length) tb.Inlines.Add(new Run(text.Substring(pos)));
            return tb;
        }

        /// <summary>
        /// Up to two decimals in Turkish format, so 12.5 shows as "12,5". A missing value shows a
        /// dash.
        /// </summary>
        static string Num(double? v) => v.HasValue ? v.Value.ToString("0.##", Tr) : "—";
        /// <summary>
        /// Null, zero or negative prices give null, which Tiles drops and Card rows leave blank.
        /// </summary>
        static string Price(long? v) => v > 0 ? Wiki.Money(v) : null;

        /// <summary>
        /// Adds the header of a detail page: an 84-pixel tile, the name, an optional
        /// second-language name, rarity and kind pills, and, in the main context, a button that
        /// opens the page in a separate window.
        /// </summary>
        void Hero(StackPanel sp, string icon, string name, string en, string rarity, string color,
                  string kind, string glyph = null, string glyphColor = null)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            var src = Wiki.Icon(icon);
            // With no resolvable icon, the tile shows the glyph in the icon font on glyphColor;
            // with no glyph either, it shows the first letter of the name on the default surface.
            FrameworkElement content = src == null
                ? new TextBlock
                {
                    Text = glyph ?? (string.IsNullOrEmpty(name) ? "" : name.Substring(0, 1)),
                    FontFamily = glyph != null ? Icons : Display,
                    FontSize = glyph != null ? 34 : 36,
                    FontWeight = FontWeights.Bold,
                    Foreground = glyph != null ? Brushes.White : Secondary,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
                : new Image { Source = src, Margin = new Thickness(10), Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(content, BitmapScalingMode.HighQuality);
            var tile = new Border
            {
                Width = 84, Height = 84, CornerRadius = new CornerRadius(19),
                Background = glyphColor != null ? B(glyphColor) : B("#2C2C2E"),
                BorderBrush = Rarity(color), BorderThickness = new Thickness(color != null ? 1.5 : 0),
                Child = content
            };
            // A rarity colour adds a 1.5-pixel border and a soft same-coloured glow with no
            // offset.
            if (color != null)
                tile.Effect = new DropShadowEffect
                    { Color = C(color), BlurRadius = 26, ShadowDepth = 0, Opacity = 0.35 };
            grid.Children.Add(tile);

            var text = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = name, FontFamily = Display, FontSize = 22, FontWeight = FontWeights.Bold,
                Foreground = Label, TextWrapping = TextWrapping.Wrap
            });
            // The second-language name is shown only when it differs from the main name ignoring
            // case.
            if (!string.IsNullOrEmpty(en) && !string.Equals(en, name, StringComparison.OrdinalIgnoreCase))
                text.Children.Add(new TextBlock
                {
                    Text = en, FontSize = 13, Foreground = Secondary, Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            var tags = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            if (rarity != null) tags.Children.Add(Pill(rarity, color));
            if (kind != null) tags.Children.Add(Pill(kind, null));
            if (tags.Children.Count > 0) text.Children.Add(tags);
            Grid.SetColumn(text, 1); grid.Children.Add(text);

            // В отдельном окне уже нечего разворачивать.
            if (mainContext && subject != null)
            {
                // The separate-window button needs an extra auto-width column to the right of the
                // text.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var target = subject;
                var pip = IconButton("\uE8A7", "在独立窗口打开（悬浮在游戏上方）",
                    () => PipWindow.Open(this, target));
                pip.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumn(pip, 2);
                grid.Children.Add(pip);
            }
            sp.Children.Add(grid);
        }

        static Border Pill(string text, string color)
        {
            // The background is the colour at alpha 46 of 255, about 18 percent opaque, behind
            // text in the full colour. Without a colour, both use neutral grays.
            var c = color != null ? C(color) : C("#98989F");
            return new Border
            {
                CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 2, 9, 3),
                Margin = new Thickness(0, 0, 6, 4),
                Background = new SolidColorBrush(Color.FromArgb(46, c.R, c.G, c.B)),
                Child = new TextBlock
                {
                    Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(color != null ? c : C("#D1D1D6")),
                    TextWrapping = TextWrapping.Wrap
                }
            };
        }

        void Para(StackPanel sp, string text, double top = 16)
        {
            // Blank text adds nothing, so callers can pass optional fields directly. top sets the
            // gap above the paragraph.
            if (string.IsNullOrWhiteSpace(text)) return;
            var tb = Rich(text, 14, B("#D1D1D6"), 21);
            tb.Margin = new Thickness(0, top, 0, 0);
            sp.Children.Add(tb);
        }

        /// <summary>
        /// Section headings are uppercased with Turkish rules.
        /// </summary>
        void Header(StackPanel sp, string text) => sp.Children.Add(new TextBlock
        {
            Text = text.ToUpper(Tr), FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = Secondary, Margin = new Thickness(4, 22, 0, 7)
        });

        static void Tiles(StackPanel sp, IEnumerable<(string Label, string Value)> items, int columns = 4)
        {
            // Entries with null values are dropped, which lets callers list every stat and have
            // the missing ones disappear. The column count is capped by the number of entries, so
            // two values in a four-column request give two columns.
            var list = items.Where(x => x.Value != null).ToList();
            if (list.Count == 0) return;
            var grid = new UniformGrid { Columns = Math.Min(columns, list.Count), Margin = new Thickness(0, 18, 0, 0) };
            foreach (var (label, value) in list)
            {
                var s = new StackPanel();
                // DownOnly lets the Viewbox shrink a long value to fit 26 pixels of height but
                // never enlarge a short one.
                s.Children.Add(new Viewbox
                {
                    Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                    HorizontalAlignment = HorizontalAlignment.Left, Height = 26,
                    Child = new TextBlock
                    {
                        Text = value, FontFamily = Display, FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Label
                    }
                });
                s.Children.Add(new TextBlock
                {
                    Text = label, FontSize = 11.5, Foreground = Secondary,
                    Margin = new Thickness(0, 1, 0, 0), TextWrapping = TextWrapping.Wrap
                });
                grid.Children.Add(new Border
                {
                    Background = Surface, CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(13, 10, 10, 11), Margin = new Thickness(0, 0, 8, 8), Child = s
                });
            }
            sp.Children.Add(grid);
        }

        /// <summary>
        /// Renders rows of (icon, label, value, click) inside one rounded card. An empty sequence
        /// adds nothing.
        /// </summary>
        void Card(StackPanel sp, IEnumerable<(string Icon, string Label, string Value, Action Click)> items, bool numbered = false)
        {
            var list = items.ToList();
            if (list.Count == 0) return;
            var stack = new StackPanel();
            for (int i = 0; i < list.Count; i++)
            {
                var (icon, label, value, click) = list[i];
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                FrameworkElement lead;
                // The leading element is a numbered badge when numbered is set, an icon when one
                // is given, or a small dot otherwise.
                if (numbered)
                    lead = new Border
                    {
                        Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                        Background = Blue, VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 1, 0, 0),
                        Child = new TextBlock
                        {
                            Text = (i + 1).ToString(), FontSize = 12, FontWeight = FontWeights.SemiBold,
                            Foreground = Brushes.White,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    };
                else if (icon != null)
                    lead = new Border
                    {
                        Width = 32, Height = 32, CornerRadius = new CornerRadius(7),
                        Background = B("#3A3A3C"),
                        Child = new Image { Source = Wiki.Icon(icon), Margin = new Thickness(2) }
                    };
                else
                    lead = new Ellipse
                    {
                        Width = 6, Height = 6, Fill = Blue, VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(4, 8, 4, 0)
                    };
                row.Children.Add(lead);

                // Clickable rows use plain text so that inline hyperlinks do not compete with the
                // row's own click. Other rows go through Rich and get links to the mentions they
                // contain.
                var body = click != null
                    ? new TextBlock { Text = label, FontSize = 13.5, LineHeight = 19, Foreground = Label,
                        TextWrapping = TextWrapping.Wrap }
                    : Rich(label, 13.5, Label, 19);
                body.Margin = new Thickness(12, 0, 8, 0);
                body.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(body, 1); row.Children.Add(body);

                var tail = new StackPanel
                {
                    Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center
                };
                if (value != null)
                    tail.Children.Add(new TextBlock { Text = value, FontSize = 13, Foreground = Secondary });
                // A trailing chevron marks rows that can be clicked.
                if (click != null)
                    tail.Children.Add(new TextBlock
                    {
                        Text = "\uE76C", FontFamily = Icons, FontSize = 11, Foreground = B("#6C6C70"),
                        Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center
                    });
                Grid.SetColumn(tail, 2); row.Children.Add(tail);

                var cell = new Border { Padding = new Thickness(14, 10, 14, 10), Background = Brushes.Transparent, Child = row };
                if (click != null)
                {
                    cell.Cursor = Cursors.Hand;
                    cell.MouseEnter += (s, e) => cell.Background = B("#14FFFFFF");
                    cell.MouseLeave += (s, e) => cell.Background = Brushes.Transparent;
                    cell.MouseLeftButtonUp += (s, e) => click();
                }
                stack.Children.Add(cell);
                // Separators go between rows only, never after the last one. Their indent of 58 or
                // 32 pixels lines up with the text after a badge or icon or after a dot.
                if (i < list.Count - 1)
                    stack.Children.Add(new Rectangle
                    {
                        Height = 1, Fill = Sep,
                        Margin = new Thickness(numbered || icon != null ? 58 : 32, 0, 0, 0)
                    });
            }
            sp.Children.Add(new Border
            {
                Background = Surface, CornerRadius = new CornerRadius(12), Child = stack,
                ClipToBounds = true
            });
        }

        static void Buttons(StackPanel sp, params (string Text, bool Primary, Action Click)[] buttons)
        {
            var wrap = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
            // Entries with null text are skipped, so callers can switch a button off with a
            // conditional label. The wrap panel is still added when every entry is skipped.
            foreach (var (text, primary, click) in buttons.Where(b => b.Text != null))
            {
                var b = new Button
                {
                    Content = text, Height = 32, Margin = new Thickness(0, 0, 8, 8),
                    Style = (Style)Application.Current.FindResource(primary ? "PrimaryButton" : "SecondaryButton")
                };
                b.Click += (s, e) => click();
                wrap.Children.Add(b);
            }
            sp.Children.Add(wrap);
        }

        /// <summary>
        /// Returns null when the id is null or unknown, which makes the resulting Card row not
        /// clickable.
        /// </summary>
        Action OpenItem(string id) => id == null || !w.ItemById.TryGetValue(id, out var it) ? null : Ref(it);
        Action OpenNode(string id) => id == null || !w.NodeById.TryGetValue(id, out var n) ? null : Ref(n);

        /// <summary>
        /// Unknown ids are shown as the raw id instead of a name.
        /// </summary>
        string ItemName(string id) => id == null || !w.ItemById.TryGetValue(id, out var i) ? id : i.Name;
        string ItemIcon(string id) => id == null || !w.ItemById.TryGetValue(id, out var i) ? null : i.Icon;

        /// <summary>
        /// Turns loot and ingredient references into Card rows. A missing reference icon is filled
        /// in from the item, and value formats the right-hand column when given.
        /// </summary>
        IEnumerable<(string, string, string, Action)> RefRows(IEnumerable<WRef> refs,
            Func<WRef, string> value = null) =>
            refs.Select(r => (r.Icon ?? ItemIcon(r.ItemId), r.Name, value?.Invoke(r), OpenItem(r.ItemId)));

        int MapCount(string itemId)
        {
            if (w.Map == null) return 0;
            // Each object or place counts once, however many of its loot entries name the item.
            return w.Map.Objects.Count(o => o.Loot.Any(l => l.Id == itemId)) +
                   w.Map.Pois.Count(p => p.Loot.Any(l => l.Id == itemId));
        }

        internal void ScrollDetail(double y) => detail.ScrollToVerticalOffset(y);
        internal void ShowItemOnMap(string itemId)
        {
            ShowOnMap(m => m.SetItemFilter(itemId));
        }
        internal void PlanStarterPack()
        {
            // Adds every starter node with its prerequisites, then shows the tree with the first
            // starter id that resolves to a node. When none resolves, select is null and the tree
            // opens on its default branch.
            if (w.Guides == null) return;
            foreach (var id in w.Guides.StarterPack) AddWithPrereqs(id);
            Show(SecTree, w.Guides.StarterPack
                .Select(id => w.NodeById.TryGetValue(id, out var n) ? n : null)
                .FirstOrDefault(n => n != null));
        }

        /// <summary>Перейти к карте, применив фильтр и показав обзор.</summary>
        void ShowOnMap(Action<WikiMap> apply)
        {
            // The order is needed: Show creates the map and sets map mode, the filter is applied,
            // the view fits the visible points, and the overview replaces whatever Show put in the
            // card.
            Show(SecMap);
            apply(mapView);
            mapView.FitToVisible();
            ShowMapSummary();
        }

        /// <summary>Обзор карты: область, фильтры и легенда вместо детали выбранного
        /// места.</summary>
        void ShowMapSummary()
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 10, 10) };
            Hero(sp, null, "Looty Bay", "交互式城市地图", null, null, "4 个区域", "\uE707", "#0A84FF");
            // Only one filter is reported, checked in the order item, kind, building. A kind label
            // is taken from the first place of that kind, or is the raw kind when no place has it.
            string filter = mapView.ItemFilter != null ? "物品：" + ItemName(mapView.ItemFilter)
                          : mapView.KindFilter is { } k ? "类型：" + (w.Map.Pois.FirstOrDefault(p => p.Kind == k)?.KindName ?? k)
                          : mapView.BuildingFilter is { } bu ? "建筑：" + bu : null;
            if (filter != null)
            {
                Header(sp, "启用中的过滤");
                // The remove row clears every map filter and redraws this overview.
                Card(sp, new[] { ((string)null, filter, "移除", (Action)(() => { mapView.ClearFilters(); ShowMapSummary(); })) });
            }
            Buttons(sp, ("在独立窗口打开地图", false, (Action)(() => PipWindow.OpenMap(this, w.Map, w))));
            Para(sp, "按住鼠标拖动平移，滚轮缩放。点击建筑或地点会在右侧显示详情。上方按钮可开关图层；927 个搜刮点（保险箱、柜子、货架、充电点…）默认关闭。");
            Header(sp, "区域");
            // Each district tuple holds a name and a centre; clicking a row centres the map there
            // at zoom 0.6.
            Card(sp, w.Map.Districts.Select(d => ((string)null, d.Item1, (string)null,
                (Action)(() => mapView.CenterOn(d.Item2, d.Item3, 0.6)))));
            Header(sp, "重要地点");
            // Group rows show how many places belong to each group and cannot be clicked.
            Card(sp, w.Map.Groups.Select(g => ((string)null, g.Name,
                w.Map.Pois.Count(p => p.Group == g.Id).ToString(), (Action)null)));
            detail.Content = sp;
            detail.ScrollToTop();
        }

        // ----------------------------------------------------------------- map locations

        void PoiDetail(StackPanel sp, WPoi p)
        {
            // The glyph tile uses the group's colour, or gray when the group is null or has no
            // entry.
            Hero(sp, null, p.Name, p.En, null, null, p.KindName,
                WikiMap.Glyph(p), WikiMap.GroupColor.TryGetValue(p.Group ?? "", out var c) ? c : "#8E8E93");
            if (p.Special != null)
                sp.Children.Add(new WrapPanel { Margin = new Thickness(0, 12, 0, 0), Children = { Pill(p.Special, "#FF9F0A") } });
            Para(sp, p.Desc, 14);

            // Objects belong to a place when their building name equals the place's name exactly.
            var inside = w.Map.Objects.Where(o => o.Building == p.Name).ToList();
            if (inside.Count > 0 && mainContext)
            {
                var layerName = w.Map.Layers.ToDictionary(l => l.Id, l => l.Name);
                // Up to four layers are shown, those with the most objects in this place, two per
                // row. Layer ids without a known name, including null, are shown raw.
                Tiles(sp, inside.GroupBy(o => o.Layer).OrderByDescending(g => g.Count()).Take(4)
                    .Select(g => (layerName.TryGetValue(g.Key ?? "", out var n) ? n : g.Key, g.Count().ToString())), 2);
                Buttons(sp, ($"显示建筑内 {inside.Count} 个地点", true,
                    (Action)(() => { mapView.SetBuildingFilter(p.Name); mapView.CenterOn(p.X, p.Y, 0.9); ShowMapSummary(); })));
            }
            if (p.Loot.Count > 0)
            {
                Header(sp, "会刷出的贵重物品");
                Card(sp, RefRows(p.Loot));
            }
            if (p.Refills.Count > 0)
            {
                Header(sp, "设备充电点");
                Card(sp, RefRows(p.Refills, r => r.Count + " 点"));
            }
            foreach (var k in p.Keys)
            {
                Header(sp, k.Name ?? "Anahtar");
                if (k.Opens != null) Para(sp, k.Opens, 0);
                // Container counts of zero are dropped, so only the container kinds this key
                // actually opens are shown.
                Tiles(sp, new[]
                {
                    ("钢制保险箱", k.Safes > 0 ? k.Safes.ToString() : null),
                    ("Dolap", k.Cabinets > 0 ? k.Cabinets.ToString() : null),
                    ("Kutu", k.Boxes > 0 ? k.Boxes.ToString() : null),
                    ("Bilgisayar", k.Computers > 0 ? k.Computers.ToString() : null)
                }, 4);
                // Either tool may be missing; only the ones present are listed with their
                // quantities.
                var opens = new[] { k.Drill, k.Usb }.Where(x => x != null).ToList();
                if (opens.Count > 0) Card(sp, RefRows(opens, r => "× " + r.Count));
                if (k.Inside.Count > 0)
                {
                    Header(sp, "上锁房间内");
                    Card(sp, RefRows(k.Inside));
                }
            }
            foreach (var j in p.Jobs)
            {
                Header(sp, j.Name ?? "特殊任务");
                if (j.Need.Count > 0) Card(sp, RefRows(j.Need, _ => "gerekli"));
                // The spacer keeps the reward card from touching the requirement card above it.
                if (j.Result != null) { sp.Children.Add(new Border { Height = 8 }); Card(sp, RefRows(new[] { j.Result }, _ => "奖励")); }
                if (j.Steps.Count > 0)
                {
                    sp.Children.Add(new Border { Height = 8 });
                    Card(sp, j.Steps.Select(s => ((string)null, s, (string)null, (Action)null)), numbered: true);
                }
                Para(sp, j.Note, 10);
            }
        }

        void ObjDetail(StackPanel sp, WObj o)
        {
            var layer = w.Map.Layers.FirstOrDefault(l => l.Id == o.Layer);
            // The icon comes from the first loot item that has one. The map glyph on the layer
            // colour is used when none does.
            Hero(sp, o.Loot.Select(l => ItemIcon(l.Id)).FirstOrDefault(x => x != null), o.Name, null,
                layer?.Name, layer?.Color, null, "\uE707", layer?.Color);
            var poi = w.Map.Pois.FirstOrDefault(p => p.Name == o.Building);
            Header(sp, "Konum");
            Card(sp, new[]
            {
                (null as string, string.IsNullOrEmpty(o.Building) ? "室外区域" : o.Building, null as string, Ref(poi)),
                (null as string, o.Region ?? "—", null as string, (Action)null)
            });
            if (o.Loot.Count > 0)
            {
                Header(sp, "会刷出的物品");
                Card(sp, o.Loot.Select(l => (ItemIcon(l.Id), ItemName(l.Id),
                    l.Max > 0 ? l.Min == l.Max ? $"× {l.Max}" : $"× {l.Min}–{l.Max}" : null, OpenItem(l.Id))));
            }
        }

        // ----------------------------------------------------------------- detail templates (item / node / barter / building / robbery)

        void ItemDetail(StackPanel sp, WItem i)
        {
            // Sections appear only when their data exists: price tiles, a map button, fence
            // prices, sources, planner node, device, barters, mentions, other ranks and buildings.
            Hero(sp, i.Icon, i.Name, i.En, i.Rarity, i.Color, i.Category);
            Para(sp, i.Desc, 18);
            var tiles = new List<(string, string)> { ("Fiyat", Price(i.Price)) };
            if (i.Fence.Count > 0)
            {
                // Fence entries are (rank, price) tuples. The lowest and highest prices become
                // tiles, and the per-rank list below appears only when there is more than one
                // rank.
                tiles.Add(("当铺最低", Price(i.Fence.Min(f => f.Item2))));
                tiles.Add(("当铺最高价", Price(i.Fence.Max(f => f.Item2))));
            }
            Tiles(sp, tiles, 3);

            int onMap = MapCount(i.Id);
            if (onMap > 0 && mainContext)
            {
                Buttons(sp, ($"在地图上显示（{onMap} 个点）", true,
                    (Action)(() => ShowOnMap(m => m.SetItemFilter(i.Id)))));
            }

            if (i.Fence.Count > 1)
            {
                Header(sp, "当铺价格（按品级）");
                Card(sp, i.Fence.Select(f => ((string)null, f.Item1 + "阶", Wiki.Money(f.Item2), (Action)null)));
            }
            if (i.Where.Count > 0)
            {
                Header(sp, "哪里能找到");
                Card(sp, i.Where.Select(x => ((string)null, x, (string)null, (Action)null)));
            }
            // Acquisition lines already listed as sources are not repeated.
            var other = i.Obtain.Where(o => !i.Where.Contains(o)).ToList();
            if (other.Count > 0)
            {
                Header(sp, "获取方式");
                Card(sp, other.Select(x => ((string)null, x, (string)null, (Action)null)));
            }
            if (w.NodeById.TryGetValue(i.Id, out var node))
            {
                Header(sp, "在 Larry 进货里");
                Card(sp, new[] { (node.Icon, node.Branch.Name + " · " + node.Stage + " 阶段",
                    Wiki.Money(node.Research), OpenNode(node.Id)) });
            }
            if (w.Guides?.Devices.FirstOrDefault(d => d.Id == i.Id) is { } device)
            {
                Header(sp, "累计型设备");
                Card(sp, new[] { (device.Icon, device.Name, device.Points + " 点", Ref(device)) });
            }
            // Covers barters that produce the item and barters that consume it, and labels the two
            // cases differently.
            var takas = w.Barters.Where(b => b.ItemId == i.Id || b.Inputs.Any(x => x.ItemId == i.Id)).ToList();
            if (takas.Count > 0)
            {
                Header(sp, "Takaslar");
                Card(sp, takas.Select(b => (b.Icon,
                    b.ItemId == i.Id ? "获取：" + InputsText(b) : "作为原料 → " + b.Name + " (" + InputsText(b) + ")",
                    (string)null, Ref(b))));
            }
            // Где предмет упоминается, кроме обменов.
            var used = Links.MentionedBy(i).Where(o => !(o is WBarter)).ToList();
            // Barters are excluded because they already have their own section. The rest are
            // ordered robberies, then places, then devices, then everything else, capped at 14.
            if (used.Count > 0)
            {
                Header(sp, "在哪里使用");
                Card(sp, used.OrderBy(o => o is WRobbery ? 0 : o is WPoi ? 1 : o is WDevice ? 2 : 3).Take(14)
                    .Select(o => (IconOf(o), TitleOf(o), UseLabel(o), Ref(o))));
            }
            // Strips a trailing full-width-parenthesised rank suffix. Other items whose names
            // start with the bare name followed by the same opening parenthesis are listed as
            // sibling ranks, ordered by id.
            var baseName = System.Text.RegularExpressions.Regex.Replace(i.Name, @"\s*（\d+ 阶）$", "");
            if (baseName != i.Name)
            {
                var ranks = w.Items.Where(o => o != i && o.Name.StartsWith(baseName + "（")).OrderBy(o => o.Id).ToList();
                if (ranks.Count > 0)
                {
                    Header(sp, "其他品级");
                    Card(sp, ranks.Select(o => (o.Icon, o.Name, o.Rarity, Ref(o))));
                }
            }
            var buildings = w.Buildings.Where(b => b.ItemIds.Contains(i.Id)).ToList();
            if (buildings.Count > 0)
            {
                // The header reports the full count even though only the first 12 buildings are
                // listed.
                Header(sp, $"所在建筑（{buildings.Count}）");
                Card(sp, buildings.Take(12).Select(b => ((string)null, b.Name, b.Type, Ref(b))));
            }
        }

        void WeaponDetail(StackPanel sp, WWeapon x)
        {
            Hero(sp, x.Icon, x.Name, null, x.Rarity, x.Color, x.Class);
            // Num turns a missing number into a dash, so the first five tiles always appear. The
            // timing, range and price tiles become null when their value is missing and are
            // dropped.
            Tiles(sp, new[]
            {
                ("Hasar", Num(x.Damage)), ("Kafaya", Num(x.Head)),
                ("射速/分", Num(x.Rpm)), ("DPS", Num(x.Dps)),
                ("弹匣", Num(x.Mag)), ("Menzil", x.Range.HasValue ? Num(x.Range) + " m" : null),
                ("换弹时间", x.Reload.HasValue ? Num(x.Reload) + " sn" : null),
                ("快速换弹", x.FastReload.HasValue ? Num(x.FastReload) + " sn" : null),
                ("瞄准时间", x.Aim.HasValue ? Num(x.Aim) + " sn" : null),
                ("掏枪时间", x.Draw.HasValue ? Num(x.Draw) + " sn" : null),
                ("Fiyat", Price(x.Price))
            }, 3);
            if (x.FireMode != null)
            {
                Header(sp, "射击模式");
                Card(sp, new[] { (null as string, x.FireMode, null as string, (Action)null) });
            }
            if (x.Where.Count > 0)
            {
                Header(sp, "哪里能买到");
                Card(sp, x.Where.Select(s => ((string)null, s, (string)null, (Action)null)));
            }
            // Lists every other weapon with the same Family value.
            var family = w.Weapons.Where(o => o.Family == x.Family && o != x).ToList();
            if (family.Count > 0)
            {
                Header(sp, x.Family + " 家族");
                Card(sp, family.Select(o => (o.Icon, o.Name, o.Dps.HasValue ? "DPS " + Num(o.Dps) : null, Ref(o))));
            }
            if (w.NodeById.TryGetValue(x.Id, out var node))
            {
                Header(sp, "在 Larry 进货里");
                Card(sp, new[] { (node.Icon, node.Branch.Name + " · " + node.Stage + " 阶段",
                    Wiki.Money(node.Research), OpenNode(node.Id)) });
            }
        }

        /// <summary>Добавить узел лавки и все его зависимости.</summary>
        void AddWithPrereqs(string id)
        {
            // Iterative depth-first walk over Requires. Add returns false for ids already in the
            // plan, so shared prerequisites and cycles stop the walk. Unknown ids are still added
            // but not expanded; PlanCard ignores them.
            var stack = new Stack<string>();
            stack.Push(id);
            while (stack.Count > 0)
            {
                var cur = stack.Pop();
                if (!plan.Add(cur)) continue;
                if (w.NodeById.TryGetValue(cur, out var n))
                    foreach (var req in n.Requires) stack.Push(req);
            }
        }

        void RefreshTree(WNode select)
        {
            // Rows are rebuilt as new WRow objects. Reselecting the node therefore changes
            // SelectedItem and rebuilds its detail, including the plan button's label.
            rows = BuildRows(SecTree);
            ApplyFilter(select);
        }

        /// <summary>Карточка планировщика: итоги и кнопки действий.</summary>
        void PlanCard(StackPanel sp, WNode current)
        {
            // Only planned ids that resolve to nodes are counted.
            var nodes = plan.Select(id => w.NodeById.TryGetValue(id, out var n) ? n : null)
                .Where(n => n != null).ToList();
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = "进货计划器", FontSize = 11.5,
                FontWeight = FontWeights.SemiBold, Foreground = B("#64D2FF") });
            if (nodes.Count == 0)
                info.Children.Add(new TextBlock
                {
                    Text = "把想解锁的节点加入计划，自动累计研究与购买费用，所需前置节点会自动加入。",
                    FontSize = 12.5, Foreground = B("#C7C7CC"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 5, 0, 0)
                });
            else
            {
                var sums = new UniformGrid { Columns = 4, Margin = new Thickness(0, 8, 0, 0) };
                // Research and purchase costs are summed with null counted as zero, while duration
                // is the longest single node rather than a sum. Plans of 100 and 250 research sum
                // to 350.
                foreach (var (label, value) in new (string, string)[]
                {
                    ("节点", nodes.Count.ToString()),
                    ("研究", Wiki.Money(nodes.Sum(n => n.Research ?? 0))),
                    ("购买", Wiki.Money(nodes.Sum(n => n.Price ?? 0))),
                    ("最长", nodes.Max(n => n.Years) > 0 ? nodes.Max(n => n.Years) + " 年" : "—"),
                })
                {
                    var c = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
                    c.Children.Add(new Viewbox
                    {
                        Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                        HorizontalAlignment = HorizontalAlignment.Left, Height = 22,
                        Child = new TextBlock
                        {
                            Text = value, FontFamily = Display, FontSize = 17,
                            FontWeight = FontWeights.Bold, Foreground = Label
                        }
                    });
                    c.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Secondary });
                    sums.Children.Add(c);
                }
                info.Children.Add(sums);
            }
            var actions = new StackPanel();
            // The starter button appears only when a starter pack exists, and the clear button
            // only when the plan holds nodes. Both refresh the tree with the current node
            // selected.
            Buttons(actions,
                (w.Guides?.StarterPack.Count > 0 ? "开局套餐" : null, false, (Action)(() =>
                {
                    foreach (var id in w.Guides.StarterPack) AddWithPrereqs(id);
                    RefreshTree(current);
                })),
                (nodes.Count > 0 ? "清空计划" : null, false, (Action)(() =>
                {
                    plan.Clear(); RefreshTree(current);
                })));
            info.Children.Add(actions);
            sp.Children.Add(new Border
            {
                Background = B("#1A0A84FF"), BorderBrush = B("#550A84FF"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 12, 16, 4), Margin = new Thickness(0, 0, 0, 18),
                Child = info
            });
        }

        void NodeDetail(StackPanel sp, WNode n)
        {
            // The planner summary sits above the node header only in the main pane.
            if (mainContext) PlanCard(sp, n);
            Hero(sp, n.Icon, n.Name, n.En, n.Rarity, n.Color, n.Branch.Name + " · " + n.Stage + " 阶段");
            Para(sp, n.Desc, 16);
            // Research that is zero or missing shows the free label, and a duration tile appears
            // only when Years is positive.
            Tiles(sp, new[] { ("研究", n.Research > 0 ? Wiki.Money(n.Research) : "免费"), ("购买", Wiki.Money(n.Price)), ("时长", n.Years > 0 ? n.Years + " 年" : null), ("阶段", n.Stage.ToString()) });

            bool inPlan = plan.Contains(n.Id);
            if (mainContext)
            Buttons(sp,
                (inPlan ? "移出计划" : "加入计划（连同所需材料）", !inPlan, (Action)(() =>
                {
                    // inPlan was read when the page was built, and RefreshTree rebuilds the page
                    // right away, so the captured value is never stale. Removing a node takes out
                    // that node only, never its prerequisites or its dependants.
                    if (inPlan) plan.Remove(n.Id); else AddWithPrereqs(n.Id);
                    RefreshTree(n);
                })),
                (n.ItemId != null ? "物品页" : null, false, (Action)(() => OpenItem(n.ItemId)?.Invoke())));

            // Prerequisite ids that do not resolve are dropped. An empty list is labelled as the
            // start of a branch rather than hidden.
            var reqs = n.Requires.Select(id => w.NodeById.TryGetValue(id, out var r) ? r : null).Where(r => r != null).ToList();
            Header(sp, "需先解锁");
            if (reqs.Count == 0) Card(sp, new[] { (null as string, "无（分支的起始节点）", null as string, (Action)null) });
            else Card(sp, reqs.Select(r => (r.Icon, (plan.Contains(r.Id) ? "✓ " : "") + r.Name, r.Stage + " 阶段", OpenNode(r.Id))));

            var unlocks = n.Unlocks.Select(id => w.NodeById.TryGetValue(id, out var r) ? r : null).Where(r => r != null).ToList();
            if (unlocks.Count > 0)
            {
                Header(sp, "解锁后");
                Card(sp, unlocks.Select(r => (r.Icon, (plan.Contains(r.Id) ? "✓ " : "") + r.Name, r.Stage + " 阶段", OpenNode(r.Id))));
            }
        }

        void BarterDetail(StackPanel sp, WBarter b)
        {
            w.ItemById.TryGetValue(b.ItemId ?? "", out var res);
            Hero(sp, b.Icon, b.Name, res?.En, res?.Rarity, res?.Color, "Takas");
            Para(sp, b.Usage, 18);
            Header(sp, "Gerekenler");
            // Cash inputs are shown as a money amount. Other inputs show a grouped quantity such
            // as "× 1.500".
            Card(sp, b.Inputs.Select(x => (x.Icon, x.Name,
                x.ItemId == "cash_1" ? Wiki.Money(x.Qty) : "× " + x.Qty.ToString("N0", Tr), OpenItem(x.ItemId))));
            if (b.Npc != null)
            {
                Header(sp, "在哪里进行");
                Card(sp, new[] { (null as string, b.Npc, null as string, (Action)null) });
            }
            if (res != null)
            {
                Header(sp, "结果");
                Card(sp, new[] { (res.Icon, res.Name, Price(res.Price), OpenItem(res.Id)) });
            }
        }

        void BuildingDetail(StackPanel sp, WBuilding b)
        {
            // The header icon comes from the first item id that resolves.
            var primary = b.ItemIds.Select(id => w.ItemById.TryGetValue(id, out var x) ? x : null).FirstOrDefault(x => x != null);
            Hero(sp, primary?.Icon, b.Name, b.En, null, null, b.Type);
            Para(sp, b.Desc, 18);
            // A place matches when its name equals the building name or, when the building has
            // one, its second-language name matches.
            var poi = w.Map?.Pois.FirstOrDefault(p =>
                p.Name == b.Name || (b.En != null && p.En == b.En));
            if (poi != null && mainContext)
            {
                // Filters are cleared so that the revealed place is not hidden by an earlier map
                // filter.
                Buttons(sp, ("在地图上显示", true, (Action)(() => { Show(SecMap); mapView.ClearFilters(); mapView.Reveal(poi); })));
            }
            var items = b.ItemIds.Select(id => w.ItemById.TryGetValue(id, out var x) ? x : null).Where(x => x != null).ToList();
            if (items.Count == 0) return;
            Header(sp, $"可能找到的物品（{items.Count}）");
            var wrap = new WrapPanel();
            // Предметы здания плитками, от самых дорогих.
            foreach (var i in items.OrderByDescending(x => x.Price ?? 0))
            {
                // One 64-pixel tile per item, most expensive first with null prices counted as
                // zero. Each tile opens its item through the current link target.
                var tile = new Border
                {
                    Width = 64, Height = 64, CornerRadius = new CornerRadius(12),
                    Margin = new Thickness(0, 0, 8, 8), Background = Surface, Cursor = Cursors.Hand,
                    BorderBrush = Rarity(i.Color), BorderThickness = new Thickness(1),
                    ToolTip = i.Name + (Price(i.Price) != null ? " · " + Price(i.Price) : ""),
                    Child = new Image { Source = Wiki.Icon(i.Icon), Margin = new Thickness(8) }
                };
                tile.MouseEnter += (s, e) => tile.Background = B("#3A3A3C");
                tile.MouseLeave += (s, e) => tile.Background = Surface;
                var go = Ref(i);
                tile.MouseLeftButtonUp += (s, e) => go();
                wrap.Children.Add(tile);
            }
            sp.Children.Add(wrap);
        }

        void RobberyDetail(StackPanel sp, WRobbery r)
        {
            // The status colour is chosen by StatusType, and the group is shown as the kind pill.
            Hero(sp, r.Icon, r.Name, null, r.Status,
                r.StatusType == "available" ? "#30D158" : r.StatusType == "closed" ? "#FF453A" : "#FF9F0A",
                r.Group);
            Para(sp, r.Summary, 18);
            PrepList(sp, r);
            if (r.Place != null)
            {
                Header(sp, "Yer");
                Card(sp, new[] { (null as string, r.Place, null as string, (Action)null) });
            }
            if (r.Tools.Count > 0)
            {
                Header(sp, "所需工具");
                // Each tool row takes the icon of the first linked object in the tool text that
                // has one.
                Card(sp, r.Tools.Select(t => (FirstIcon(t), t, (string)null, (Action)null)));
            }
            if (r.Steps.Count > 0)
            {
                Header(sp, "步骤");
                Card(sp, r.Steps.Select(t => ((string)null, t, (string)null, (Action)null)), numbered: true);
            }
        }

        /// <summary>
        /// Joins inputs with " + ", showing cash as money and other inputs as quantity, then "×",
        /// then name.
        /// </summary>
        string InputsText(WBarter b) => string.Join(" + ", b.Inputs.Select(x =>
            x.ItemId == "cash_1" ? Wiki.Money(x.Qty) : x.Qty + "× " + x.Name));

        /// <summary>
        /// The first icon of any object mentioned in the text, or null when there is none.
        /// </summary>
        string FirstIcon(string text) =>
            Links.Find(text).Select(m => IconOf(m.Item3)).FirstOrDefault(i => i != null);

        void NeedsCard(StackPanel sp, string text)
        {
            var rows = new List<(string, string, string, Action)>();
            // Splits a requirement sentence on commas, plus signs, or the separator word in the
            // pattern. Each part is linked to the first object found in it, with the object's
            // canonical title shown only when it differs from the typed text.
            foreach (var raw in System.Text.RegularExpressions.Regex.Split(text, @"\s*[,+]\s*|\s+ve\s+"))
            {
                var part = raw.Trim();
                if (part.Length == 0) continue;
                var link = Links.Find(part).FirstOrDefault();
                // When Find yields nothing, the default tuple has a null target and the part
                // becomes a plain row.
                if (link.Item3 != null)
                {
                    var name = TitleOf(link.Item3);
                    rows.Add((IconOf(link.Item3), part, string.Equals(name, part, StringComparison.OrdinalIgnoreCase) ? null : name, Ref(link.Item3)));
                }
                else rows.Add((null, part, null, null));
            }
            Card(sp, rows);
        }

        string IconOf(object o) => o switch
        {
            WItem i => i.Icon, WRobbery r => r.Icon, WDevice d => d.Icon,
            WBarter b => b.Icon, WNode n => n.Icon, WMoney m => m.Icon, _ => null
        };

        static string UseLabel(object o) => o switch
        {
            WRobbery => "soygun", WPoi => "harita", WDevice => "cihaz",
            WMoney => "para", WStep => "rehber", WBarter => "takas", _ => null
        };

        /// <summary>Краткий способ получения предмета.</summary>
        string Recipe(WItem it)
        {
            // The first source found wins: a producing barter, then a planner node, then a device,
            // then the first listed source, then the first acquisition line. Null means nothing is
            // known.
            if (w.Barters.FirstOrDefault(b => b.ItemId == it.Id) is { } barter)
                return "Lenny 交易：" + InputsText(barter);
            if (w.NodeById.TryGetValue(it.Id, out var node))
                return $"Larry 进货（{node.Branch.Name}）：研究 {(node.Research > 0 ? Wiki.Money(node.Research) : "ücretsiz")}, 购买 {Wiki.Money(node.Price)}";
            if (w.Guides?.Devices.FirstOrDefault(d => d.Id == it.Id) is { } device)
                return $"累计型设备: {device.Points} 点da dolar";
            return it.Where.FirstOrDefault() ?? it.Obtain.FirstOrDefault();
        }

        void PrepList(StackPanel sp, WRobbery r)
        {
            // Collects every distinct item mentioned in the tools, steps and summary, leaving out
            // cash.
            var needed = r.Tools.Concat(r.Steps).Concat(new[] { r.Summary })
                .SelectMany(t => Links.Find(t)).Select(m => m.Item3)
                .OfType<WItem>().Where(i => i.Id != "cash_1").Distinct().ToList();
            if (needed.Count == 0) return;
            Header(sp, $"抢劫准备（{needed.Count}）");
            var rows = new List<(string, string, string, Action)>();
            foreach (var it in needed)
            {
                // Adds one line per needed item. For barter-made items, inputs not already on the
                // list are added as indented sub-lines when they have a known recipe. The
                // expansion goes one level deep only, and the rows are not clickable.
                rows.Add((it.Icon, it.Name + " — " + (Recipe(it) ?? "暂无获取方式"), null, null));
                // Составляющие обмена, которых ещё нет в списке.
                if (w.Barters.FirstOrDefault(b => b.ItemId == it.Id) is { } barter)
                    foreach (var input in barter.Inputs.Where(x => x.ItemId != null && x.ItemId != "cash_1" && !needed.Any(n => n.Id == x.ItemId)))
                        if (w.ItemById.TryGetValue(input.ItemId, out var part))
                            if (Recipe(part) is { } partRecipe)
                                rows.Add((part.Icon, "↳ " + part.Name + " — " + partRecipe, null, null));
            }
            Card(sp, rows);
            if (mainContext)
                Buttons(sp, ("在独立窗口打开准备清单", false, (Action)(() => PipWindow.Open(this, r))));
        }

        // ----------------------------------------------------------------- base & property & money

        void ArticleDetail(StackPanel sp, WArticle a)
        {
            // Иконка — первого связанного предмета или узла.
            var icon = a.Related.Select(id =>
                w.ItemById.TryGetValue(id, out var it) ? it.Icon
                : (w.NodeById.TryGetValue(id, out var nd) ? nd.Icon : null)).FirstOrDefault(x => x != null);
            // The glyph tile gets a coloured background only when no related icon exists.
            Hero(sp, icon, a.Title, null, a.Badge, "#AC8E68", "地产与基地", "\uE81D",
                icon == null ? "#AC8E68" : null);
            foreach (var p in a.Paras) Para(sp, p, 14);
            if (a.Points.Count > 0)
            {
                Header(sp, "摘要");
                Card(sp, a.Points.Select(p => ((string)null, p, (string)null, (Action)null)));
            }
            if (a.Costs.Count > 0)
            {
                Header(sp, "费用（Larry 进货）");
                // Cost tuples are (id, label, research, purchase). The cost text goes on a second
                // line under the label, and the row links to the node, or to the item when no node
                // has that id.
                Card(sp, a.Costs.Select(c =>
                {
                    w.NodeById.TryGetValue(c.Item1, out var node);
                    var who = (c.Item3 > 0 ? "研究 " + Wiki.Money(c.Item3) : "无需研究")
                        + (c.Item4 > 0 ? " · 收购 " + Wiki.Money(c.Item4) : "");
                    return (node?.Icon, c.Item2 + "\n" + who, null as string, Ref(node ?? (object)(w.ItemById.TryGetValue(c.Item1, out var it) ? it : null)));
                }));
            }
            var related = a.Related
                .Select(id => w.ItemById.TryGetValue(id, out var it) ? (object)it
                    : (w.NodeById.TryGetValue(id, out var nd) ? nd : null))
                .Where(o => o != null).ToList();
            if (related.Count > 0)
            {
                Header(sp, "相关");
                Card(sp, related.Select(o => (IconOf(o), TitleOf(o), KindLabel(o).ToLower(Tr), Ref(o))));
            }
            // The branch button opens the tree on the branch's lowest-stage node, which also sets
            // the branch chip.
            var branch = w.Branches.FirstOrDefault(b => b.Id == a.Branch);
            if (branch != null && mainContext)
            {
                Buttons(sp, ($"在 Larry 解锁「{branch.Name}」分支", false, (Action)(() =>
                    Show(SecTree, branch.Nodes.OrderBy(n => n.Stage).FirstOrDefault()))));
            }
        }

        void GuideDetail(StackPanel sp, object v)
        {
            switch (v)
            {
                case WStep s:
                    Hero(sp, null, s.Title, null, s.Badge, "#FF375F", s.No,
                        "\uE8F1", "#FF375F");
                    Para(sp, s.Text, 18);
                    if (s.Points.Count > 0)
                    {
                        sp.Children.Add(new Border { Height = 12 });   // точкам нужен абзац — иначе они сливаются с текстом
                        Card(sp, s.Points.Select(p => ((string)null, p, (string)null, (Action)null)));
                    }
                    if (s.Tips.Count > 0)
                    {
                        Header(sp, "提示");
                        Card(sp, s.Tips.Select(p => ((string)null, p, (string)null, (Action)null)));
                    }
                    // Steps may carry an action. A place-kind action filters the map and needs map
                    // data; a starter action plans the starter pack the same way PlanStarterPack
                    // does.
                    if (mainContext && s.ActionType == "poi_kind" && w.Map != null)
                        Buttons(sp, (s.ActionLabel ?? "在地图上显示", true, (Action)(() =>
                            ShowOnMap(m => m.SetKindFilter(s.ActionTarget)))));
                    else if (mainContext && s.ActionType == "starter_tree")
                        Buttons(sp, (s.ActionLabel ?? "选择开局套餐", true, (Action)(() =>
                        {
                            foreach (var id in w.Guides.StarterPack) AddWithPrereqs(id);
                            Show(SecTree, w.Guides.StarterPack
                                .Select(id => w.NodeById.TryGetValue(id, out var n) ? n : null)
                                .FirstOrDefault(n => n != null));
                        })));
                    break;
                case WMoney m:
                    Hero(sp, m.Icon, m.Title, null, m.Rank, "#30D158", "赚钱方法");
                    // Tile values may be null and are then dropped.
                    Tiles(sp, new[] { ("Zorluk", m.Difficulty), ("时长", m.Time), ("收益", m.Payout) }, 3);
                    if (m.Needs != null) { Header(sp, "Gerekenler"); NeedsCard(sp, m.Needs); }
                    if (m.How != null) { Header(sp, "怎么做"); Para(sp, m.How, 0); }
                    break;
                // Mistake tuples are (number label, title, text).
                case ValueTuple<string, string, string> mk:
                    Hero(sp, null, mk.Item2, null, "常见错误 " + mk.Item1, "#FF9F0A", null, "\uE7BA", "#FF9F0A");
                    Para(sp, mk.Item3, 18);
                    break;
            }
        }

        void DeviceDetail(StackPanel sp, WDevice d)
        {
            Hero(sp, d.Icon, d.Name, null, d.Badge, d.Color, "累计型设备");
            // Missing or non-positive research and purchase prices drop their tiles.
            Tiles(sp, new[] { ("填满条件", d.Points + " 点"), ("研究", Price(d.Research)), ("购买", Price(d.Price)) }, 3);
            var links = new List<(string, bool, Action)>();
            // «На карте» только когда такой слой есть в данных карты.
            if (mainContext && w.Map != null && w.Map.Layers.Any(l => l.Id == "CumulativeChargerView"))
                links.Add(("在地图上显示充电点", true, (Action)(() =>
                    ShowOnMap(m => { m.ClearFilters(); m.SetLayer("CumulativeChargerView", true); }))));
            // Each button is added only when its target exists. The item and node buttons go
            // through the current link target.
            if (d.ItemId != null) links.Add(("物品详情", false, (Action)(() => OpenItem(d.ItemId)?.Invoke())));
            if (w.NodeById.ContainsKey(d.Id)) links.Add(("在进货里显示", false, (Action)(() => OpenNode(d.Id)?.Invoke())));
            if (links.Count > 0) Buttons(sp, links.ToArray());
            if (d.Prereq != null) { Header(sp, "前置条件"); Para(sp, d.Prereq, 0); }
            if (d.HowToFill != null) { Header(sp, "如何填满"); Para(sp, d.HowToFill, 0); }
            if (d.WhenFull != null) { Header(sp, "Dolunca"); Para(sp, d.WhenFull, 0); }
            // Barter mentions are plain text rows without links.
            if (d.Barters.Count > 0)
            {
                Header(sp, "Takaslarda");
                Card(sp, d.Barters.Select(b => ((string)null, b, (string)null, (Action)null)));
            }
        }
    }
}
