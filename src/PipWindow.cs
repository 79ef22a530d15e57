/*
 * Floating, borderless, always-on-top windows that show wiki detail pages or a map, alongside the
 * main window. A static list tracks every open window: Open reuses one already showing the same
 * target, OpenMap allows at most one map window, and each new window is placed in a cascade based
 * on how many are already open. Nav keeps a back-stack and rebuilds the body through the owner's
 * BuildDetail, passing a callback so that links inside a page navigate within this same window. In
 * map mode, selecting a point on the map slides a detail card over its right side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace RobRunTurkce {
	// 中文攻略—独立浮层窗口（置于 ROB RUN 之上，可跨游戏 / 浏览器浏览）。
	public sealed class PipWindow : Window {
		/// <summary>
		/// Kept in creation order, so Last is the newest window and Count drives the cascade
		/// offset; the constructor adds to it and Closed removes from it.
		/// </summary>
		static readonly List<PipWindow> open = new List<PipWindow> ();
		internal static PipWindow Last => open.Count > 0 ? open[open.Count - 1] : null;
		readonly WikiView owner; readonly Border back; readonly WikiMap map;
		static readonly System.Windows.Media.FontFamily Icons = new System.Windows.Media.FontFamily ("Segoe Fluent Icons, Segoe MDL2 Assets");
		readonly Stack<object> history = new Stack<object> ();
		readonly ScrollViewer body = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness (16, 12, 8, 8) };
		readonly Border card = new Border ();
		readonly TextBlock heading = new TextBlock ();
		object current; int opacityStep;

		public static void Open (WikiView owner, object target) {
			if (target == null) return;
			foreach (var w in open.ToArray ())
				if (w.map == null && ReferenceEquals (w.current, target)) { w.Activate (); return; }
			// The first page is shown with push false, so the new window starts with an empty
			// back-stack.
			var pip = new PipWindow (owner, null);
			pip.Nav (target, false);
			pip.Show ();
		}
		public static void OpenMap (WikiView owner, WMap m, Wiki wiki) {
			// Any existing map window is brought forward, even if it was opened with a different
			// map.
			foreach (var w in open.ToArray ()) if (w.map != null) { w.Activate (); return; }
			var pip = new PipWindow (owner, new WikiMap (m, wiki));
			pip.heading.Text = "LOOTY BAY 地图";
			pip.Show ();
		}
		/// <summary>
		/// Frozen brushes cannot be modified and are cheaper for WPF to share; eight-digit hex such
		/// as #EB1C1C1E carries alpha first.
		/// </summary>
		static Brush B (string hex) { var b = new System.Windows.Media.SolidColorBrush ((Color)System.Windows.Media.ColorConverter.ConvertFromString (hex)); b.Freeze (); return b; }
		PipWindow (WikiView owner, WikiMap map) {
			this.owner = owner; this.map = map;
			Title = "ROB RUN 攻略"; Width = map != null ? 640 : 400; Height = map != null ? 560 : 640; MinWidth = 300; MinHeight = 260;
			// WPF allows AllowsTransparency only with WindowStyle None, and the rounded, shadowed
			// border below relies on both.
			WindowStyle = WindowStyle.None; AllowsTransparency = true;
			ResizeMode = ResizeMode.CanResizeWithGrip; Topmost = true; Background = Brushes.Transparent;
			ShowInTaskbar = true;
			FontFamily = new System.Windows.Media.FontFamily ("Segoe UI Variable Text, Segoe UI");
			Foreground = B ("#F5F5F7");
			// If the icon resource cannot be loaded, the window simply has no icon.
			try { Icon = BitmapFrame.Create (typeof (PipWindow).Assembly.GetManifestResourceStream ("assets/logo.png")); } catch { }
			WindowStartupLocation = WindowStartupLocation.Manual;
			var wa = SystemParameters.WorkArea;
			// Count does not yet include this window. With two already open, a 400-wide window
			// gets Left = Right - 400 - 24 - 56 and Top = Top + 60 + 56.
			Left = wa.Right - Width - 24 - open.Count * 28; Top = wa.Top + 60 + open.Count * 28;

			var header = new Grid { Height = 40, Background = Brushes.Transparent };
			header.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
			header.ColumnDefinitions.Add (new ColumnDefinition ());
			header.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
			// Popping with push false stops the page being left from going back onto the stack, so
			// there is no forward navigation.
			back = Btn ("\uE72B", "Geri", () => { if (history.Count > 0) Nav (history.Pop (), false); });
			back.Visibility = Visibility.Collapsed;
			back.Margin = new Thickness (8, 0, 0, 0);
			header.Children.Add (back);
			heading.FontSize = 11.5; heading.FontWeight = FontWeights.SemiBold; heading.Foreground = B ("#98989F");
			heading.VerticalAlignment = VerticalAlignment.Center; heading.Margin = new Thickness (12, 0, 0, 0);
			heading.TextTrimming = TextTrimming.CharacterEllipsis;
			Grid.SetColumn (heading, 1);
			header.Children.Add (heading);
			var right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness (0, 0, 6, 0) };
			// Declared before assignment so the click lambda can refer to the button itself.
			Border pin = null;
			pin = Btn ("\uE840", Topmost ? "置顶显示：开" : "置顶显示：关", () => {
				Topmost = !Topmost; pin.Opacity = Topmost ? 1 : 0.45;
				pin.ToolTip = Topmost ? "置顶显示：开" : "置顶显示：关";
			});
			right.Children.Add (pin);
			right.Children.Add (Btn ("\uE793", "不透明度", () => {
				// Cycles 1.0 → 0.85 → 0.70 and then back to 1.0.
				opacityStep = (opacityStep + 1) % 3;
				Opacity = new[] { 1.0, 0.85, 0.70 }[opacityStep];
			}));
			right.Children.Add (Btn ("\uE8A7", "在主窗口打开", () => {
				// Does nothing in a map window until a point has been selected, because current is
				// still null.
				if (current != null) { owner.GoToPage (current); if (Application.Current.MainWindow != null) Application.Current.MainWindow.Activate (); }
			}));
			right.Children.Add (Btn ("\uE8BB", "Kapat", Close));
			Grid.SetColumn (right, 2);
			header.Children.Add (right);
			// The header replaces the system title bar for dragging. DragMove throws if the button
			// is no longer down, and that exception is ignored.
			header.MouseLeftButtonDown += (s, e) => {
				if (e.ClickCount == 1) { try { DragMove (); } catch { } }
			};

			var dock = new DockPanel ();
			DockPanel.SetDock (header, Dock.Top); dock.Children.Add (header);
			dock.Children.Add (new Rectangle { Height = 1, Fill = B ("#38383A"), VerticalAlignment = VerticalAlignment.Top });
			// Children[1] is the separator, so it docks just under the header; the last child
			// added fills the remaining space.
			DockPanel.SetDock (dock.Children[1], Dock.Top);

			if (map != null) {
				var stack = new Grid ();
				stack.Children.Add (map);
				card.Child = body;
				card.Width = 300; card.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
				card.Margin = new Thickness (8); card.Background = B ("#EB1C1C1E");
				card.CornerRadius = new CornerRadius (12);
				card.BorderBrush = B ("#3A3A3C"); card.BorderThickness = new Thickness (1);
				card.Visibility = Visibility.Collapsed;
				stack.Children.Add (card);
				// 316 is the card's width of 300 plus its 8 margin on each side, which keeps the
				// map clear of the card.
				map.Selected += o => { map.RightInset = 316; Nav (o, false); card.Visibility = Visibility.Visible; };
				dock.Children.Add (stack);
			} else {
				dock.Children.Add (body);
			}

			// The 10 margin leaves transparent room inside the window for the drop shadow.
			Content = new Border {
				Background = B ("#1C1C1E"), CornerRadius = new CornerRadius (14),
				BorderBrush = B ("#48484A"), BorderThickness = new Thickness (1), Child = dock,
				Margin = new Thickness (10),
				Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Direction = 270, Opacity = 0.5 }
			};
			KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close (); };
			// FillBehavior.Stop releases the fade-in once it ends; if it held, it would keep
			// overriding the opacity set by the button.
			Loaded += (s, e) => BeginAnimation (OpacityProperty,
				new System.Windows.Media.Animation.DoubleAnimation (0, 1, System.TimeSpan.FromMilliseconds (180)) { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
			open.Add (this);
			Closed += (s, e) => open.Remove (this);
		}
		Border Btn (string glyph, string tip, Action click) {
			var b = new Border {
				Width = 28, Height = 28, CornerRadius = new CornerRadius (7),
				Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
				ToolTip = tip, Margin = new Thickness (2, 0, 0, 0),
				Child = new TextBlock { Text = glyph, FontFamily = Icons, FontSize = 12, Foreground = B ("#F5F5F7"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
			};
			b.MouseEnter += (s, e) => b.Background = B ("#26FFFFFF");
			b.MouseLeave += (s, e) => b.Background = Brushes.Transparent;
			// Marking the press as handled stops it bubbling to the header, where DragMove would
			// capture the mouse and the click would be lost.
			b.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
			b.MouseLeftButtonUp += (s, e) => { click (); e.Handled = true; };
			return b;
		}
		void Nav (object target, bool push = true) {
			// The first page, and reloading the same object, add nothing to history.
			if (push && current != null && !ReferenceEquals (current, target)) history.Push (current);
			current = target;
			// Map windows keep their fixed heading and title.
			if (map == null) {
				heading.Text = WikiView.KindLabel (target) + " · " + WikiView.TitleOf (target);
				Title = WikiView.TitleOf (target) + " · ROB RUN 攻略";
			}
			this.back.Visibility = history.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
			// Links in the built page call Nav with push true, so following them adds to history.
			body.Content = owner.BuildDetail (target, o => Nav (o), main: false);
			body.ScrollToTop ();
		}
	}
}
