/*
 * Holds settings for exporting a movie: frame count, duration, output scale and frame size, plus a
 * text of the scaled pixel dimensions. VMExportMovie calls virtual hooks when Duration or
 * NumberOfFrames changes, before raising that property's own notification, so derived values are
 * updated first. VMExportAnimationMovie uses the hooks to keep FramesPerSecond, Duration and an
 * effective frame count consistent with one another. VMExportRotationMovie uses them to refresh a
 * frame-rate text and the per-frame rotation angles. The OK command is refused while Scale is not
 * positive.
 */
#region Using Directives

using System;
using System.Globalization;
using System.Windows;

#endregion //Using Directives

namespace AlreDor.ViewModel
{
    public class VMExportMovie : VMMenuBase
    {
        private double m_Duration;
        public double Duration
        {
            get
            {
                return m_Duration;
            }
            set
            {
                if (m_Duration == value)
                    return;
                m_Duration = value;
                OnDurationChanged();
                OnPropertyChanged(nameof(Duration));
            }
        }

        private int m_NumberOfFrames;
        public int NumberOfFrames
        {
            get
            {
                return m_NumberOfFrames;
            }
            set
            {
                if (m_NumberOfFrames == value)
                    return;
                m_NumberOfFrames = value;
                OnNumberOfFramesChanged();
                OnPropertyChanged(nameof(NumberOfFrames));
            }
        }

        private double m_Scale;
        public double Scale
        {
            get
            {
                return m_Scale;
            }
            set
            {
                if (m_Scale == value)
                    return;
                m_Scale = value;
                // ScaledDimensionsString is computed on read, so Scale and FrameSize must announce
                // it themselves.
                OnPropertyChanged(nameof(ScaledDimensionsString));
                OnPropertyChanged(nameof(Scale));
            }
        }

        public string ScaledDimensionsString
        {
            get
            {
                // Example: FrameSize 800 x 600 at Scale 0.5 gives "Approx. Dimensions: 400 x 300
                // px".
                return string.Format(CultureInfo.InvariantCulture, "Approx. Dimensions: {0:F0} x {1:F0} px", FrameSize.Width * Scale, FrameSize.Height * Scale);
            }
        }

        private Size m_FrameSize;
        public Size FrameSize
        {
            get
            {
                return m_FrameSize;
            }
            set
            {
                if (Size.Equals(m_FrameSize, value))
                    return;
                m_FrameSize = value;
                OnPropertyChanged(nameof(ScaledDimensionsString));
                OnPropertyChanged(nameof(FrameSize));
            }
        }

        public VMExportMovie(string title) : base(title)
        {
            // These setters call the virtual hooks, so a derived class's overrides run here inside
            // the base constructor, before the derived constructor body has set any of its own
            // properties.
            NumberOfFrames = 36;
            Duration = 3;
            Scale = 1;
        }

        protected override bool CanExecuteOkCommand()
        {
            // A zero or negative scale disables OK regardless of the base class's checks.
            if (Scale <= 0)
                return false;
            return base.CanExecuteOkCommand();
        }

        protected virtual void OnDurationChanged()
        {
        }

        protected virtual void OnNumberOfFramesChanged()
        {
        }
    }

    public class VMExportAnimationMovie : VMExportMovie
    {
        /// <summary>
        /// Kept in step with Duration: changing the rate keeps the frame count and recomputes
        /// Duration, while changing Duration or the frame count recomputes the rate.
        /// </summary>
        private double m_FramesPerSecond;
        public double FramesPerSecond
        {
            get
            {
                return m_FramesPerSecond;
            }
            set
            {
                if (m_FramesPerSecond == value)
                    return;
                m_FramesPerSecond = value;
                OnFramesPerSecondChanged();
                OnPropertyChanged(nameof(FramesPerSecond));
            }
        }

        private bool m_LoopBackAndForth;
        public bool LoopBackAndForth
        {
            get
            {
                return m_LoopBackAndForth;
            }
            set
            {
                if (m_LoopBackAndForth == value)
                    return;
                m_LoopBackAndForth = value;
                OnLoopBackAndForthChanged();
                OnPropertyChanged(nameof(LoopBackAndForth));
            }
        }

        public VMExportAnimationMovie() : base("Export Animation Movie")
        {
            // Example: with the base defaults of 36 frames and 3 s this gives 12 frames/s; the
            // Duration hook has already produced the same value during the base constructor.
            FramesPerSecond = CalculateFramesPerSecond();
            LoopBackAndForth = false;
        }

        private void OnFramesPerSecondChanged()
        {
            // This starts a cycle (FramesPerSecond, then Duration, then FramesPerSecond) that the
            // setters' equality checks end once a recomputed value matches. Example: 36 frames at
            // 12 fps gives Duration 3, whose hook recomputes 12 fps and stops.
            Duration = CalculateDuration();
        }

        protected override void OnDurationChanged()
        {
            FramesPerSecond = CalculateFramesPerSecond();
        }

        protected override void OnNumberOfFramesChanged()
        {
            FramesPerSecond = CalculateFramesPerSecond();
        }

        private void OnLoopBackAndForthChanged()
        {
            // Toggling the loop changes the effective frame count but keeps the rate. Example: 36
            // frames at 12 fps with looping on gives 70 frames, so Duration becomes 70 / 12, about
            // 5.83 s.
            OnFramesPerSecondChanged();
        }

        private double CalculateFramesPerSecond()
        {
            // A zero or negative Duration yields 0 instead of dividing by it.
            if (Duration > 0)
            {
                return (1.0 * EffectiveNumberOfFrames()) / Duration;
            }
            else
            {
                return 0;
            }
        }

        private double CalculateDuration()
        {
            // A zero rate yields Duration 0 instead of dividing by zero.
            if (FramesPerSecond > 0)
            {
                return (1.0 * EffectiveNumberOfFrames()) / FramesPerSecond;
            }
            else
            {
                return 0;
            }
        }

        private int EffectiveNumberOfFrames()
        {
            int num = NumberOfFrames;
            // Looping adds the frames again minus two. Example: 36 frames become 36 + 34 = 70. Two
            // or fewer frames are left unchanged.
            if (LoopBackAndForth && NumberOfFrames > 2)
            {
                num += (NumberOfFrames - 2);
            }
            return num;
        }
    }

    public class VMExportRotationMovie : VMExportMovie
    {
        /// <summary>
        /// Despite its name, holds the text of the per-frame angle increments built in
        /// CalculateAngularIncrements.
        /// </summary>
        private string m_NumberOfFramesString;
        public string NumberOfFramesString
        {
            get
            {
                return m_NumberOfFramesString;
            }
            private set
            {
                if (string.Equals(m_NumberOfFramesString, value, StringComparison.Ordinal))
                    return;
                m_NumberOfFramesString = value;
                OnPropertyChanged(nameof(NumberOfFramesString));
            }
        }

        /// <summary>
        /// Holds the frame-rate text, not a duration.
        /// </summary>
        private string m_DurationString;
        public string DurationString
        {
            get
            {
                return m_DurationString;
            }
            private set
            {
                if (string.Equals(m_DurationString, value, StringComparison.Ordinal))
                    return;
                m_DurationString = value;
                OnPropertyChanged(nameof(DurationString));
            }
        }

        private RotationAxis m_RotationAxis;
        public RotationAxis RotationAxis
        {
            get
            {
                return m_RotationAxis;
            }
            set
            {
                if (m_RotationAxis == value)
                    return;
                m_RotationAxis = value;
                OnRotationAxisChanged();
                OnPropertyChanged(nameof(RotationAxis));
            }
        }

        private CMUtils.CMVector m_SpinAngles;
        public CMUtils.CMVector SpinAngles
        {
            get
            {
                return m_SpinAngles;
            }
            set
            {
                if (Equals(m_SpinAngles, value))
                    return;
                m_SpinAngles = value;
                CalculateAngularIncrements();
                OnPropertyChanged(nameof(SpinAngles));
            }
        }

        private CMUtils.CMVector m_AngularIncrements;
        public CMUtils.CMVector AngularIncrements
        {
            get
            {
                return m_AngularIncrements;
            }
            private set
            {
                if (Equals(m_AngularIncrements, value))
                    return;
                m_AngularIncrements = value;
                OnPropertyChanged(nameof(AngularIncrements));
            }
        }

        public VMExportRotationMovie() : base("Export Rotation Movie")
        {
            RotationAxis = RotationAxis.Vertical;
            SpinAngles = new CMUtils.CMVector(0, 1, 0);
        }

        /// <summary>
        /// A new frame count changes both the frame rate and the angle per frame, so both texts are
        /// rebuilt.
        /// </summary>
        protected override void OnNumberOfFramesChanged()
        {
            OnDurationChanged();
            CalculateAngularIncrements();
        }

        protected override void OnDurationChanged()
        {
            if (Duration > 0)
            {
                // Example: 36 frames over 3 s give "12.00 frames/s"; a non-positive Duration
                // clears the text.
                double fps = 1.0 * NumberOfFrames / Duration;
                DurationString = string.Format(CultureInfo.InvariantCulture, "{0:F2} frames/s", fps);
            }
            else
            {
                DurationString = string.Empty;
            }
        }

        private void OnRotationAxisChanged()
        {
            CalculateAngularIncrements();
        }

        private void CalculateAngularIncrements()
        {
            // For a custom axis, SpinAngles gives the direction. The increment vector is scaled so
            // that its length is 360 / NumberOfFrames degrees. Example: (1, 1, 0) at 36 frames has
            // length √2, so total = 254.56, inc = 7.07, and the increments are (7.07, 7.07, 0),
            // length 10.
            if (RotationAxis == RotationAxis.Custom)
            {
                double magnitude = SpinAngles.X * SpinAngles.X + SpinAngles.Y * SpinAngles.Y + SpinAngles.Z * SpinAngles.Z;
                // magnitude is the squared length, so this requires a length above 0.1.
                if (magnitude > 0.01)
                {
                    double total = 360 / Math.Sqrt(magnitude);
                    double inc = total / NumberOfFrames;
                    AngularIncrements = new CMUtils.CMVector(SpinAngles.X * inc, SpinAngles.Y * inc, SpinAngles.Z * inc);
                }
                else
                {
                    // A near-zero direction falls back to Vertical. That setter re-enters through
                    // OnRotationAxisChanged, which computes the vertical increments and the text,
                    // so this call returns without doing it again.
                    Console.Beep();
                    RotationAxis = RotationAxis.Vertical;
                    return;
                }
            }
            else
            {
                if (RotationAxis == RotationAxis.Vertical)
                {
                    // Example: 36 frames give 10° per frame about Y. Any axis other than Custom or
                    // Vertical rotates about X instead. With zero frames the double division
                    // yields infinity, not an exception.
                    AngularIncrements = new CMUtils.CMVector(0, 360.0 / NumberOfFrames, 0);
                }
                else
                {
                    AngularIncrements = new CMUtils.CMVector(360.0 / NumberOfFrames, 0, 0);
                }
            }
            // Example: "∆X: 0.00°; ∆Y: 10.00°; ∆Z: 0.00°".
            NumberOfFramesString = string.Format(CultureInfo.InvariantCulture, "∆X: {0:F2}°; ∆Y: {1:F2}°; ∆Z: {2:F2}°", AngularIncrements.X, AngularIncrements.Y, AngularIncrements.Z);
        }
    }
}
