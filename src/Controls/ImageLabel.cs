/*
 * Avalonia user control that draws text over a background image with a glowing drop shadow,
 * exposing its look as styled properties with plain CLR wrappers. The shadow is built once in the
 * constructor and rebuilt whenever one of the three shadow properties changes, and each rebuild
 * replaces the effect on the LabelText element.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Launcher.Controls;

public partial class ImageLabel : UserControl
{
    public static readonly StyledProperty<IImage> BackgroundImageProperty =
        AvaloniaProperty.Register<ImageLabel, IImage>(nameof(BackgroundImage));

    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<ImageLabel, string>(nameof(Text));

    public static readonly StyledProperty<FontFamily> TextFontFamilyProperty =
        AvaloniaProperty.Register<ImageLabel, FontFamily>(nameof(TextFontFamily), FontFamily.Default);

    public static readonly StyledProperty<double> TextFontSizeProperty =
        AvaloniaProperty.Register<ImageLabel, double>(nameof(TextFontSize), 14d);

    public static readonly StyledProperty<FontWeight> TextFontWeightProperty =
        AvaloniaProperty.Register<ImageLabel, FontWeight>(nameof(TextFontWeight), FontWeight.SemiBold);

    /// <summary>
    /// This default brush is one instance, shared by every ImageLabel that does not set its own
    /// TextColor.
    /// </summary>
    public static readonly StyledProperty<IBrush> TextColorProperty =
        AvaloniaProperty.Register<ImageLabel, IBrush>(nameof(TextColor), new SolidColorBrush(Color.FromRgb(255, 236, 80)));

    public static readonly StyledProperty<Color> ShadowColorProperty =
        AvaloniaProperty.Register<ImageLabel, Color>(nameof(ShadowColor), Color.FromRgb(255, 138, 0));

    public static readonly StyledProperty<double> ShadowBlurProperty =
        AvaloniaProperty.Register<ImageLabel, double>(nameof(ShadowBlur), 15d);

    /// <summary>
    /// A depth of 0 keeps the shadow centred behind the text, so it reads as a glow rather than an
    /// offset shadow.
    /// </summary>
    public static readonly StyledProperty<double> ShadowDepthProperty =
        AvaloniaProperty.Register<ImageLabel, double>(nameof(ShadowDepth), 0d);

    public IImage BackgroundImage
    {
        get => GetValue(BackgroundImageProperty);
        set => SetValue(BackgroundImageProperty, value);
    }

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public FontFamily TextFontFamily
    {
        get => GetValue(TextFontFamilyProperty);
        set => SetValue(TextFontFamilyProperty, value);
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

    public IBrush TextColor
    {
        get => GetValue(TextColorProperty);
        set => SetValue(TextColorProperty, value);
    }

    public Color ShadowColor
    {
        get => GetValue(ShadowColorProperty);
        set => SetValue(ShadowColorProperty, value);
    }

    public double ShadowBlur
    {
        get => GetValue(ShadowBlurProperty);
        set => SetValue(ShadowBlurProperty, value);
    }

    public double ShadowDepth
    {
        get => GetValue(ShadowDepthProperty);
        set => SetValue(ShadowDepthProperty, value);
    }

    public ImageLabel()
    {
        InitializeComponent();
        // Applies the default shadow values, which never raise a property change on their own. It
        // must come after InitializeComponent, because UpdateShadow writes to LabelText without a
        // null check.
        UpdateShadow();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Property changes can arrive while LabelText is still null, such as before
        // InitializeComponent has run. This guard skips the rebuild in that case.
        if (LabelText != null)
        {
            if (change.Property == ShadowColorProperty ||
                change.Property == ShadowBlurProperty ||
                change.Property == ShadowDepthProperty)
            {
                UpdateShadow();
            }
        }
    }

    private void UpdateShadow()
    {
        // Splits the depth evenly over X and Y at 45 degrees, so the offset length equals
        // ShadowDepth. For example, depth 10 gives about 7.07 on each axis, and √(7.07² + 7.07²) ≈
        // 10. A negative depth moves the shadow up and to the left.
        double offsetXY = ShadowDepth / Math.Sqrt(2);
        
        var shadowEffect = new DropShadowEffect
        {
            Color = ShadowColor,
            BlurRadius = ShadowBlur,
            OffsetX = offsetXY,
            OffsetY = offsetXY,
            Opacity = 1.0,
        };
        
        // Assigning a new effect object replaces whatever shadow was there before.
        LabelText.Effect = shadowEffect;
    }
}
