/*
 * Displays one news card whose icon, title, description and link are styled properties that XAML
 * can set. The constructor wires the hover effect: when the pointer enters, the title is
 * recoloured, the content slides right and a background fades in, and leaving restores all three.
 * A left press is marked handled on GridRoot, and the matching left release passes Url to
 * OS.OpenUrl, logging any exception instead of letting it escape the handler.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Launcher
{
	/// <summary>Single news card with hover (slide-right, highlighted title) and click (open URL).</summary>
	public partial class NewsItemControl : UserControl
	{
		private const double HoverShift = 12;
		/// <summary>
		/// Parsed once and shared by every card.
		/// </summary>
		private static readonly IBrush HoverTitleBrush = new SolidColorBrush(Color.Parse("#01ffe5"));
		private static readonly TimeSpan HoverDuration = TimeSpan.FromSeconds(0.1);

		public static readonly StyledProperty<IImage> IconSourceProperty =
			AvaloniaProperty.Register<NewsItemControl, IImage>(nameof(IconSource));

		public static readonly StyledProperty<string> TitleProperty =
			AvaloniaProperty.Register<NewsItemControl, string>(nameof(Title));

		public static readonly StyledProperty<string> DescriptionProperty =
			AvaloniaProperty.Register<NewsItemControl, string>(nameof(Description));

		public static readonly StyledProperty<string> UrlProperty =
			AvaloniaProperty.Register<NewsItemControl, string>(nameof(Url));

		/// <summary>
		/// Set as ContentRoot's render transform, so changing its X moves the content without
		/// changing layout.
		/// </summary>
		private readonly TranslateTransform contentMove = new();

		public NewsItemControl()
		{
			InitializeComponent();

			ContentRoot.RenderTransform = contentMove;
			// Without these transitions, the hover changes to X and Opacity would jump at once;
			// with them, both animate over HoverDuration.
			contentMove.Transitions = new Transitions {
				new DoubleTransition { Property = TranslateTransform.XProperty, Duration = HoverDuration }
			};
			HoverBackground.Transitions = new Transitions {
				new DoubleTransition { Property = Visual.OpacityProperty, Duration = HoverDuration }
			};

			PointerEntered += (_, _) => {
				TitleBlock.Foreground = HoverTitleBrush;
				contentMove.X = HoverShift;
				HoverBackground.Opacity = 1;
			};
			PointerExited += (_, _) => {
				TitleBlock.Foreground = Brushes.White;
				contentMove.X = 0;
				HoverBackground.Opacity = 0;
			};
			GridRoot.PointerPressed += (_, e) => {
				// A left press is handled, so the window does not start a move and the release reaches the card.
				if (e.GetCurrentPoint(GridRoot).Properties.IsLeftButtonPressed) {
					e.Handled = true;
				}
			};
			GridRoot.PointerReleased += (_, e) => {
				// A null or empty Url makes the click do nothing.
				if (e.InitialPressMouseButton == MouseButton.Left && !string.IsNullOrEmpty(Url)) {
					try {
						OS.OpenUrl(Url);
					} catch (Exception ex) {
						Log.Write("NewsItemControl: " + ex.Message);
					}
				}
			};
		}

		public IImage IconSource { get => GetValue(IconSourceProperty); set => SetValue(IconSourceProperty, value); }
		public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
		public string Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
		public string Url { get => GetValue(UrlProperty); set => SetValue(UrlProperty, value); }
	}
}
