using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MelreTec.View
{
    /// <summary>
    /// Two-option segmented switch: a sliding pill behind a pair of text options, where exactly
    /// one end of the track is always selected.
    /// <para>
    /// The pill travels a fixed distance, <see cref="PillTravel"/>, rather than a measured one.
    /// </para>
    /// <para>
    /// A tapped option animates the pill and commits its value when the slide ends (or when
    /// focus leaves the control, a non-arrow key is pressed, or the control is unloaded).
    /// A value set from outside is shown immediately, without animation.
    /// </para>
    /// </summary>
    public partial class SegmentedSwitch : UserControl
    {
        /// <summary>
        /// False means the left option is selected.
        /// </summary>
        public static readonly DependencyProperty IsRightSelectedProperty =
            DependencyProperty.Register(
                nameof(IsRightSelected),
                typeof(bool),
                typeof(SegmentedSwitch),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnIsRightSelectedChanged));

        public bool IsRightSelected
        {
            get => (bool)GetValue(IsRightSelectedProperty);
            set => SetValue(IsRightSelectedProperty, value);
        }

        public static readonly DependencyProperty LeftLabelProperty =
            DependencyProperty.Register(
                nameof(LeftLabel),
                typeof(string),
                typeof(SegmentedSwitch),
                new PropertyMetadata(string.Empty));

        public string LeftLabel
        {
            get => (string)GetValue(LeftLabelProperty);
            set => SetValue(LeftLabelProperty, value);
        }

        public static readonly DependencyProperty RightLabelProperty =
            DependencyProperty.Register(
                nameof(RightLabel),
                typeof(string),
                typeof(SegmentedSwitch),
                new PropertyMetadata(string.Empty));

        public string RightLabel
        {
            get => (string)GetValue(RightLabelProperty);
            set => SetValue(RightLabelProperty, value);
        }

        // The pill's horizontal travel: one option column plus the gap between the options.
        private const double PillTravel = 115;

        // Duration of the pill's slide from one option to the other.
        private static readonly Duration SlideDuration = new Duration(TimeSpan.FromMilliseconds(200));

        // Guards Option_Checked when the switch is syncing to a new value, so the reverse flip
        // doesn't re-animate or re-commit.
        private bool _syncing;

        // The value this control will commit once its slide ends; null when nothing is pending.
        private bool? _pending;

        // True while this control is writing IsRightSelected; lets OnIsRightSelectedChanged tell
        // the control's own commit from someone else's write.
        private bool _committing;

        // The clock of the slide in flight, null when the pill is at rest. A completed clock that
        // is no longer this one is a superseded slide and is ignored.
        private AnimationClock _slide;

        // The control's own commit is ignored here; any other write drops a pending turn and
        // shows the new value immediately.
        private static void OnIsRightSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = (SegmentedSwitch)d;
            if (self._committing)
            {
                return;
            }

            // Dropping the pending turn stops a slide still in flight from overwriting this value.
            // SyncToValue's snap clears _slide, so that slide's Completed is ignored.
            self._pending = null;
            self.SyncToValue();
        }

        /// <summary>
        /// Shows <see cref="IsRightSelected"/> instantly: checks the matching option and snaps the
        /// pill to its end.
        /// </summary>
        private void SyncToValue()
        {
            _syncing = true;
            try
            {
                // Both are set explicitly, and any Checked event this raises is turned away by
                // _syncing.
                LeftOption.IsChecked = !IsRightSelected;
                RightOption.IsChecked = IsRightSelected;
            }
            finally
            {
                _syncing = false;
            }

            SnapPill(IsRightSelected);
        }

        public SegmentedSwitch()
        {
            InitializeComponent();

            // The initial pill is drawn in its resting position.
            SyncToValue();

            // A pending turn is committed when keyboard focus leaves the control.
            IsKeyboardFocusWithinChanged += (_, e) =>
            {
                // A false NewValue means focus has left the control and its children.
                if (!(bool)e.NewValue)
                {
                    FlushPending();
                }
            };

            // A slide cut short by unloading still commits its value.
            Unloaded += (_, _) => FlushPending();
        }

        /// <summary>
        /// Option checked: animate the pill toward it and remember the new value as pending until
        /// the slide ends. Before the control is loaded, or with client-area animation turned off,
        /// the pill snaps and the value is committed at once.
        /// </summary>
        private void Option_Checked(object sender, RoutedEventArgs e)
        {
            // Programmatic value changes land here too; they must not re-fire the click animation.
            if (_syncing)
            {
                return;
            }

            var right = sender == RightOption;
            if (!IsLoaded || !SystemParameters.ClientAreaAnimation)
            {
                SnapPill(right);
                Commit(right);
                return;
            }

            // Going back to the value already committed leaves nothing pending, so nothing is
            // written, but the pill still slides back.
            _pending = right != IsRightSelected ? right : null;

            // Eased out, ending exactly at the option's end of the track.
            var clock = new DoubleAnimation(right ? PillTravel : 0, SlideDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            }.CreateClock();

            // When the slide ends, the pill is fixed at its end and the pending value is committed.
            clock.Completed += (_, _) =>
            {
                // A slide replaced by a newer one, or cut short by a snap, must not move the pill
                // or commit.
                if (!ReferenceEquals(_slide, clock))
                {
                    return;
                }

                _slide = null;
                SnapPill(right);
                FlushPending();
            };
            // Recorded before the clock is applied, so a Completed from the replaced slide already
            // sees a different _slide.
            _slide = clock;

            // A new slide replaces any slide still running.
            PillOffset.ApplyAnimationClock(
                TranslateTransform.XProperty,
                clock,
                HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Left and Right arrow keys check and focus the matching option. Any other key commits a
        /// pending turn and is left to the default handling.
        /// </summary>
        private void Options_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            RadioButton edge = e.Key switch
            {
                Key.Left => LeftOption,
                Key.Right => RightOption,
                _ => null,
            };
            if (edge is null)
            {
                // Space, Tab, Enter and the like commit the pending turn at once and keep their
                // default handling.
                FlushPending();
                return;
            }
            // Marked handled so the arrow does not also get the default radio-button navigation.
            e.Handled = true;

            // Checking an option that is already checked raises no Checked event, so no new slide
            // starts.
            edge.IsChecked = true;
            edge.Focus();
        }

        /// <summary>
        /// Jump the pill to <paramref name="right"/>'s end with no animation. Applying a null clock
        /// releases the animation; the explicit assignment then sets the end position.
        /// </summary>
        private void SnapPill(bool right)
        {
            // Clearing this first makes a running slide's Completed a no-op.
            _slide = null;
            PillOffset.ApplyAnimationClock(TranslateTransform.XProperty, null);
            PillOffset.X = right ? PillTravel : 0;
        }

        /// <summary>
        /// Commits the pending turn, if there is one. A slide still in flight is first snapped to
        /// its end. Called from the slide's Completed, the focus-leave handler, Unloaded and the
        /// key handler.
        /// </summary>
        private void FlushPending()
        {
            if (_pending is not { } right)
            {
                return;
            }

            // With no slide in flight the pill is already at rest, so only the value needs
            // writing.
            if (_slide is not null)
            {
                SnapPill(right);
            }

            Commit(right);
        }

        /// <summary>
        /// Writes a turn to <see cref="IsRightSelected"/>. Flag-guarded so the write does not
        /// resync the control.
        /// </summary>
        private void Commit(bool right)
        {
            // Cleared before the write so no later flush commits the same turn twice.
            _pending = null;

            _committing = true;
            try
            {
                // SetCurrentValue keeps an existing binding in place, and a two-way binding pushes
                // the value to its source. _committing makes OnIsRightSelectedChanged return
                // without resyncing.
                SetCurrentValue(IsRightSelectedProperty, right);
            }
            finally
            {
                _committing = false;
            }
        }
    }
}
