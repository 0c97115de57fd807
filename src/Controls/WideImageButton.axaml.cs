/*
 * A user control that wraps an inner button defined in its markup and exposes styled properties
 * for background and per-state images, width settings, margin and text styling. The constructor
 * loads the markup, passes the inner button, three image elements and a text element to
 * ButtonStates.Attach, and then re-raises the inner button's clicks as this control's own Click
 * routed event. Because they are styled properties, all of these settings can be set from styles
 * or bindings as well as from code.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Launcher.Controls;

public partial class WideImageButton : UserControl
{
    /// <summary>
    /// Registered with bubbling routing, so an ancestor can also handle the click through
    /// AddHandler with this field, without subscribing to the control itself.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> ClickEvent =
        RoutedEvent.Register<WideImageButton, RoutedEventArgs>(nameof(Click), RoutingStrategies.Bubble);

    /// <summary>
    /// A CLR wrapper over the routed event, so `Click +=` goes through the routed-event system
    /// rather than a plain delegate field.
    /// </summary>
    public event EventHandler<RoutedEventArgs>? Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    public static readonly StyledProperty<IImage?> BackgroundImageProperty =
        AvaloniaProperty.Register<WideImageButton, IImage?>(nameof(BackgroundImage));

    /// <summary>
    /// The default of 10 applies until a value is set or styled. BackgroundCenterWidth below
    /// defaults to 0.
    /// </summary>
    public static readonly StyledProperty<int> BackgroundCapWidthProperty =
        AvaloniaProperty.Register<WideImageButton, int>(nameof(BackgroundCapWidth), 10);

    public static readonly StyledProperty<int> BackgroundCenterWidthProperty =
        AvaloniaProperty.Register<WideImageButton, int>(nameof(BackgroundCenterWidth), 0);

    public static readonly StyledProperty<Thickness> ButtonMarginProperty =
        AvaloniaProperty.Register<WideImageButton, Thickness>(nameof(ButtonMargin));

    public static readonly StyledProperty<IImage?> NormalImageProperty =
        AvaloniaProperty.Register<WideImageButton, IImage?>(nameof(NormalImage));

    public static readonly StyledProperty<IImage?> HoverImageProperty =
        AvaloniaProperty.Register<WideImageButton, IImage?>(nameof(HoverImage));

    public static readonly StyledProperty<IImage?> PressedImageProperty =
        AvaloniaProperty.Register<WideImageButton, IImage?>(nameof(PressedImage));

    /// <summary>
    /// Registered separately from BackgroundCapWidth, with the same default of 10, so the two can
    /// be set independently.
    /// </summary>
    public static readonly StyledProperty<int> CapWidthProperty =
        AvaloniaProperty.Register<WideImageButton, int>(nameof(CapWidth), 10);

    public static readonly StyledProperty<int> CenterWidthProperty =
        AvaloniaProperty.Register<WideImageButton, int>(nameof(CenterWidth), 0);

    /// <summary>
    /// The default is an empty string rather than null, so the non-nullable getter returns ""
    /// before any text is assigned.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<WideImageButton, string>(nameof(Text), "");

    public static readonly StyledProperty<double> TextFontSizeProperty =
        AvaloniaProperty.Register<WideImageButton, double>(nameof(TextFontSize), 10);

    public static readonly StyledProperty<FontWeight> TextFontWeightProperty =
        AvaloniaProperty.Register<WideImageButton, FontWeight>(nameof(TextFontWeight), FontWeight.SemiBold);

    /// <summary>
    /// Text is drawn in white unless another brush is set. A null brush is allowed by the type.
    /// </summary>
    public static readonly StyledProperty<IBrush?> TextForegroundProperty =
        AvaloniaProperty.Register<WideImageButton, IBrush?>(nameof(TextForeground), Brushes.White);

    public IImage? BackgroundImage
    {
        get => GetValue(BackgroundImageProperty);
        set => SetValue(BackgroundImageProperty, value);
    }

    public int BackgroundCapWidth
    {
        get => GetValue(BackgroundCapWidthProperty);
        set => SetValue(BackgroundCapWidthProperty, value);
    }

    public int BackgroundCenterWidth
    {
        get => GetValue(BackgroundCenterWidthProperty);
        set => SetValue(BackgroundCenterWidthProperty, value);
    }

    public Thickness ButtonMargin
    {
        get => GetValue(ButtonMarginProperty);
        set => SetValue(ButtonMarginProperty, value);
    }

    public IImage? NormalImage
    {
        get => GetValue(NormalImageProperty);
        set => SetValue(NormalImageProperty, value);
    }

    public IImage? HoverImage
    {
        get => GetValue(HoverImageProperty);
        set => SetValue(HoverImageProperty, value);
    }

    public IImage? PressedImage
    {
        get => GetValue(PressedImageProperty);
        set => SetValue(PressedImageProperty, value);
    }

    public int CapWidth
    {
        get => GetValue(CapWidthProperty);
        set => SetValue(CapWidthProperty, value);
    }

    public int CenterWidth
    {
        get => GetValue(CenterWidthProperty);
        set => SetValue(CenterWidthProperty, value);
    }

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public double TextFontSize
    {
        get => GetValue(TextFontSizeProperty);
        set => SetValue(TextFontSizeProperty, value);
    }

    public FontWeight TextFontWeight
    {
        get => GetValue(TextFontWeightProperty);
        set => SetValue(TextFontWeightProperty, value);
    }

    public IBrush? TextForeground
    {
        get => GetValue(TextForegroundProperty);
        set => SetValue(TextForegroundProperty, value);
    }

    public WideImageButton()
    {
        // This must run first, because it loads the markup that provides PART_Button, ImgNormal,
        // ImgHover, ImgPressed and BtnText, which are used below.
        InitializeComponent();

        ButtonStates.Attach(PART_Button, ImgNormal, ImgHover, ImgPressed, BtnText, 2);

        // The inner button's Click is turned into a new ClickEvent raised on this control, so the
        // click comes from the WideImageButton rather than from its internal part, and it then
        // bubbles up from here.
        PART_Button.Click += (_, _) => RaiseEvent(new RoutedEventArgs(ClickEvent));
    }
}
