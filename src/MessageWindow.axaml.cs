/*
 * Shows a modal message with a title and body text and makes the window taller when the text would
 * not fit. ShowMessage logs the message, builds the window, fills it through SetMessage and then
 * calls ShowDialogBlocking with the owner. GrowToFitText works out how much room the text has
 * inside the content grid and measures the text at that width. It adds any overflow, capped by the
 * primary screen's work area, to the window, canvas and grid heights, then moves and stretches the
 * canvas border pieces to match. The close control and the OK button both end in the same faded
 * close.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Controls.Shapes;

namespace Launcher 
{
    public partial class MessageWindow : LauncherWindow 
    {
        public MessageWindow() 
        {
            InitializeComponent(true);
            InitLauncherWindow(MainCanvas);
        }

        public static void ShowMessage(Window owner, string title, string text) 
        {
            Log.Write("Message: " + title + ": " + text);
            var mw = new MessageWindow();
            mw.SetMessage(title, text);
            mw.ShowDialogBlocking(owner);
        }

        public void SetMessage(string title, string text) 
        {
            TitleLabel.Text = title;
            MessageText.Text = text;
            // Growth only ever adds height, so a second call with shorter text leaves the window
            // at its taller size.
            GrowToFitText();
        }

        private void GrowToFitText() 
        {
            // Measure current size
            Measure(new Size(Width, Height)); // Width and height as given

            // Dimensions of border box and margin
			Thickness borderMargin = MessageBorder.Margin;
			Thickness borderPadding = MessageBorder.Padding;
			Thickness borderBorder = MessageBorder.BorderThickness;
			Thickness iconMargin = MessageIcon.Margin;

            // Calculate max allowed size of text field
			double measureWidth = ContentGrid.Width 
                - borderMargin.Left - borderMargin.Right
                - borderPadding.Left - borderPadding.Right
				- borderBorder.Left - borderBorder.Right
				- MessageIcon.Width
                - iconMargin.Left - iconMargin.Right;
			// What remains after removing the title row, button row and border box insets is the
			// room the text has in the middle row.
			double measureHeight = ContentGrid.Height
                - ContentGrid.RowDefinitions[0].Height.Value // Title area height (zero if not visible)
                - ContentGrid.RowDefinitions[2].Height.Value // Button area height                
				- borderMargin.Top - borderMargin.Bottom
                - borderPadding.Top - borderPadding.Bottom
                - borderBorder.Top - borderBorder.Bottom;

            // An unbounded height lets DesiredSize report the full wrapped height at the fixed
            // width.
            MessageText.Measure(new Size(measureWidth, double.PositiveInfinity));

            var area = MessageText.DesiredSize;
            var extraTextHeight = area.Height - measureHeight;
            // For example, text needing 130.4 with 100 of room gives a ceiling of 31; with a 600
            // work area and Height 580 the cap cuts it to 20.
            var heightToAdd = Math.Min(Math.Ceiling(extraTextHeight), WorkAreaHeight() - Height);
            // Zero or less means the text already fits or the window already fills the work area.
            if (heightToAdd <= 0) 
            {
                return;
            }
            // Root window size adjustment
            Height += heightToAdd;
            // Parents of grid grow too
            MainCanvas.Height += heightToAdd;
            ContentGrid.Height += heightToAdd;

            // Move bottom border down to new window height
            var bottomTop = Canvas.GetTop(WindowBorderBottom) + heightToAdd;
            Canvas.SetTop(WindowBorderBottom, bottomTop);
            // The glow moves by the same amount, so it keeps its offset from the bottom border.
            Canvas.SetTop(WindowBorderBottomGlow, Canvas.GetTop(WindowBorderBottomGlow) + heightToAdd);
            // Resize middle border to fill gap to new bottom
            double middleHeight = bottomTop + 4 - Canvas.GetTop(WindowBorderMiddle);
            if (middleHeight > 0) 
            {
                WindowBorderMiddle.Height = middleHeight;
                WindowBorderMiddle.IsVisible = true;
            }
        }

        private double WorkAreaHeight() 
        {
            try 
            {
                var s = Screens.Primary;
                if (s != null && s.Scaling > 0) 
                {
                    var area = s.WorkingArea;
                    // WorkingArea is in device pixels, so dividing by Scaling gives window units:
                    // 1040 at 1.25 gives 832.
                    return area.Height / s.Scaling;
                }
            }
            catch (Exception) 
            {
            }
            // Cannot be sure about workarea... just allow huge windows for the time being... :(
            return Double.PositiveInfinity;
        }

        private void closeMessageWindow() 
        {
            CloseWithFade();
        }

        private void Close_PreviewMouseLeftButtonUp(object sender, RoutedEventArgs e) 
        {
            closeMessageWindow();
        }

        private void Ok_Click(object sender, RoutedEventArgs e) 
        {
            closeMessageWindow();
        }
    }
}
