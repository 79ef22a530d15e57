/*
 * Draws a pannable, zoomable map inside a WPF Grid. A world Canvas holds the map image, district
 * labels, small dots for objects and round badges for points of interest, all placed in map
 * coordinates and moved together by one scale-then-translate transform. The mouse wheel and the
 * tool buttons zoom around a point, and a left drag pans. A press on a marker that is released
 * without dragging selects it and raises Selected. Apply recomputes every marker's visibility from
 * the group and layer sets, the search text and at most one of the item, kind or building filters,
 * then rewrites the status strip; Clamp limits panning after each move.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RobRunTurkce
{
    /// <summary>Oyun dünyasının haritası: resim, üstünde mahalle adları, yer işaretleri ve arama noktaları.</summary>
    public sealed class WikiMap : Grid
    {
        /// <summary>
        /// Used to lowercase both the query and the searched text, so Turkish casing rules apply on
        /// both sides of the match, and to format the count in the status strip.
        /// </summary>
        static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
        static readonly FontFamily Icons = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

        /// <summary>
        /// Badge fill colour per POI group id; a group missing here, or a null group, falls back to
        /// grey when the badges are built.
        /// </summary>
        public static readonly Dictionary<string, string> GroupColor = new Dictionary<string, string>
        {
            ["sell"]     = "#30D158",
            ["heists"]   = "#FF453A",
            ["shops"]    = "#0A84FF",
            ["services"] = "#64D2FF",
            ["other"]    = "#FF9F0A",
        };

        /// <summary>Sağdaki panelin kapladığı genişlik; görünür alan ve araçların kenar boşluğu buna göre ayarlanır.</summary>
        double rightInset;
        public double RightInset
        {
            get => rightInset;
            // Moving the tool buttons left by the inset plus 12 keeps them beside the panel; ViewW
            // reads the new value on its next use, but nothing is refitted here.
            set { rightInset = value; tools.Margin = new Thickness(0, 0, value + 12, 12); }
        }

        /// <summary>Panelin altında kalmayan, gerçekten görünür kısmın genişliği.</summary>
        double ViewW => Math.Max(100, viewport.ActualWidth - RightInset);

        public event Action<object> Selected;            // null = seçim kalktı

        /// <summary>
        /// Any colour string that fails to parse yields grey instead of throwing, so bad colour
        /// data cannot stop the constructor.
        /// </summary>
        static Color C(string hex) { try { return (Color)ColorConverter.ConvertFromString(hex); } catch { return Colors.Gray; } }

        /// <summary>İşaretin türüne ya da grubuna göre Segoe glifi.</summary>
        public static string Glyph(WPoi p) => p.Kind switch
        {
            "fence"                                  => "",
            "smuggler" or "car_terminal"             => "",
            "heist_bank"                             => "",
            "heist_gallery"                          => "",
            "fuse_box"                               => "",
            "hospital"                               => "",
            "exit"                                   => "",
            _ => p.Group switch
            {
                "heists"   => "",
                "shops"    => "",
                "other"    => "",
                _ => "",
            },
        };

        /// <summary>
        /// Sized to the map's pixel dimensions, so every child is positioned directly in map
        /// coordinates.
        /// </summary>
        readonly Canvas world = new Canvas();
        /// <summary>
        /// Scale is applied before pan, so a map point x appears at x * scale + pan.X in viewport
        /// pixels; ZoomAt, Fit, Clamp and CenterOn all rely on this.
        /// </summary>
        readonly ScaleTransform scale = new ScaleTransform(1, 1);
        readonly TranslateTransform pan = new TranslateTransform();
        /// <summary>
        /// One shared instance set as the render transform of every label and marker by Place, so a
        /// single update in SetScale resizes them all.
        /// </summary>
        readonly ScaleTransform inv = new ScaleTransform(1, 1);          // yakında işaretler küçülsün diye
        /// <summary>
        /// Element pairs let Apply and Select go from data to its on-screen element.
        /// </summary>
        readonly List<(WPoi p, FrameworkElement el)> pois = new List<(WPoi, FrameworkElement)>();
        readonly List<(WObj o, Ellipse el)> objs = new List<(WObj, Ellipse)>();
        readonly HashSet<string> visibleGroups = new HashSet<string>();
        /// <summary>
        /// Starts empty, so object dots stay hidden until a layer is switched on or a filter or
        /// search reveals them.
        /// </summary>
        readonly HashSet<string> visibleLayers = new HashSet<string>();
        readonly TextBlock status = new TextBlock();
        readonly StackPanel tools;
        readonly Border viewport;
        readonly WMap map;
        readonly Wiki wiki;
        string query = "";

        public string ItemFilter { get; private set; }
        public string KindFilter { get; private set; }
        public string BuildingFilter { get; private set; }

        /// <summary>
        /// Returns only the number of visible object dots, not POI badges.
        /// </summary>
        public int SetItemFilter(string itemId)
        {
            // The three filters are mutually exclusive: each setter clears the other two before
            // Apply runs.
            ItemFilter = itemId; KindFilter = null; BuildingFilter = null; Apply();
            return objs.Count(o => o.el.Visibility == Visibility.Visible);
        }

        public void SetKindFilter(string kind) { KindFilter = kind; ItemFilter = null; BuildingFilter = null; Apply(); }

        public void SetBuildingFilter(string building) { BuildingFilter = building; ItemFilter = null; KindFilter = null; Apply(); }

        /// <summary>
        /// Set by a marker's mouse-down and consumed by the viewport's mouse-up, which selects it
        /// only if no drag happened in between.
        /// </summary>
        object pendingClick;

        public WikiMap(WMap map, Wiki wiki)
        {
            this.map = map; this.wiki = wiki;
            world.Width = map.Width; world.Height = map.Height;
            // The child order matters: scale first, then translate.
            var tg = new TransformGroup(); tg.Children.Add(scale); tg.Children.Add(pan);
            world.RenderTransform = tg;

            // Önce harita resmi, üstüne işaretler.
            var img = Wiki.Icon(map.Image);
            // Without an image, the markers sit on the viewport's plain background colour.
            if (img != null)
                world.Children.Add(new System.Windows.Controls.Image
                {
                    Source = img, Width = map.Width, Height = map.Height, Stretch = Stretch.Fill,
                });

            RenderOptions.SetBitmapScalingMode(world, BitmapScalingMode.HighQuality);

            // Mahalle adları.
            foreach (var (name, dx, dy) in map.Districts)
            {
                var t = new TextBlock
                {
                    Text = name, FontSize = 15, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                    IsHitTestVisible = false,
                    Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = .9 },
                };
                Place(t, dx, dy);
                world.Children.Add(t);
            }

            // Binalar, NPC'ler, araçlar — küçük renkli noktalar.
            var layerColor = map.Layers.ToDictionary(l => l.Id, l => l.Color);
            foreach (var o in map.Objects)
            {
                // Dot colour comes from its layer; an unknown or null layer gets a fixed grey.
                var col = C(layerColor.TryGetValue(o.Layer ?? "", out var c2) ? c2 : "#999999");
                var el = new Ellipse
                {
                    Width = 9, Height = 9, Fill = new SolidColorBrush(col),
                    Stroke = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)), StrokeThickness = 1,
                    Cursor = Cursors.Hand, Visibility = Visibility.Collapsed,
                    ToolTip = Tip(o.Name, o.Building),
                };
                // Only records the target; the press also reaches the viewport handler, which
                // starts a possible drag.
                var target = o; el.MouseLeftButtonDown += (s, ev) => { pendingClick = target; };
                Place(el, o.X, o.Y);
                world.Children.Add(el);
                objs.Add((o, el));
            }

            // Yer işaretleri — yuvarlak rozet, içinde glif.
            foreach (var p in map.Pois)
            {
                var col = C(GroupColor.TryGetValue(p.Group ?? "", out var c3) ? c3 : "#8E8E93");
                // The explicit 26×26 size is what Place uses to centre the badge on its point.
                var badge = new Grid { Width = 26, Height = 26, Cursor = Cursors.Hand };
                badge.Children.Add(new Ellipse
                {
                    Fill = new SolidColorBrush(col), Stroke = Brushes.White, StrokeThickness = 2,
                    Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = .6 },
                });
                badge.Children.Add(new TextBlock
                {
                    Text = Glyph(p), FontFamily = Icons, FontSize = 12, Foreground = Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                });
                badge.ToolTip = Tip(p.Name, p.KindName);
                var target = p; badge.MouseLeftButtonDown += (s, ev) => { pendingClick = target; };
                Place(badge, p.X, p.Y);
                world.Children.Add(badge);
                pois.Add((p, badge));
            }

            // ClipToBounds keeps the transformed world from drawing outside the rounded frame.
            viewport = new Border
            {
                CornerRadius = new CornerRadius(14), Background = new SolidColorBrush(C("#61ADB5")),
                ClipToBounds = true, Child = world, Cursor = Cursors.SizeAll,
            };
            Children.Add(viewport);

            // Sağ alttaki araçlar: yakınlaştır / uzaklaştır / sığdır
            tools = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 12, 12) };
            // Zoom steps of 1.5 are anchored at the centre of the visible area; the third button
            // fits the whole map.
            tools.Children.Add(ToolButton("", () => ZoomBy(1.5)));
            tools.Children.Add(ToolButton("", () => ZoomBy(1 / 1.5)));
            tools.Children.Add(ToolButton("", Fit));
            Children.Add(tools);

            // Alttaki durum şeridi
            status.Foreground = Brushes.White; status.FontSize = 12; status.Margin = new Thickness(10, 5, 10, 6);
            // Not hit-testable, so the strip never blocks a press or drag on the map beneath it.
            Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(190, 28, 28, 30)), CornerRadius = new CornerRadius(9),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(12), Child = status, IsHitTestVisible = false,
            });

            // Each wheel event zooms by a fixed 1.25 in the wheel's direction, whatever the size
            // of Delta, anchored at the cursor.
            viewport.MouseWheel += (s, e) => { ZoomAt(e.GetPosition(viewport), e.Delta > 0 ? 1.25 : 1 / 1.25); e.Handled = true; };
            // Capturing the mouse keeps move and up events coming even when the pointer leaves the
            // viewport mid-drag.
            viewport.MouseLeftButtonDown += (s, e) => { dragging = true; moved = false; dragStart = e.GetPosition(viewport); panStart = new Point(pan.X, pan.Y); viewport.CaptureMouse(); };
            viewport.MouseMove += (s, e) =>
            {
                if (!dragging) return;
                var p = e.GetPosition(viewport);
                // Pointer travel under 4 px is not treated as a drag, so a slightly shaky click
                // still counts as a selection.
                if (!moved && (p - dragStart).Length < 4) return;
                moved = true;
                // New pan = pan at press time + pointer offset since the press.
                pan.X = panStart.X + (p.X - dragStart.X); pan.Y = panStart.Y + (p.Y - dragStart.Y);
                Clamp();
            };
            viewport.MouseLeftButtonUp += (s, e) =>
            {
                dragging = false; viewport.ReleaseMouseCapture();
                // Cleared on every release, so a marker from an earlier press cannot be selected
                // by a later press on empty map.
                var t = pendingClick; pendingClick = null;
                // A release on empty map leaves pendingClick null, so the current selection is
                // kept, not cleared.
                if (!moved && t != null) Select(t);
            };
            // The first non-zero size fits the whole map once; later resizes only re-clamp the
            // current view.
            viewport.SizeChanged += (s, e) => { if (!fitted && viewport.ActualWidth > 0) { fitted = true; Fit(); } else Clamp(); };

            // Every group starts visible.
            foreach (var g in map.Groups) visibleGroups.Add(g.Id);
            Apply();
        }

        bool fitted, dragging, moved;
        Point dragStart, panStart;

        /// <summary>
        /// The subtitle line collapses when the subtitle is null or empty.
        /// </summary>
        static ToolTip Tip(string title, string sub) => new ToolTip
        {
            Background = new SolidColorBrush(C("#2C2C2E")), BorderBrush = new SolidColorBrush(C("#3A3A3C")),
            Foreground = Brushes.White, Padding = new Thickness(9, 5, 9, 6),
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = sub ?? "", FontSize = 11.5, Foreground = new SolidColorBrush(C("#98989F")),
                        Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible },
                },
            },
        };

        Border ToolButton(string glyph, Action click)
        {
            var b = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 6, 0, 0),
                Background = new SolidColorBrush(Color.FromArgb(220, 44, 44, 46)), Cursor = Cursors.Hand,
                BorderBrush = new SolidColorBrush(C("#48484A")), BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = glyph, FontFamily = Icons, FontSize = 13, Foreground = Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center },
            };
            // Both handlers mark the event handled so a button press neither starts a viewport
            // drag nor reaches the viewport's release logic.
            b.MouseLeftButtonUp += (s, e) => { click(); e.Handled = true; };
            b.MouseLeftButtonDown += (s, e) => e.Handled = true;
            return b;
        }

        /// <summary>Öğeyi gerçek boyutunu ölçerek (x, y) noktasına ortalar.</summary>
        void Place(FrameworkElement el, double x, double y)
        {
            // Measuring with unlimited space gives the natural size of elements without an
            // explicit Width or Height, such as district labels.
            el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var w = double.IsNaN(el.Width) ? el.DesiredSize.Width : el.Width;
            var h = double.IsNaN(el.Height) ? el.DesiredSize.Height : el.Height;
            // Centres the element on the point: a 26 px badge at (500, 300) gets left 487 and top
            // 287.
            Canvas.SetLeft(el, x - w / 2); Canvas.SetTop(el, y - h / 2);
            // A centred origin makes the shared inv scale shrink or grow each marker about its own
            // point.
            el.RenderTransformOrigin = new Point(.5, .5);
            el.RenderTransform = inv;                   // pin yakınken küçülsün — bakkallar/gallery üst üste gelmesin
        }

        /// <summary>
        /// Smallest scale, at which the whole map fits the visible area with a 5% margin; it is .1
        /// before layout. Example: ViewW 1000, height 600, map 4000×2000 gives min(.25, .3) × .95 =
        /// .2375.
        /// </summary>
        double MinScale => viewport.ActualWidth <= 0 ? .1
            : Math.Min(ViewW / map.Width, viewport.ActualHeight / map.Height) * .95;

        void SetScale(double s)
        {
            // Scale is kept between MinScale and maxScale (2.5).
            s = Math.Max(MinScale, Math.Min(maxScale, s));
            scale.ScaleX = scale.ScaleY = s;
            // On-screen marker size is s × inv = .6 + .4 × min(1, s / .8). Above .8 that is 1, so
            // markers keep a constant screen size when zoomed in. Below it they shrink: s = .4
            // gives inv 2 and 80% size.
            inv.ScaleX = inv.ScaleY = (.6 + .4 * Math.Min(1, s / .8)) / s;
        }

        void ZoomAt(Point at, double factor)
        {
            // f uses the scale after clamping, so at a zoom limit f is 1 and the pan does not
            // move.
            var old = scale.ScaleX; SetScale(old * factor);
            var f = scale.ScaleX / old;
            // Keeps the map point under the anchor fixed. Example: at.X 400, pan.X 100, f 2 gives
            // 400 − 300 × 2 = −200.
            pan.X = at.X - (at.X - pan.X) * f; pan.Y = at.Y - (at.Y - pan.Y) * f;
            Clamp();
        }

        /// <summary>
        /// The anchor is the centre of the area not covered by the right panel.
        /// </summary>
        void ZoomBy(double f) => ZoomAt(new Point(ViewW / 2, viewport.ActualHeight / 2), f);

        public void Fit()
        {
            // Does nothing before layout; the viewport's first SizeChanged calls it again.
            if (viewport.ActualWidth <= 0) return;
            SetScale(MinScale);
            // Centres the map at minimum scale, which is uniform, so ScaleX serves for both axes.
            pan.X = (ViewW - map.Width * scale.ScaleX) / 2;
            pan.Y = (viewport.ActualHeight - map.Height * scale.ScaleX) / 2;
        }

        /// <summary>Şu an görünen (grup/katman/filtreden geçen) noktaların tamamını adar şekilde zum yapar.</summary>
        public void FitToVisible()
        {
            // Map coordinates of every visible badge and dot.
            var pts = pois.Where(x => x.el.Visibility == Visibility.Visible).Select(x => new Point(x.p.X, x.p.Y))
                .Concat(objs.Where(x => x.el.Visibility == Visibility.Visible).Select(x => new Point(x.o.X, x.o.Y))).ToList();
            // With nothing visible, the whole map is shown instead.
            if (pts.Count == 0 || viewport.ActualWidth <= 0) { Fit(); return; }
            var minX = pts.Min(p => p.X); var maxX = pts.Max(p => p.X);
            var minY = pts.Min(p => p.Y); var maxY = pts.Max(p => p.Y);
            var pad = 200.0;                                                // biraz da boşluk olsun
            // Fits the bounding box with 200 map units of padding on each side. A single point
            // gives a 400-unit box, so ViewW 1000 would give 2.5.
            var z = Math.Min(ViewW / (maxX - minX + pad * 2), viewport.ActualHeight / (maxY - minY + pad * 2));
            // Zoom is capped at 1.2 here, and SetScale then raises it to at least MinScale.
            CenterOn((minX + maxX) / 2, (minY + maxY) / 2, Math.Min(1.2, z));
        }

        double maxScale = 2.5;

        void Clamp()
        {
            // Map size in viewport pixels at the current uniform scale.
            var w = map.Width * scale.ScaleX; var h = map.Height * scale.ScaleX;
            var vw = ViewW; var vh = viewport.ActualHeight;
            var keep = 80; // haritanın en az bu kadarı ekranda kalsın
            // When the map plus 80 px on each side is narrower than the view, it is centred.
            // Otherwise pan is held within [vw − w − 80, 80], so no edge gap exceeds 80 px.
            // Example: w 3000, vw 1000 gives a range of −2080 to 80.
            pan.X = w + keep * 2 < vw ? (vw - w) / 2 : Math.Min(keep, Math.Max(vw - w - keep, pan.X));
            pan.Y = h + keep * 2 < vh ? (vh - h) / 2 : Math.Min(keep, Math.Max(vh - h - keep, pan.Y));
        }

        /// <summary>Haritanın o noktasını verilen zumla görünür alanın ortasına kaydırarak getirir.</summary>
        public void CenterOn(double x, double y, double zoom = 1.1)
        {
            // Before the first layout, or while the map is hidden, there is no size to centre
            // against, so the call is retried once the viewport's size changes.
            if (viewport.ActualWidth <= 0) { SizeChangedEventHandler retry = null; retry = (s, e) => { viewport.SizeChanged -= retry; CenterOn(x, y, zoom); }; viewport.SizeChanged += retry; return; }
            // The scale changes at once (after clamping) and only the pan is animated; the targets
            // use the clamped scale.
            SetScale(zoom);
            // Sınırlamadan önceki hedef: pan gerçekten o ölçüye geçmiş oluyor. Sınır sonradan keser.
            var tx = ViewW / 2 - x * scale.ScaleX;
            var ty = viewport.ActualHeight / 2 - y * scale.ScaleX;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // FillBehavior.Stop releases the property when the animation ends. Each Completed
            // handler then writes the target as the local value and clamps it; otherwise the pan
            // would snap back to its pre-animation value.
            var ax = new DoubleAnimation(tx, TimeSpan.FromMilliseconds(380)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop };
            var ay = new DoubleAnimation(ty, TimeSpan.FromMilliseconds(380)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop };
            ax.Completed += (s, e) => { pan.X = tx; Clamp(); };
            ay.Completed += (s, e) => { pan.Y = ty; Clamp(); };
            pan.BeginAnimation(TranslateTransform.XProperty, ax);
            pan.BeginAnimation(TranslateTransform.YProperty, ay);
        }

        // ---- filtre -------------------------------------------------------

        public bool GroupVisible(string id) => visibleGroups.Contains(id);
        /// <summary>
        /// Both sets are plain ids, and adding one twice has no effect.
        /// </summary>
        public bool LayerVisible(string id) => visibleLayers.Contains(id);

        public void SetGroup(string id, bool on) { if (on) visibleGroups.Add(id); else visibleGroups.Remove(id); Apply(); }
        public void SetLayer(string id, bool on) { if (on) visibleLayers.Add(id); else visibleLayers.Remove(id); Apply(); }
        /// <summary>
        /// A null query becomes empty, which turns search off in Apply.
        /// </summary>
        public void SetQuery(string q) { query = (q ?? "").Trim().ToLower(Tr); Apply(); }

        /// <summary>
        /// Groups, layers and the search text are kept.
        /// </summary>
        public void ClearFilters() { ItemFilter = KindFilter = BuildingFilter = null; Apply(); }

        /// <summary>
        /// Falls back to the raw id for unknown items; a null id stays null.
        /// </summary>
        string ItemName(string id) => id != null && wiki.ItemById.TryGetValue(id, out var it) ? it.Name : id;

        /// <summary>
        /// Recomputes visibility, highlight and counts for every marker from the current filters;
        /// every setter above calls it.
        /// </summary>
        void Apply()
        {
            var n = 0; var loot = 0;
            var q = query.Length > 0;

            foreach (var (o, el) in pois)
            {
                bool vis;
                // For POIs the order of precedence is kind, item, building, then group. An item
                // matches when it is in the POI's loot or inside one of its keys.
                if (KindFilter != null) vis = o.Kind == KindFilter;
                else if (ItemFilter != null) vis = o.Loot.Any(l => l.Id == ItemFilter) || o.Keys.Any(k => k.Inside.Any(l => l.Id == ItemFilter));
                else if (BuildingFilter != null) vis = o.Name == BuildingFilter;
                else vis = visibleGroups.Contains(o.Group);
                // Search only narrows the POIs already chosen; null name parts join as empty text.
                if (vis && q) vis = (o.Name + " " + o.KindName + " " + o.En).ToLower(Tr).Contains(query);
                el.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
                if (vis) n++;
            }
            foreach (var (o, el) in objs)
            {
                bool vis;
                // For dots the order is item, building, then kind (which hides all dots), search,
                // and finally layer. Search here replaces the layer check, so matches in
                // switched-off layers still show.
                if (ItemFilter != null) vis = o.Loot.Any(l => l.Id == ItemFilter);
                else if (BuildingFilter != null) vis = o.Building == BuildingFilter;
                else if (KindFilter != null) vis = false;
                else if (q) vis = (o.Name + " " + o.Building + " " + string.Join(" ", o.Loot.Select(l => ItemName(l.Id)))).ToLower(Tr).Contains(query);
                else vis = visibleLayers.Contains(o.Layer);
                el.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
                // Dots matched by an item, building or search are enlarged to 13 px with a white 2
                // px outline.
                var catches = vis && (ItemFilter != null || BuildingFilter != null || q);
                el.Width = el.Height = catches ? 13 : 9;
                el.Stroke = catches ? Brushes.White : dotStroke;
                el.StrokeThickness = catches ? 2 : 1;
                // Re-centres each dot on its point, since its size may have changed.
                Canvas.SetLeft(el, o.X - el.Width / 2); Canvas.SetTop(el, o.Y - el.Height / 2);
                if (vis) loot++;
            }
            // Shows the visible badge count and the visible dot count, the latter formatted with
            // Turkish digit grouping.
            status.Text = $"{n} 建筑/地点 · {loot.ToString("N0", Tr)} 个搜刮点";
        }

        /// <summary>
        /// Shared outline brush that un-highlighted dots go back to, matching the one they are
        /// built with.
        /// </summary>
        static readonly Brush dotStroke = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0));

        /// <summary>
        /// Removes the glow from the previous element, then finds the new one by reference; when
        /// nothing matches, FirstOrDefault returns a default pair whose element is null.
        /// </summary>
        void Select(object o)
        {
            if (selectedEl != null) selectedEl.Effect = null;
            selectedEl = o is WPoi p ? pois.FirstOrDefault(x => x.p == p).el
                       : o is WObj ob ? objs.FirstOrDefault(x => x.o == ob).el : null;
            if (selectedEl != null) selectedEl.Effect = new DropShadowEffect { Color = Colors.White, BlurRadius = 16, ShadowDepth = 0, Opacity = 1 };
            // Raised even when no element was found, and with whatever value was passed, null
            // included.
            Selected?.Invoke(o);
        }

        /// <summary>Dışarıdan yer aç — liste seçimi, arama kutucuğu, yolculuk.</summary>
        public void Reveal(object o)
        {
            // Badges are centred at zoom .55 and dots at 1, both subject to SetScale's limits.
            if (o is WPoi p) CenterOn(p.X, p.Y, .55);
            else if (o is WObj ob) CenterOn(ob.X, ob.Y, 1);
            Select(o);
        }

        /// <summary>
        /// The element that currently carries the selection glow, or null.
        /// </summary>
        FrameworkElement selectedEl;
    }
}
