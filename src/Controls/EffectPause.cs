using Avalonia;
using Avalonia.Controls;

namespace Launcher.Controls;

/// <summary>
/// Inherited flag that tells the ambient effects under a control to stop while nobody sees them.
/// </summary>
public static class EffectPause
{
    public static readonly AttachedProperty<bool> PausedProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Paused", typeof(EffectPause), false, inherits: true);

    public static void SetPaused(AvaloniaObject target, bool paused) => target.SetValue(PausedProperty, paused);

    public static bool GetPaused(AvaloniaObject target) => target.GetValue(PausedProperty);
}
