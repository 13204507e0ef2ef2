/*
 * Runs the startup liquid view in its own borderless, transparent window on a dedicated STA thread
 * with its own dispatcher, so it keeps animating while the main UI thread is busy. StartEarly
 * shows it before the shell exists, at the remembered bounds, and parks the host in a static slot
 * that TakeEarly hands over once. Afterwards AttachOwner, SetLevel, Move, ReadState and Close each
 * marshal onto the overlay dispatcher and null-check the window there. SetLevel, Move and Close
 * only post and return; AttachOwner and ReadState wait at most 500 ms.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MelreTec.Common;
using Melretec.View;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Windows.Forms;

namespace MelreTec.View.Shell
{
    public sealed class StartupOverlayHost
    {
        /// <summary>
        /// Starting wave height for the early overlay, as a fraction of the window height: 0.08
        /// puts the surface near the bottom.
        /// </summary>
        public const double LaunchLevel = 0.08;
        private const double ShellCornerRadius = 14;
        /// <summary>
        /// Set by StartEarly, cleared by TakeEarly; stays null if the early start failed.
        /// </summary>
        static StartupOverlayHost _early;

        private System.Windows.Threading.Dispatcher _dispatcher;
        private OverlayWindow _window;
        /// <summary>
        /// Written on the calling thread when the start times out and read on the overlay thread,
        /// hence volatile.
        /// </summary>
        private volatile bool _abandoned;

        /// <summary>
        /// Instances come only from TryStart, which fills in the dispatcher.
        /// </summary>
        StartupOverlayHost() { }

        // Shows the overlay before the real shell exists, at the remembered window bounds.
        public static void StartEarly()
        {
            try
            {
                UserPreferences prefs = new UserPreferences();
                Rect b = new Rect(prefs.WindowLeft, prefs.WindowTop, prefs.WindowWidth, prefs.WindowHeight);
                double cornerRadius = ShellCornerRadius;
                if (prefs.WindowState == System.Windows.WindowState.Maximized)
                {
                    // A maximized shell fills the monitor's work area, so track that instead of
                    // the remembered bounds.
                    double scale;
                    // Screen works in device pixels while the bounds are in DIPs: at 144 DPI the
                    // scale is 1.5, so a left edge of 100 DIP becomes 150 px, and the work area is
                    // divided back by 1.5.
                    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96.0;
                    Rectangle area = Screen.FromRectangle(new Rectangle(
                        (int)(b.X * scale), (int)(b.Y * scale),
                        (int)(b.Width * scale), (int)(b.Height * scale))).WorkingArea;
                    b = new Rect(area.X / scale, area.Y / scale, area.Width / scale, area.Height / scale);
                    // A maximized shell has no rounded corners.
                    cornerRadius = 0;
                }
                // No owner exists yet, so TryStart makes this window Topmost instead.
                _early = TryStart(IntPtr.Zero, b, cornerRadius, LaunchLevel, out Exception ex);
                if (_early == null) StartupTimingLog.Mark(@"Early overlay failed: " + ex.Message);
            }
            catch (Exception ex) { StartupTimingLog.Mark(@"Early overlay failed: " + ex.Message); }
        }

        /// <summary>
        /// Hands the early host over once; a second call returns null.
        /// </summary>
        public static StartupOverlayHost TakeEarly()
        {
            var host = _early;
            _early = null;
            return host;
        }

        /// <summary>
        /// Parents the overlay under the shell and clears its Topmost flag, waiting at most
        /// 500 ms; on timeout the same change is posted to the overlay thread instead.
        /// </summary>
        public void AttachOwner(IntPtr ownerHwnd)
        {
            try
            {
                // Send priority jumps the queue; the 500 ms limit makes Invoke throw
                // TimeoutException if the overlay thread is busy, rather than blocking the caller.
                _dispatcher.Invoke(() =>
                {
                    if (_window == null) return;
                    new WindowInteropHelper(_window).Owner = ownerHwnd;
                    _window.Topmost = false;
                }, System.Windows.Threading.DispatcherPriority.Send,
                    CancellationToken.None, TimeSpan.FromMilliseconds(500));
            }
            catch (TimeoutException)
            {
                StartupTimingLog.Mark(@"Overlay owner attach deferred");
                // The posted action still runs later, once the overlay dispatcher gets to it.
                _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() =>
                {
                    if (_window == null) return;
                    new WindowInteropHelper(_window).Owner = ownerHwnd;
                    _window.Topmost = false;
                }));
            }
        }

        public static StartupOverlayHost TryStart(IntPtr ownerHwnd, Rect boundsDip, double cornerRadius, double level, out Exception error)
        {
            var host = new StartupOverlayHost();
            // Signalled after the window-creation action is queued but before the dispatcher loop
            // runs, or when setup throws. TryStart therefore waits for the thread and dispatcher,
            // not for the window to appear.
            var ready = new ManualResetEventSlim();
            Exception failure = null;
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    host._dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                    // Marking errors handled keeps the overlay dispatcher loop alive after a
                    // rendering error on this thread.
                    host._dispatcher.UnhandledException += (s, e) =>
                    {
                        StartupTimingLog.Mark(@"Overlay window error: " + e.Exception.Message);
                        e.Handled = true; // Contain cosmetic rendering errors; never close shell
                    };
                    // Runs only once Dispatcher.Run below starts pumping.
                    host._dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                    {
                        try
                        {
                            // Abandoned before this ran: skip the window and shut the thread down.
                            if (host._abandoned) { host._dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal); return; }
                            var w = new OverlayWindow(level, boundsDip, cornerRadius);
                            // Without an owner, Topmost keeps the overlay above other windows
                            // until AttachOwner clears it.
                            if (ownerHwnd == IntPtr.Zero)
                                w.Topmost = true;
                            else
                                new WindowInteropHelper(w).Owner = ownerHwnd;
                            w.Show();
                            host._window = w;
                            StartupTimingLog.Mark(@"Overlay window shown");
                        }
                        catch (Exception ex)
                        {
                            StartupTimingLog.Mark(@"Overlay window failed: " + ex.Message);
                            // Ending the loop lets the thread exit; _window stays null, so later
                            // posted calls do nothing.
                            host._dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
                        }
                    }));
                    ready.Set();
                    System.Windows.Threading.Dispatcher.Run();
                }
                catch (Exception ex)
                {
                    failure = ex;
                    ready.Set();
                }
            });
            // WPF windows need an STA thread; as a background thread it cannot keep the process
            // alive.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.IsBackground = true;
            thread.Name = "Clariti startup overlay";
            thread.Start();
            // After 3 s the caller gives up, even if the thread is still starting.
            if (!ready.Wait(TimeSpan.FromSeconds(3)))
            {
                // Mark the host abandoned so a late start skips creating the window.
                host._abandoned = true;
                failure = new TimeoutException("The startup overlay thread did not start in time.");
            }
            error = failure;
            // On failure the host is discarded and the caller gets null plus the cause.
            return failure == null ? host : null;
        }

        public void SetLevel(double fraction)
        {
            // Posted at normal priority; the wave glides to the new level instead of jumping.
            _dispatcher.BeginInvoke(new Action(() => _window?.Liquid.SetLevel(fraction, animate: true)));
        }

        public void Move(Rect boundsDip, double cornerRadius)
        {
            _dispatcher.BeginInvoke(new Action(() => _window?.SetBounds(boundsDip, cornerRadius)));
        }

        // Reads the wave phases and level on the overlay's own thread. null when the window is
        // gone or the dispatcher does not answer within 500 ms.
        public (double Front, double Back, double Level)? ReadState()
        {
            try
            {
                // Returns null when no window was created or it is gone.
                return _dispatcher.Invoke(() =>
                {
                    if (_window == null) return ((double Front, double Back, double Level)?)null;
                    var p = _window.Liquid.GetWavePhase();
                    return (p.Front, p.Back, _window.Liquid.GetLevel());
                }, DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromMilliseconds(500));
            }
            catch (TimeoutException) { return null; }
        }

        public void Close()
        {
            // Closes the window, then ends the dispatcher loop so the overlay thread finishes.
            _dispatcher.BeginInvoke(new Action(() => { _window?.Close(); _dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal); }));
        }

        private sealed class OverlayWindow : Window
        {
            public StartupLiquidView Liquid { get; }
            public OverlayWindow(double level, Rect boundsDip, double cornerRadius)
            {
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                ShowInTaskbar = false;
                ShowActivated = false;
                // WPF accepts AllowsTransparency only with WindowStyle.None; the transparent
                // background lets the clipped corners show what lies behind.
                AllowsTransparency = true;
                Background = System.Windows.Media.Brushes.Transparent;
                Liquid = new StartupLiquidView();
                // Height is still 0 here, so the level is only stored and takes effect at the
                // first size change.
                Liquid.SetLevel(level);
                Content = Liquid;
                SetBounds(boundsDip, cornerRadius);
                // Waves start only after the window is loaded.
                Loaded += (s, e) => Liquid.StartWaves();
            }

            /// <summary>
            /// Moves and resizes the window, then reclips the view to the same size; a radius of 0
            /// gives square corners.
            /// </summary>
            public void SetBounds(Rect b, double cornerRadius)
            {
                Left = b.Left;
                Top = b.Top;
                Width = b.Width;
                Height = b.Height;
                // Same rounding as the real window's own client region.
                Liquid.Clip = new System.Windows.Media.RectangleGeometry(
                    new Rect(0, 0, b.Width, b.Height), cornerRadius, cornerRadius);
            }
        }
    }
}
