using System;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace MelteVan
{
    /// <summary>
    /// Defines the <see cref="CMSliderNumericUpDown" />.
    /// </summary>
    public partial class CMSliderNumericUpDown : UserControl
    {
        #region Dependency Properties

        /// <summary>
        /// Defines the CurrentValueProperty.
        /// </summary>
        public static readonly DependencyProperty CurrentValueProperty = DependencyProperty.Register("CurrentValue", typeof(double), typeof(CMSliderNumericUpDown), new PropertyMetadata(new PropertyChangedCallback(CurrentValueChanged)));

        /// <summary>
        /// The CurrentValueChanged.
        /// </summary>
        /// <param name="d">The d<see cref="DependencyObject"/>.</param>
        /// <param name="e">The e<see cref="DependencyPropertyChangedEventArgs"/>.</param>
        protected static void CurrentValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            double? newValue = e.NewValue as double?;

            var ctrl = d as CMSliderNumericUpDown;
            // Ranges are reset only for the first value after a new DataContext. Later edits keep
            // the range fixed, so dragging the slider does not move its own limits.
            if (newValue.HasValue && ctrl.IsNewDataContext)
            {
                // The flag is cleared first, so later values leave the range alone.
                ctrl.IsNewDataContext = false;
                SetSliderValues(ctrl.Slider, newValue);
                // LimitTextValue is true from the constructor, so the number box is bounded unless
                // it is turned off.
                if (ctrl.LimitTextValue)
                {
                    SetDecimalUpDownValues(ctrl.DecimalUpDown, newValue, ctrl.SetManualIncrement);
                }
            }
        }
        #endregion Dependency Properties

        private TextBox UpDownInternalTextBox;
        
        private bool IsNewDataContext;
        
        /// <summary>
        /// Gets or sets the CurrentValue.
        /// </summary>
        public double CurrentValue
        {
            get { return (double)GetValue(CurrentValueProperty); }
            set { SetValue(CurrentValueProperty, value); }
        }

        /// <summary>
        /// Gets or sets the FormatString.
        /// </summary>
        public string FormatString
        {
            get
            {
                return this.DecimalUpDown.FormatString;
            }

            set
            {
                this.DecimalUpDown.FormatString = value;
            }
        }

        /// <summary>
        /// Gets or sets the ShowButtonSpinner.
        /// </summary>
        public bool ShowButtonSpinner
        {
            get { return this.DecimalUpDown.ShowButtonSpinner; }
            set { this.DecimalUpDown.ShowButtonSpinner = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether LimitTextValue.
        /// </summary>
        public bool LimitTextValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether SetManualIncrement.
        /// </summary>
        public bool SetManualIncrement { get; set; }

        /// <summary>
        /// Gets or sets the Increment.
        /// </summary>
        public decimal? Increment
        {
            get { return this.DecimalUpDown.Increment; }
            set { this.DecimalUpDown.Increment = value; }
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="CMSliderNumericUpDown"/> class.
        /// </summary>
        public CMSliderNumericUpDown()
        {
            this.InitializeComponent();
            this.LimitTextValue = true;
            this.SetManualIncrement = false;
            this.DataContextChanged += CMSliderNumericUpDown_DataContextChanged;
            // Needed to make the test control run.  Not sure why the control does not essentially inherit the grid DataContext.
            this.grid.DataContext = this;
            // The internal text box exists only once the template is applied, so it is looked up
            // on Loaded.
            this.Loaded += CMSliderNumericUpDown_Loaded;
        }

        /// <summary>
        /// The CMSliderNumericUpDown_DataContextChanged.
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/>.</param>
        /// <param name="e">The e<see cref="DependencyPropertyChangedEventArgs"/>.</param>
        private void CMSliderNumericUpDown_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A cleared DataContext leaves the old ranges in place.
            if (e.NewValue != null)
            {
                this.IsNewDataContext = true;
                // CurrentValue may still be the old value here. The flag makes the next
                // CurrentValue change re-center both controls.
                CMSliderNumericUpDown.SetSliderValues(this.Slider, this.CurrentValue);
            }
        }

        /// <summary>
        /// The CMSliderNumericUpDown_Loaded.
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/>.</param>
        /// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
        private void CMSliderNumericUpDown_Loaded(object sender, RoutedEventArgs e)
        {
            // PART_TextBox is the toolkit's template part for text entry. If a template lacks it,
            // typed values no longer re-center the slider.
            var tempTextBox = this.DecimalUpDown.Template.FindName("PART_TextBox", this.DecimalUpDown);
            if (tempTextBox != null)
            {
                this.UpDownInternalTextBox = tempTextBox as TextBox;
                this.UpDownInternalTextBox.TextChanged += CMSliderNumericUpDown_TextChanged;
            }
        }

        /// <summary>
        /// The CMSliderNumericUpDown_TextChanged.
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/>.</param>
        /// <param name="e">The e<see cref="TextChangedEventArgs"/>.</param>
        private void CMSliderNumericUpDown_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only typing re-centers the slider. The text also changes when the slider or spinner
            // moves the value, and re-centering then would shift the slider's range at every step.
            if (this.UpDownInternalTextBox.IsFocused)
            {
                CMSliderNumericUpDown.SetSliderValues(this.Slider, this.CurrentValue);
            }
        }

        /// <summary>
        /// The SetSliderValues.
        /// </summary>
        /// <param name="slider">The slider<see cref="Slider"/>.</param>
        /// <param name="value">The value<see cref="double?"/>.</param>
        private static void SetSliderValues(Slider slider, double? value)
        {
            // The slider spans ±10% of the value, with ticks at both ends and the middle. For
            // example, 50 gives about 45 to 55 with a tick every 5, and a zero value gives a
            // zero-width range.
            slider.Maximum = (double)(value + Math.Abs((double)value) * 0.1);
            slider.Minimum = (double)(value - Math.Abs((double)value) * 0.1);
            slider.TickFrequency = ((double)slider.Maximum - (double)slider.Minimum) / 2;
        }

        /// <summary>
        /// The SetDecimalUpDownValues.
        /// Needed to keep the numeric value from getting ridiculously large/small.  
        /// Need Maximum to use Increment.  Necessary since ClampValueToMinMax is set to false is we need to allow the TextBox-based entry 
        /// to not restrict to the limits.  This lets the value be set below the minimum for the part.  Leaving the push/limit logic in the VM
        /// was more than the forgiving resonable since the MinMax values were set in the VM in the Commands and not as part of the definition.
        /// </summary>
        /// <param name="decimalUpDown">The decimalUpDown<see cref="DecimalUpDown"/>.</param>
        /// <param name="value">The value<see cref="double?"/>.</param>
        /// <param name="autoIncrement">The autoIncrement<see cref="bool"/>.</param>
        private static void SetDecimalUpDownValues(DecimalUpDown decimalUpDown, double? value, bool autoIncrement)
        {
            // 100 steps over a span of 20% of the value make each increment 0.2% of the value.
            int numberOfDivisions = 100;    // Arbitrary.
            // Functionally this sets Max and Min which prevents big mistakes.
            decimalUpDown.Maximum = (decimal)(value + Math.Abs((double)value) * 0.1);
            decimalUpDown.Minimum = (decimal)(value - Math.Abs((double)value) * 0.1);
            if (autoIncrement)
            {
                // Sets the increment on the DecimalUpDown when autoincrement is set.
                decimalUpDown.Increment = (decimalUpDown.Maximum - decimalUpDown.Minimum) / numberOfDivisions;
            }
        }
    }
}
