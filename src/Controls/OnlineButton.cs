/*
 * Avalonia user control that wraps an inner button, PART_Button, and exposes styled properties for
 * background images, two text lines, two icons and an online-count badge. The constructor passes
 * the inner button's clicks on as the control's own bubbling Click event. It also mirrors the
 * button's pointer-over and pressed states onto the BgHover layer and the ContentRoot position.
 * OnPropertyChanged shows or hides the badge parts from OnlineCount and dims the whole control
 * while IsEnabled is false. The named parts are created by InitializeComponent, so every use of
 * them depends on that call having run first.
 */
#nullable enable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Launcher.Controls;

public partial class OnlineButton : UserControl
{
    /// <summary>
    /// Registered with the Bubble strategy, so handlers on ancestor elements receive it too. In the
    /// shown code it is raised only by the constructor's forwarder.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> ClickEvent =
        RoutedEvent.Register<OnlineButton, RoutedEventArgs>(nameof(Click), RoutingStrategies.Bubble);

    public static readonly StyledProperty<IImage?> BackgroundImageSourceProperty =
        AvaloniaProperty.Register<OnlineButton, IImage?>(nameof(BackgroundImageSource));

    public static readonly StyledProperty<IImage?> HoverBackgroundImageSourceProperty =
        AvaloniaProperty.Register<OnlineButton, IImage?>(nameof(HoverBackgroundImageSource));

    public static readonly StyledProperty<double> HoverBrightnessOpacityProperty =
        AvaloniaProperty.Register<OnlineButton, double>(nameof(HoverBrightnessOpacity), 0.4);

    /// <summary>
    /// Defaults to the literal text "Text1", not to an empty string, so an instance that never sets
    /// it keeps that placeholder value. Text2 behaves the same way with "Text2".
    /// </summary>
    public static readonly StyledProperty<string> Text1Property =
        AvaloniaProperty.Register<OnlineButton, string>(nameof(Text1), "Text1");

    public static readonly StyledProperty<double> Text1FontSizeProperty =
        AvaloniaProperty.Register<OnlineButton, double>(nameof(Text1FontSize), 14);

    public static readonly StyledProperty<FontWeight> Text1FontWeightProperty =
        AvaloniaProperty.Register<OnlineButton, FontWeight>(nameof(Text1FontWeight), FontWeight.SemiBold);

    public static readonly StyledProperty<IBrush?> Text1ForegroundProperty =
        AvaloniaProperty.Register<OnlineButton, IBrush?>(nameof(Text1Foreground), Brushes.White);

    public static readonly StyledProperty<string> Text2Property =
        AvaloniaProperty.Register<OnlineButton, string>(nameof(Text2), "Text2");

    public static readonly StyledProperty<double> Text2FontSizeProperty =
        AvaloniaProperty.Register<OnlineButton, double>(nameof(Text2FontSize), 12);

    public static readonly StyledProperty<FontWeight> Text2FontWeightProperty =
        AvaloniaProperty.Register<OnlineButton, FontWeight>(nameof(Text2FontWeight), FontWeight.Normal);

    public static readonly StyledProperty<IBrush?> Text2ForegroundProperty =
        AvaloniaProperty.Register<OnlineButton, IBrush?>(nameof(Text2Foreground), Brushes.White);

    public static readonly StyledProperty<IImage?> Icon1SourceProperty =
        AvaloniaProperty.Register<OnlineButton, IImage?>(nameof(Icon1Source));

    public static readonly StyledProperty<IImage?> Icon2SourceProperty =
        AvaloniaProperty.Register<OnlineButton, IImage?>(nameof(Icon2Source));

    /// <summary>
    /// Both icons default to 16 by 16 with a margin of 5 on the left and right and none on top or
    /// bottom.
    /// </summary>
    public static readonly StyledProperty<double> Icon1WidthProperty =
        AvaloniaProperty.Register<OnlineButton, double>(nameof(Icon1Width), 16);

    public static readonly StyledProperty<double> Icon1HeightProperty =
        AvaloniaProperty.Register<OnlineButton, double>(nameof(Icon1Height), 16);

    public static readonly StyledProperty<Thickness> Icon1MarginProperty =
        AvaloniaProperty.Register<OnlineButton, Thickness>(nameof(Icon1Margin), new Thickness(5, 0, 5, 0));

    public static readonly StyledProperty<double> Icon2WidthProperty =
        AvaloniaProperty.Register<OnlineButton, double>(nameof(Icon2Width), 16);

    public static readonly StyledProperty<double> Icon2HeightProperty =
        AvaloniaProperty.Register<OnlineButton, double>(nameof(Icon2Height), 16);

    public static readonly StyledProperty<Thickness> Icon2MarginProperty =
        AvaloniaProperty.Register<OnlineButton, Thickness>(nameof(Icon2Margin), new Thickness(5, 0, 5, 0));

    /// <summary>
    /// The default of 0 raises no property change. UsersIcon and CounterBorder therefore keep the
    /// visibility the markup gives them until OnlineCount is first set to a different value.
    /// </summary>
    public static readonly StyledProperty<int> OnlineCountProperty =
        AvaloniaProperty.Register<OnlineButton, int>(nameof(OnlineCount), 0);

    public static readonly StyledProperty<IBrush?> CounterBackgroundProperty =
        AvaloniaProperty.Register<OnlineButton, IBrush?>(nameof(CounterBackground), Brushes.Green);

    public static readonly StyledProperty<IBrush?> CounterForegroundProperty =
        AvaloniaProperty.Register<OnlineButton, IBrush?>(nameof(CounterForeground), Brushes.White);

    public static readonly StyledProperty<double> CounterFontSizeProperty =
        AvaloniaProperty.Register<OnlineButton, double>(nameof(CounterFontSize), 12);

    public static readonly StyledProperty<FontWeight> CounterFontWeightProperty =
        AvaloniaProperty.Register<OnlineButton, FontWeight>(nameof(CounterFontWeight), FontWeight.SemiBold);

    /// <summary>
    /// Thickness order is left, top, right, bottom, so the badge gets 6 horizontal and 2 vertical
    /// padding. The margin below adds 8 on the left only.
    /// </summary>
    public static readonly StyledProperty<Thickness> CounterPaddingProperty =
        AvaloniaProperty.Register<OnlineButton, Thickness>(nameof(CounterPadding), new Thickness(6, 2, 6, 2));

    public static readonly StyledProperty<Thickness> CounterMarginProperty =
        AvaloniaProperty.Register<OnlineButton, Thickness>(nameof(CounterMargin), new Thickness(8, 0, 0, 0));

    public static readonly StyledProperty<CornerRadius> CounterCornerRadiusProperty =
        AvaloniaProperty.Register<OnlineButton, CornerRadius>(nameof(CounterCornerRadius), new CornerRadius(8));

    /// <summary>
    /// A plain event wrapper over the routed event. Subscribing with += is the same as calling
    /// AddHandler(ClickEvent, handler) on this control.
    /// </summary>
    public event EventHandler<RoutedEventArgs>? Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    public IImage? BackgroundImageSource
    {
        get => GetValue(BackgroundImageSourceProperty);
        set => SetValue(BackgroundImageSourceProperty, value);
    }

    public IImage? HoverBackgroundImageSource
    {
        get => GetValue(HoverBackgroundImageSourceProperty);
        set => SetValue(HoverBackgroundImageSourceProperty, value);
    }

    public double HoverBrightnessOpacity
    {
        get => GetValue(HoverBrightnessOpacityProperty);
        set => SetValue(HoverBrightnessOpacityProperty, value);
    }

    public string Text1
    {
        get => GetValue(Text1Property);
        set => SetValue(Text1Property, value);
    }

    public double Text1FontSize
    {
        get => GetValue(Text1FontSizeProperty);
        set => SetValue(Text1FontSizeProperty, value);
    }

    public FontWeight Text1FontWeight
    {
        get => GetValue(Text1FontWeightProperty);
        set => SetValue(Text1FontWeightProperty, value);
    }

    public IBrush? Text1Foreground
    {
        get => GetValue(Text1ForegroundProperty);
        set => SetValue(Text1ForegroundProperty, value);
    }

    public string Text2
    {
        get => GetValue(Text2Property);
        set => SetValue(Text2Property, value);
    }

    public double Text2FontSize
    {
        get => GetValue(Text2FontSizeProperty);
        set => SetValue(Text2FontSizeProperty, value);
    }

    public FontWeight Text2FontWeight
    {
        get => GetValue(Text2FontWeightProperty);
        set => SetValue(Text2FontWeightProperty, value);
    }

    public IBrush? Text2Foreground
    {
        get => GetValue(Text2ForegroundProperty);
        set => SetValue(Text2ForegroundProperty, value);
    }

    public IImage? Icon1Source
    {
        get => GetValue(Icon1SourceProperty);
        set => SetValue(Icon1SourceProperty, value);
    }

    public IImage? Icon2Source
    {
        get => GetValue(Icon2SourceProperty);
        set => SetValue(Icon2SourceProperty, value);
    }

    public double Icon1Width
    {
        get => GetValue(Icon1WidthProperty);
        set => SetValue(Icon1WidthProperty, value);
    }

    public double Icon1Height
    {
        get => GetValue(Icon1HeightProperty);
        set => SetValue(Icon1HeightProperty, value);
    }

    public Thickness Icon1Margin
    {
        get => GetValue(Icon1MarginProperty);
        set => SetValue(Icon1MarginProperty, value);
    }

    public double Icon2Width
    {
        get => GetValue(Icon2WidthProperty);
        set => SetValue(Icon2WidthProperty, value);
    }

    public double Icon2Height
    {
        get => GetValue(Icon2HeightProperty);
        set => SetValue(Icon2HeightProperty, value);
    }

    public Thickness Icon2Margin
    {
        get => GetValue(Icon2MarginProperty);
        set => SetValue(Icon2MarginProperty, value);
    }

    public int OnlineCount
    {
        get => GetValue(OnlineCountProperty);
        set => SetValue(OnlineCountProperty, value);
    }

    public IBrush? CounterBackground
    {
        get => GetValue(CounterBackgroundProperty);
        set => SetValue(CounterBackgroundProperty, value);
    }

    public IBrush? CounterForeground
    {
        get => GetValue(CounterForegroundProperty);
        set => SetValue(CounterForegroundProperty, value);
    }

    public double CounterFontSize
    {
        get => GetValue(CounterFontSizeProperty);
        set => SetValue(CounterFontSizeProperty, value);
    }

    public FontWeight CounterFontWeight
    {
        get => GetValue(CounterFontWeightProperty);
        set => SetValue(CounterFontWeightProperty, value);
    }

    public Thickness CounterPadding
    {
        get => GetValue(CounterPaddingProperty);
        set => SetValue(CounterPaddingProperty, value);
    }

    public Thickness CounterMargin
    {
        get => GetValue(CounterMarginProperty);
        set => SetValue(CounterMarginProperty, value);
    }

    public CornerRadius CounterCornerRadius
    {
        get => GetValue(CounterCornerRadiusProperty);
        set => SetValue(CounterCornerRadiusProperty, value);
    }

    public OnlineButton()
    {
        // Must run before anything else here, because it creates the PART_Button, BgHover and
        // ContentRoot fields that the handlers below use.
        InitializeComponent();

        // Raises a new RoutedEventArgs whose source is this control, not the inner Button.
        // Handlers of OnlineButton.Click therefore see the OnlineButton as the origin.
        PART_Button.Click += (_, __) => RaiseEvent(new RoutedEventArgs(ClickEvent, this));
        // The lambda reads the states from PART_Button itself rather than from e. Both the hover
        // and pressed visuals are recomputed whenever either state changes, so neither can go
        // stale.
        PART_Button.PropertyChanged += (sender, e) =>
        {
            // PropertyChanged fires for every property of the inner button. This filter limits the
            // visual updates to the two states that drive them.
            if (e.Property == Button.IsPressedProperty || e.Property == InputElement.IsPointerOverProperty)
            {
                // Toggling opacity hides the hover layer without removing it from layout. The
                // content therefore does not move when the pointer enters or leaves.
                BgHover.Opacity = PART_Button.IsPointerOver ? 1 : 0;
                // While pressed, the content is offset 1 pixel downward. Releasing the button sets
                // the transform back to null, so no offset is left behind. A new transform object
                // is created on each pressed update.
                ContentRoot.RenderTransform = PART_Button.IsPressed
                    ? new Avalonia.Media.TranslateTransform(0, 1)
                    : null;
            }
        };
    }

    /// <summary>
    /// Handles changes to this control's own properties, not the inner button's. The base call runs
    /// first so that Avalonia's own handling of the change still happens.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == OnlineCountProperty)
        {
            // Any non-zero value counts as visible, negatives included. For example, 3 or -1 show
            // both parts and 0 hides both. The icon and the badge always switch together.
            var visible = OnlineCount != 0;
            UsersIcon.IsVisible = visible;
            CounterBorder.IsVisible = visible;
        }
        else if (change.Property == IsEnabledProperty)
        {
            // Writes Opacity as a local value, replacing any Opacity a caller set directly.
            // Re-enabling the control restores 1, not the earlier value. The check uses IsEnabled
            // on this control only, so a disabled ancestor does not dim it.
            Opacity = IsEnabled ? 1 : 0.55;
        }
    }
}
