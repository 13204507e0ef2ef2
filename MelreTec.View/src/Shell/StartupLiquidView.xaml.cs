using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelreTec.Common;

namespace MelreTec.View.Shell
{
    /// <summary>
    /// Startup view for Clariti: the logo on a themed backdrop, and two horizontally
    /// seamless sine-wave surfaces rising over it.
    ///
    /// Spirit-level rule: the wave and its surface line are ALWAYS the same curve - as the wave
    /// rises and falls it simply touches the line and separates again. It is never allowed to
    /// climb above it.
    /// </summary>
    public partial class StartupLiquidView : UserControl
    {
        // Front wave - 7 s cycle, amplitude 9.
        // Back wave  - 11 s cycle, amplitude 7.
        private static readonly TimeSpan FrontCycle = TimeSpan.FromSeconds(7);
        private static readonly TimeSpan BackCycle = TimeSpan.FromSeconds(11);

        private const double FrontPeriod = 560;
        private const double FrontAmp = 9;
        private const double BackPeriod = 400;
        private const double BackAmp = 7;

        private static readonly TimeSpan RiseDuration = TimeSpan.FromMilliseconds(800);
        private static readonly TimeSpan DrainDuration = TimeSpan.FromMilliseconds(700);

        private double _frontSpan;
        private double _backSpan;
        private bool _wavesRunning;

        private double _level = 0.2;

        private const double CaptionOffset = 64;

        public StartupLiquidView()
        {
            InitializeComponent();

            bool isDark = ThemeManager.Instance.IsDarkMode;

            // Dark: a neutral panel grey (RGB 45,45,48); light: plain white.
            TopLayer.Background = isDark
                ? new SolidColorBrush(Color.FromRgb(45, 45, 48))
                : System.Windows.Media.Brushes.White;
            Logo.Source = new BitmapImage(new Uri(isDark
                ? "pack://application:,,,/MelreTec.View;component/Images/FullLogoDark.png"
                : "pack://application:,,,/MelreTec.View;component/Images/FullLogo.png"));

            // The drain stretch pivots on y = 9, the front wave's rest line, so that line stays
            // where Shift puts it. At ScaleY 3.2 the crest top (y 0) moves to 9 − 28.8 = −19.8 and
            // the trough (y 18) moves to 37.8.
            Heave.CenterY = FrontAmp;
        }

        // -- Level: the one number everything else is derived from --------------------

        private static bool CanAnimate
        {
            // The rendering tier sits in the high word; 0 means no hardware acceleration.
            get { return (RenderCapability.Tier >> 16) > 0; }
        }

        /// <summary>Puts the wave at a 0..1 fraction of the view's height. With animate the
        /// wave glides there; otherwise (or without hardware acceleration) it jumps.</summary>
        public void SetLevel(double fraction, bool animate = false)
        {
            _level = fraction;
            // With no height yet, the fraction is only stored; OnSizeChanged applies it.
            if (ActualHeight <= 0) return; // adopted at the first layout pass

            if (!animate || !CanAnimate)
            {
                // The animation is cleared first so the base value written by ApplyLevel shows; a
                // running or held rise would otherwise override it.
                Shift.BeginAnimation(TranslateTransform.YProperty, null);
                ApplyLevel();
                return;
            }

            // Only a To value is given, so the glide starts from wherever the wave currently is,
            // including mid-rise.
            var rise = new DoubleAnimation(SurfaceY(fraction), RiseDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Shift.BeginAnimation(TranslateTransform.YProperty, rise);
        }

        /// <summary>Where the wave currently sits, as 0..1 of the view's height.</summary>
        public double GetLevel()
        {
            double h = ActualHeight;
            // Inverse of SurfaceY: with h = 900 and Shift.Y = 711 this gives 1 − 720/900 = 0.2.
            // Bob's offset is not included.
            return h > 0 ? 1.0 - (Shift.Y + FrontAmp) / h : _level;
        }

        /// <summary>Freezes the wave mid-flight and releases the opacity animations.</summary>
        public void StopMotion()
        {
            // Cleared so a later StartWaves call can start the slides again.
            _wavesRunning = false;
            FrontShift.BeginAnimation(TranslateTransform.XProperty, null);
            BackShift.BeginAnimation(TranslateTransform.XProperty, null);
            Bob.BeginAnimation(TranslateTransform.YProperty, null);
            Heave.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Shift.BeginAnimation(TranslateTransform.YProperty, null);

            TopLayer.BeginAnimation(OpacityProperty, null);
            Caption.BeginAnimation(OpacityProperty, null);
        }

        public void StartWaves(double frontPhase = 0, double backPhase = 0)
        {
            // Runs once per start; without hardware acceleration the waves stay still.
            if (_wavesRunning || !CanAnimate) return;
            _wavesRunning = true;

            // The phases are the fractions GetWavePhase returns, so a new view can continue the
            // motion where another one stood.
            FrontShift.BeginAnimation(TranslateTransform.XProperty, Slide(_frontSpan, FrontCycle, frontPhase));
            BackShift.BeginAnimation(TranslateTransform.XProperty, Slide(_backSpan, BackCycle, backPhase));

            // Gentle bob on its own cycle, independent of the slides.
            Bob.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, 5, TimeSpan.FromSeconds(3.4))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
        }

        /// <summary>
        /// Where each sliding layer sits within its loop, as a 0..1 fraction of its span.
        /// </summary>
        public (double Front, double Back) GetWavePhase()
        {
            // Slide animations run 0 -> -span, so the phase is how far along the loop it is.
            double Phase(double x, double span) => span > 0 ? ((-x / span) % 1 + 1) % 1 : 0;
            // For example, FrontShift.X = −280 with a span of 1120 gives a phase of 0.25.
            return (Phase(FrontShift.X, _frontSpan), Phase(BackShift.X, _backSpan));
        }

        /// <summary>Rises to fullLevel, holds there until finalPhase (at least the rise
        /// duration) has passed, then drains out of view while the backdrop and captions fade.
        /// The task completes when the drain has finished.</summary>
        public Task DrainAsync(double fullLevel, TimeSpan finalPhase)
        {
            var done = new TaskCompletionSource<bool>();
            double h = ActualHeight;
            // For example, a finalPhase of 2 s gives a hold of 2 s and a total of 2.7 s. A
            // finalPhase of 0.5 s is raised to 0.8 s, so the rise always completes before the hold
            // ends.
            TimeSpan hold = finalPhase > RiseDuration ? finalPhase : RiseDuration;
            TimeSpan total = hold + DrainDuration;

            double full = SurfaceY(fullLevel);

            // Rise to full, hold there until the hold expires, then slide below the bottom.
            var drain = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            drain.KeyFrames.Add(new EasingDoubleKeyFrame(full, KeyTime.FromTimeSpan(RiseDuration),
                new CubicEase { EasingMode = EasingMode.EaseInOut }));

            // A discrete frame with the same value keeps the wave at full until the hold ends.
            drain.KeyFrames.Add(new DiscreteDoubleKeyFrame(full, KeyTime.FromTimeSpan(hold)));

            // Ending 36 px below the bottom clears the crest even at the final stretch of 2.4. Its
            // top maps to 9 − 9 × 2.4 = −12.6, so it lands at h + 23.4, and Bob only moves it
            // further down.
            drain.KeyFrames.Add(new EasingDoubleKeyFrame(h + 36, KeyTime.FromTimeSpan(total),
                new CubicEase { EasingMode = EasingMode.EaseIn }));
            // Only the drain signals completion. With FillBehavior.Stop, every animation here
            // drops back to its base value when done.
            drain.Completed += (s, e) => done.TrySetResult(true);

            // The wave layer stretches vertically as it drains.
            var dissolve = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            dissolve.KeyFrames.Add(new DiscreteDoubleKeyFrame(1.0,
                KeyTime.FromTimeSpan(hold)));
            dissolve.KeyFrames.Add(new EasingDoubleKeyFrame(3.2,
                KeyTime.FromTimeSpan(hold + TimeSpan.FromMilliseconds(300)),
                new CubicEase { EasingMode = EasingMode.EaseOut }));
            dissolve.KeyFrames.Add(new EasingDoubleKeyFrame(2.4, KeyTime.FromTimeSpan(total)));
            // The backdrop fade starts 150 ms into the drain and lasts 550 ms, so it ends at hold
            // + 700 ms, together with the drain.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(550))
            { BeginTime = hold + TimeSpan.FromMilliseconds(150), FillBehavior = FillBehavior.Stop };

            // The captions leave the same beat the hold ends.
            var cols = new DoubleAnimationUsingKeyFrames { BeginTime = hold, FillBehavior = FillBehavior.Stop };
            cols.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
            cols.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(DrainDuration)));
            Caption.BeginAnimation(OpacityProperty, cols);
            Heave.BeginAnimation(ScaleTransform.ScaleYProperty, dissolve);
            TopLayer.BeginAnimation(OpacityProperty, fade);
            Shift.BeginAnimation(TranslateTransform.YProperty, drain);
            return done.Task;
        }

        // -- Motion ------------------------------------------------------------------

        private static DoubleAnimation Slide(double span, TimeSpan cycle, double phase)
        {
            // Going from 0 to −span covers a whole number of periods, so the jump back to 0 on
            // each repeat is invisible. A phase of 0.5 over 7 s gives a BeginTime of −3.5 s.
            var a = new DoubleAnimation(0, -span, cycle)
            {
                RepeatBehavior = RepeatBehavior.Forever,
                // Starts part-way into the loop; the phase is clamped below 1 so the offset
                // always stays inside one cycle.
                BeginTime = TimeSpan.FromTicks(-(long)(cycle.Ticks * Math.Clamp(phase, 0.0, 0.999)))
            };
            return a;
        }

        // -- Geometry ----------------------------------------------------------------

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            double w = ActualWidth;
            double h = ActualHeight;
            if (w <= 0 || h <= 0) return;

            // Rounded up to whole periods: w = 1000 gives a front span of 1120 and a back span of
            // 1200.
            _frontSpan = Math.Ceiling(w / FrontPeriod) * FrontPeriod;
            _backSpan = Math.Ceiling(w / BackPeriod) * BackPeriod;

            // The filled body reaches 400 px past the view's height. Shift.Y is at least −9 for
            // levels up to 1, so its lower edge stays off-screen.
            double depth = h + BackPeriod;
            // Drawn w + span wide so the strip still covers the view after sliding a full span,
            // e.g. 1000 + 1120 = 2120 for the front.
            FrontWave.Data = Wave(FrontPeriod, FrontAmp, w + _frontSpan, depth, filled: true);
            // The crest uses the same curve as the front fill, so the surface line and the wave
            // always coincide.
            Crest.Data = Wave(FrontPeriod, FrontAmp, w + _frontSpan, depth, filled: false);
            BackWave.Data = Wave(BackPeriod, BackAmp, w + _backSpan, depth, filled: true);

            // Caption is a full-width sheet at a fixed height below the top.
            Canvas.SetTop(Caption, 73);
            Caption.Width = w;

            // Re-applied because SurfaceY depends on the height.
            ApplyLevel();
        }

        // Where Shift.Y puts the wave.
        private void ApplyLevel()
        {
            if (ActualHeight > 0)
                Shift.Y = SurfaceY(_level);
        }

        // Shift.Y for a 0..1 fraction of the view's height.
        private double SurfaceY(double fraction)
        {
            // Puts the front wave's rest line (local y = 9) at h × (1 − fraction). With h = 900
            // and 0.2 this gives 711, so the rest line sits at 720.
            return ActualHeight * (1 - fraction) - FrontAmp;
        }

        /// <summary>
        /// A sine wave of the given period spread across WIDTH. Because the slides move by a
        /// whole number of periods, the shape repeats seamlessly and the animation tiles.
        /// </summary>
        private static Geometry Wave(double period, double amp, double width, double depth, bool filled)
        {
            var points = new System.Collections.Generic.List<Point>();
            // Samples every 16 px; the point at x = 0 comes from BeginFigure.
            for (double x = 16; x <= width + 16; x += 16)
            {
                // y measured DOWN from the surface line: 0 = at the line, `amp` = a full
                // amplitude below it. A wave that never goes above y = 0 cannot cross the line.
                points.Add(new Point(x, amp - amp * Math.Sin(2 * Math.PI * x / period)));
            }

            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // Starts at y = amp because sin(0) = 0. For the crest the figure is neither filled
                // nor closed, leaving only the stroked curve.
                ctx.BeginFigure(new Point(0, amp), filled, filled);
                ctx.PolyLineTo(points, isStroked: true, isSmoothJoin: true);

                if (filled)
                {
                    // The sides and bottom are unstroked, so only the curve carries a line.
                    ctx.LineTo(new Point(width + 16, depth), false, false);
                    ctx.LineTo(new Point(0, depth), false, false);
                }
            }
            // Frozen geometry is immutable and renders without change tracking.
            g.Freeze();
            return g;
        }
    }
}
