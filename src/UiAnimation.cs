/*
 * Fades a control's opacity with a 15 ms dispatcher timer, computing each step from real elapsed
 * time so late ticks don't slow the fade.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Threading;

namespace Launcher;

internal static class UiAnimation
{
    /// <summary>Moves Opacity from one value to the other in ms milliseconds, then runs completed.</summary>
    public static void Fade(Visual control, double from, double to, int ms, Action completed)
    {
        control.Opacity = from;
        var clock = Stopwatch.StartNew();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
        timer.Tick += (s, e) =>
        {
            // Example: from 0 to 1 over 300 ms, at 150 ms elapsed part is 0.5 and Opacity 0.5;
            // Max(1, ms) avoids a division by zero.
            double part = Math.Min(1.0, clock.ElapsedMilliseconds / (double)Math.Max(1, ms));
            control.Opacity = from + (to - from) * part;
            if (part < 1.0)
                return;
            timer.Stop();
            completed?.Invoke();
        };
        timer.Start();
    }
}
