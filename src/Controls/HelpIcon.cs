/*
 * Shows a popup tip while the pointer is over the icon, and a left click pins the tip open. A
 * static field tracks the one icon whose tip is open, so opening another icon closes the previous
 * one. While its tip is open, the icon listens on its host window for tunnelled pointer presses,
 * deactivation and moves, and any of these closes it. Close removes those subscriptions, clears
 * the pin and restores the normal colours. Detaching the icon from the visual tree also closes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;

using System;

namespace Launcher.Controls
{
    public partial class HelpIcon : UserControl
    {
        public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<HelpIcon, string>(nameof(Text), "");

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        private static readonly IBrush NormalBorderBrush = new SolidColorBrush(Color.Parse("#787882"));
        private static readonly IBrush NormalMarkBrush = new SolidColorBrush(Color.Parse("#adafc0"));

        private static readonly IBrush ActiveBrush = new SolidColorBrush(Color.Parse("#ffec50"));

        /// <summary>
        /// Shared by all icons; Close clears it only when it still refers to the closing icon.
        /// </summary>
        private static HelpIcon s_open = null;

        private bool m_pinned = false;
        private Window m_window = null;

        public HelpIcon()
        {
            InitializeComponent();

            PointerEntered += (sender, e) => Open();
            PointerExited += (sender, e) =>
            {
                if (!m_pinned)
                {
                    Close();
                }
            };

            PointerPressed += HelpIcon_PointerPressed;

            DetachedFromVisualTree += (sender, e) => Close();
        }

        public static void CloseOpen()
        {
            s_open?.Close();
        }

        private void HelpIcon_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            var pointProperties = e.GetCurrentPoint(this).Properties;
            if (!pointProperties.IsLeftButtonPressed)
            {
                return;
            }

            e.Handled = true;

            // A press on a pinned icon unpins and closes it. Otherwise the icon opens, which hover
            // may already have done, and is pinned so PointerExited leaves it open.
            if (m_pinned)
            {
                Close();
            }
            else
            {
                Open();
                m_pinned = true;
            }
        }

        private void Open()
        {
            if (s_open != null && s_open != this)
            {
                s_open.Close();
            }

            s_open = this;

            // s_open is already updated, and the early return keeps window handlers from being
            // attached twice.
            if (TipPopup.IsOpen)
            {
                return;
            }

            m_window = TopLevel.GetTopLevel(this) as Window;
            if (m_window != null)
            {
                // The tunnel strategy lets the window see presses before child controls can mark
                // them handled.
                m_window.AddHandler(InputElement.PointerPressedEvent, Window_PointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
                m_window.Deactivated += Window_Changed;
                m_window.PositionChanged += Window_Moved;
            }

            Circle.BorderBrush = ActiveBrush;
            Mark.Foreground = ActiveBrush;
            TipPopup.IsOpen = true;
        }

        public void Close()
        {
            m_pinned = false;

            if (s_open == this)
            {
                s_open = null;
            }

            if (m_window != null)
            {
                m_window.RemoveHandler(InputElement.PointerPressedEvent, Window_PointerPressed);
                m_window.Deactivated -= Window_Changed;
                m_window.PositionChanged -= Window_Moved;

                // Cleared so the next Open subscribes to whichever window then hosts the icon.
                m_window = null;
            }

            Circle.BorderBrush = NormalBorderBrush;
            Mark.Foreground = NormalMarkBrush;
            TipPopup.IsOpen = false;
        }

        private void Window_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Presses on the icon itself are left to HelpIcon_PointerPressed, which toggles the
            // pin.
            if (!IsPointerOver)
            {
                Close();
            }
        }

        private void Window_Changed(object sender, EventArgs e)
        {
            Close();
        }

        private void Window_Moved(object sender, PixelPointEventArgs e)
        {
            Close();
        }
    }
}
