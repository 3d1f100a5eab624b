// Stand-in for Xceed.Wpf.Toolkit (Extended WPF Toolkit), which no registry here serves:
// only the members this program calls, built on WPF's own controls.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A text box for a decimal with up/down buttons. Typing sets Value as soon as the text reads as
    /// a number; the buttons and the arrow keys step it by Increment within Minimum..Maximum. With
    /// ClampValueToMinMax, any Value set is held within Minimum..Maximum as well.
    /// </summary>
    public class DecimalUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(decimal?), typeof(DecimalUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(decimal?), typeof(DecimalUpDown),
            new PropertyMetadata(decimal.MinValue, OnLimitChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(decimal?), typeof(DecimalUpDown),
            new PropertyMetadata(decimal.MaxValue, OnLimitChanged));

        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            "Increment", typeof(decimal?), typeof(DecimalUpDown), new PropertyMetadata(1m));

        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(
            "FormatString", typeof(string), typeof(DecimalUpDown),
            new PropertyMetadata(string.Empty, (d, e) => ((DecimalUpDown)d).UpdateText()));

        public static readonly DependencyProperty ShowButtonSpinnerProperty = DependencyProperty.Register(
            "ShowButtonSpinner", typeof(bool), typeof(DecimalUpDown), new PropertyMetadata(true));

        public static readonly DependencyProperty ClampValueToMinMaxProperty = DependencyProperty.Register(
            "ClampValueToMinMax", typeof(bool), typeof(DecimalUpDown),
            new PropertyMetadata(true, OnLimitChanged));

        private TextBox textBox;
        private bool isTyping;

        static DecimalUpDown()
        {
            TemplateProperty.OverrideMetadata(typeof(DecimalUpDown), new FrameworkPropertyMetadata(CreateTemplate()));
            BorderThicknessProperty.OverrideMetadata(typeof(DecimalUpDown), new FrameworkPropertyMetadata(new Thickness(1)));
            BorderBrushProperty.OverrideMetadata(typeof(DecimalUpDown), new FrameworkPropertyMetadata(SystemColors.ControlDarkBrush));
            BackgroundProperty.OverrideMetadata(typeof(DecimalUpDown), new FrameworkPropertyMetadata(SystemColors.WindowBrush));
            // Tab goes straight into the text box; focus given to the control itself is passed on to it.
            IsTabStopProperty.OverrideMetadata(typeof(DecimalUpDown), new FrameworkPropertyMetadata(false));
        }

        public decimal? Value
        {
            get { return (decimal?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public decimal? Minimum
        {
            get { return (decimal?)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public decimal? Maximum
        {
            get { return (decimal?)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public decimal? Increment
        {
            get { return (decimal?)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        /// <summary>A .NET number format ("F2") or a composite one ("{0:0.0#} Å").</summary>
        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        public bool ShowButtonSpinner
        {
            get { return (bool)GetValue(ShowButtonSpinnerProperty); }
            set { SetValue(ShowButtonSpinnerProperty, value); }
        }

        public bool ClampValueToMinMax
        {
            get { return (bool)GetValue(ClampValueToMinMaxProperty); }
            set { SetValue(ClampValueToMinMaxProperty, value); }
        }

        /// <summary>The template: PART_TextBox beside a column of two repeat buttons.</summary>
        private static ControlTemplate CreateTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));

            var grid = new FrameworkElementFactory(typeof(Grid));
            var textColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
            textColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
            var spinnerColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
            spinnerColumn.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
            grid.AppendChild(textColumn);
            grid.AppendChild(spinnerColumn);

            var text = new FrameworkElementFactory(typeof(TextBox), "PART_TextBox");
            text.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            text.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            text.SetValue(Control.HorizontalContentAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
            text.SetValue(TextBox.MinWidthProperty, 40.0);
            grid.AppendChild(text);

            var spinner = new FrameworkElementFactory(typeof(UniformGrid));
            spinner.SetValue(Grid.ColumnProperty, 1);
            spinner.SetValue(UniformGrid.ColumnsProperty, 1);
            spinner.SetBinding(VisibilityProperty, new Binding("ShowButtonSpinner")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter()
            });
            spinner.AppendChild(CreateSpinButton("PART_IncreaseButton", "M 0 4 L 4 0 L 8 4 Z"));
            spinner.AppendChild(CreateSpinButton("PART_DecreaseButton", "M 0 0 L 8 0 L 4 4 Z"));
            grid.AppendChild(spinner);

            border.AppendChild(grid);
            return new ControlTemplate(typeof(DecimalUpDown)) { VisualTree = border };
        }

        private static FrameworkElementFactory CreateSpinButton(string name, string arrow)
        {
            var button = new FrameworkElementFactory(typeof(RepeatButton), name);
            button.SetValue(FrameworkElement.WidthProperty, 16.0);
            button.SetValue(Control.PaddingProperty, new Thickness(0));
            button.SetValue(UIElement.FocusableProperty, false);
            var path = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            path.SetValue(System.Windows.Shapes.Path.DataProperty, System.Windows.Media.Geometry.Parse(arrow));
            path.SetValue(System.Windows.Shapes.Shape.FillProperty, System.Windows.SystemColors.ControlTextBrush);
            button.AppendChild(path);
            return button;
        }

        public override void OnApplyTemplate()
        {
            if (textBox != null)
            {
                textBox.TextChanged -= TextBox_TextChanged;
                textBox.LostKeyboardFocus -= TextBox_LostKeyboardFocus;
                textBox.PreviewKeyDown -= TextBox_PreviewKeyDown;
            }
            base.OnApplyTemplate();

            textBox = GetTemplateChild("PART_TextBox") as TextBox;
            if (textBox != null)
            {
                textBox.TextChanged += TextBox_TextChanged;
                textBox.LostKeyboardFocus += TextBox_LostKeyboardFocus;
                textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            }
            if (GetTemplateChild("PART_IncreaseButton") is RepeatButton increase)
                increase.Click += (s, e) => Step(+1);
            if (GetTemplateChild("PART_DecreaseButton") is RepeatButton decrease)
                decrease.Click += (s, e) => Step(-1);
            UpdateText();
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this && textBox != null)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }

        /// <summary>Moves Value one Increment up or down, held within Minimum..Maximum.</summary>
        private void Step(int direction)
        {
            var increment = Increment ?? 0m;
            var next = (Value ?? 0m) + direction * increment;
            if (Maximum.HasValue && next > Maximum.Value) next = Maximum.Value;
            if (Minimum.HasValue && next < Minimum.Value) next = Minimum.Value;
            Value = next;
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var upDown = (DecimalUpDown)d;
            var value = (decimal?)baseValue;
            if (!value.HasValue || !upDown.ClampValueToMinMax)
                return value;
            if (upDown.Maximum.HasValue && value.Value > upDown.Maximum.Value) return upDown.Maximum;
            if (upDown.Minimum.HasValue && value.Value < upDown.Minimum.Value) return upDown.Minimum;
            return value;
        }

        private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var upDown = (DecimalUpDown)d;
            // While the user types, the text already shows the value; reformatting it would move the caret.
            if (!upDown.isTyping)
                upDown.UpdateText();
        }

        private void UpdateText()
        {
            if (textBox != null)
                textBox.Text = FormatValue(Value);
        }

        private string FormatValue(decimal? value)
        {
            if (!value.HasValue)
                return string.Empty;
            var format = FormatString ?? string.Empty;
            var culture = CultureInfo.CurrentCulture;
            return format.Contains("{0")
                ? string.Format(culture, format, value.Value)
                : value.Value.ToString(format, culture);
        }

        /// <summary>
        /// Reads the text as a number, first dropping the literal text around a composite
        /// FormatString's placeholder (the " Å" of "{0:0.0} Å"). Empty text is no value.
        /// </summary>
        private bool TryParse(string text, out decimal? value)
        {
            value = null;
            text = text.Trim();
            var format = FormatString ?? string.Empty;
            var start = format.IndexOf("{0", StringComparison.Ordinal);
            if (start >= 0)
            {
                var end = format.IndexOf('}', start);
                var prefix = format.Substring(0, start).Trim();
                var suffix = end >= 0 ? format.Substring(end + 1).Trim() : string.Empty;
                if (prefix.Length > 0 && text.StartsWith(prefix, StringComparison.Ordinal))
                    text = text.Substring(prefix.Length).Trim();
                if (suffix.Length > 0 && text.EndsWith(suffix, StringComparison.Ordinal))
                    text = text.Substring(0, text.Length - suffix.Length).Trim();
            }
            if (text.Length == 0)
                return true;
            if (!decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var number))
                return false;
            value = number;
            return true;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!textBox.IsKeyboardFocusWithin)
                return;
            if (TryParse(textBox.Text, out var value))
            {
                isTyping = true;
                try { Value = value; }
                finally { isTyping = false; }
            }
        }

        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Shows the value held, in its format (also undoing text that does not read as a number).
            UpdateText();
        }

        /// <summary>
        /// The toolkit's DecimalUpDown also steps Value with the mouse wheel. This stub has no
        /// wheel handling, so Value steps only through the two repeat buttons and the Up and Down
        /// keys handled here.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    Step(+1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    Step(-1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    UpdateText();
                    textBox.SelectAll();
                    break;
            }
        }
    }
}
