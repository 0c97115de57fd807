/*
 * A user control with a bindable Text styled property that defaults to an empty string, and with
 * its TipText element set to antialiased text rendering.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Launcher.Controls
{
    public partial class HelpBubble : UserControl
    {
        public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<HelpBubble, string>(nameof(Text), "");

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public HelpBubble()
        {
            InitializeComponent();

            // Runs after InitializeComponent because TipText only exists once the markup has
            // loaded.
            RenderOptions.SetTextRenderingMode(TipText, TextRenderingMode.Antialias);
        }
    }
}
