/*
 * Shows a window owned by the desktop main window. Whenever the main window moves to a screen at a
 * different origin, the child is shifted by the same offset. Failures while showing or
 * repositioning are swallowed, and showing falls back to an unowned Show.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;

namespace GARVARIA.UI.Helpers
{
    public static class WindowPinningHelper
    {
        /// <summary>
        /// Returns null when the app is not using the classic desktop lifetime or when no main
        /// window is set.
        /// </summary>
        public static Window? GetMainWindow()
            => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        public static void ShowPinnedToMain(this Window child)
        {
            if (child == null)
                return;

            var main = GetMainWindow();

            // Without a distinct main window there is no owner, so the child is shown on its own.
            if (main == null || main == child)
            {
                try { child.Show(); } catch (Exception) { }
                return;
            }

            try
            {
                // The move handler is attached before showing. If the owned Show fails, the child
                // is shown unowned and the handler stays attached until the child closes.
                AttachFollowMainWindow(child, main);
                child.Show(main);
            }
            catch (Exception)
            {
                try { child.Show(); } catch { }
            }
        }

        public static void AttachFollowMainWindow(Window child, Window main)
        {
            if (child == null || main == null || child == main)
                return;

            Screen? lastScreen = null;
            // Baseline screen. If it cannot be found here, the first move event records it instead
            // of moving the child.
            try { lastScreen = main.Screens?.ScreenFromWindow(main); } catch { }

            EventHandler<PixelPointEventArgs>? handler = null;
            handler = (_, _) =>
            {
                try
                {
                    var s = main.Screens?.ScreenFromWindow(main);
                    if (s == null)
                        return;

                    if (lastScreen == null)
                    {
                        lastScreen = s;
                        return;
                    }

                    // Moves within one screen do nothing. Only a switch to a screen whose origin
                    // differs shifts the child.
                    if (s == lastScreen || s.Bounds.Position == lastScreen.Bounds.Position)
                        return;

                    // Example: the main window moves from a screen at (0,0) to one at (1920,0), so
                    // dx is 1920 and a child at (300,200) moves to (2220,200).
                    int dx = s.Bounds.Position.X - lastScreen.Bounds.Position.X;
                    int dy = s.Bounds.Position.Y - lastScreen.Bounds.Position.Y;

                    child.Position = new PixelPoint(child.Position.X + dx, child.Position.Y + dy);
                    lastScreen = s;
                }
                catch (Exception)
                {
                    // Don't crash positioning logic for a cosmetic move
                }
            };

            main.PositionChanged += handler;
            // Unsubscribing on close stops the main window's event from keeping a reference to the
            // closed child through the handler.
            child.Closed += (_, _) =>
            {
                try { main.PositionChanged -= handler; } catch { }
            };
        }
    }
}
