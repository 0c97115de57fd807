using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Launcher.Controls;

/// <summary>
/// Shows the image of a button's state (normal, hover, pressed) and moves its caption down while
/// it is pressed.
/// </summary>
public static class ButtonStates
{
    public static void Attach(Button button, Control normal, Control hover, Control pressed, Control caption, double shift)
    {
        void Update()
        {
            bool isPressed = button.IsPressed;
            bool isHover = button.IsPointerOver && !isPressed;
            normal.IsVisible = !isPressed && !isHover;
            hover.IsVisible = isHover;
            pressed.IsVisible = isPressed;
            caption.RenderTransform = isPressed ? new TranslateTransform(0, shift) : null;
        }

        button.PropertyChanged += (sender, e) =>
        {
            if (e.Property == Button.IsPressedProperty || e.Property == InputElement.IsPointerOverProperty)
                Update();
        };
        Update();
    }
}
