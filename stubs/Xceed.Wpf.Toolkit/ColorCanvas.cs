// Stand-in for Xceed.Wpf.Toolkit (Extended WPF Toolkit), which no registry here serves:
// only the members this program calls, built on WPF's own controls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Picks a colour with a red, a green, a blue and (with UsingAlphaChannel) an alpha slider
    /// above a swatch of the SelectedColor.
    /// </summary>
    public class ColorCanvas : Control
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            "SelectedColor", typeof(Color?), typeof(ColorCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        public static readonly DependencyProperty UsingAlphaChannelProperty = DependencyProperty.Register(
            "UsingAlphaChannel", typeof(bool), typeof(ColorCanvas),
            new PropertyMetadata(true, OnUsingAlphaChannelChanged));

        // The four channels the sliders move, and the swatch brush; kept in step with SelectedColor.
        private static readonly DependencyProperty RProperty = RegisterChannel("R", 0);
        private static readonly DependencyProperty GProperty = RegisterChannel("G", 0);
        private static readonly DependencyProperty BProperty = RegisterChannel("B", 0);
        private static readonly DependencyProperty AProperty = RegisterChannel("A", 255);

        private static readonly DependencyProperty SwatchProperty = DependencyProperty.Register(
            "Swatch", typeof(Brush), typeof(ColorCanvas), new PropertyMetadata(Brushes.Transparent));

        private bool isUpdatingChannels;

        static ColorCanvas()
        {
            TemplateProperty.OverrideMetadata(typeof(ColorCanvas), new FrameworkPropertyMetadata(CreateTemplate()));
        }

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public bool UsingAlphaChannel
        {
            get { return (bool)GetValue(UsingAlphaChannelProperty); }
            set { SetValue(UsingAlphaChannelProperty, value); }
        }

        private static DependencyProperty RegisterChannel(string name, double defaultValue) =>
            DependencyProperty.Register(name, typeof(double), typeof(ColorCanvas),
                new PropertyMetadata(defaultValue, (d, e) => ((ColorCanvas)d).OnChannelChanged()));

        private static void OnUsingAlphaChannelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var canvas = (ColorCanvas)d;
            if (canvas.SelectedColor.HasValue)
                canvas.OnChannelChanged();
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var canvas = (ColorCanvas)d;
            var color = (Color?)e.NewValue;
            canvas.SetValue(SwatchProperty, color.HasValue ? new SolidColorBrush(color.Value) : Brushes.Transparent);
            if (!color.HasValue)
                return;
            canvas.isUpdatingChannels = true;
            try
            {
                canvas.SetValue(RProperty, (double)color.Value.R);
                canvas.SetValue(GProperty, (double)color.Value.G);
                canvas.SetValue(BProperty, (double)color.Value.B);
                canvas.SetValue(AProperty, (double)color.Value.A);
            }
            finally
            {
                canvas.isUpdatingChannels = false;
            }
        }

        private void OnChannelChanged()
        {
            if (isUpdatingChannels)
                return;
            byte Channel(DependencyProperty property) => (byte)Math.Round((double)GetValue(property));
            var alpha = UsingAlphaChannel ? Channel(AProperty) : (byte)255;
            SelectedColor = Color.FromArgb(alpha, Channel(RProperty), Channel(GProperty), Channel(BProperty));
        }

        /// <summary>
        /// The toolkit's ColorCanvas also offers a shading area, a hue spectrum slider and a hex
        /// text box for picking the colour. This stub's template holds only the swatch and the
        /// channel sliders, so a colour can be set here only one channel at a time.
        /// </summary>
        private static ControlTemplate CreateTemplate()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(FrameworkElement.MarginProperty, new Thickness(6));

            var swatch = new FrameworkElementFactory(typeof(Border));
            swatch.SetValue(FrameworkElement.HeightProperty, 40.0);
            swatch.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            swatch.SetValue(Border.BorderBrushProperty, SystemColors.ControlDarkBrush);
            swatch.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(SwatchProperty));
            panel.AppendChild(swatch);

            panel.AppendChild(CreateChannelRow("R", RProperty));
            panel.AppendChild(CreateChannelRow("G", GProperty));
            panel.AppendChild(CreateChannelRow("B", BProperty));
            var alphaRow = CreateChannelRow("A", AProperty);
            alphaRow.SetBinding(VisibilityProperty, new Binding
            {
                Path = new PropertyPath(UsingAlphaChannelProperty),
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter()
            });
            panel.AppendChild(alphaRow);

            return new ControlTemplate(typeof(ColorCanvas)) { VisualTree = panel };
        }

        /// <summary>A row: the channel's letter, a 0..255 slider and the value it shows.</summary>
        private static FrameworkElementFactory CreateChannelRow(string label, DependencyProperty channel)
        {
            var row = new FrameworkElementFactory(typeof(DockPanel));
            row.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));

            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetValue(TextBlock.TextProperty, label);
            name.SetValue(FrameworkElement.WidthProperty, 16.0);
            row.AppendChild(name);

            var number = new FrameworkElementFactory(typeof(TextBlock));
            number.SetValue(DockPanel.DockProperty, Dock.Right);
            number.SetValue(FrameworkElement.WidthProperty, 28.0);
            number.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            number.SetBinding(TextBlock.TextProperty, new Binding
            {
                Path = new PropertyPath(channel),
                RelativeSource = RelativeSource.TemplatedParent,
                StringFormat = "0"
            });
            row.AppendChild(number);

            var slider = new FrameworkElementFactory(typeof(Slider));
            slider.SetValue(FrameworkElement.WidthProperty, 200.0);
            slider.SetValue(RangeBase.MinimumProperty, 0.0);
            slider.SetValue(RangeBase.MaximumProperty, 255.0);
            slider.SetValue(RangeBase.SmallChangeProperty, 1.0);
            slider.SetValue(RangeBase.LargeChangeProperty, 16.0);
            slider.SetValue(Slider.TickFrequencyProperty, 1.0);
            slider.SetValue(Slider.IsSnapToTickEnabledProperty, true);
            slider.SetBinding(RangeBase.ValueProperty, new Binding
            {
                Path = new PropertyPath(channel),
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay
            });
            row.AppendChild(slider);
            return row;
        }
    }
}
