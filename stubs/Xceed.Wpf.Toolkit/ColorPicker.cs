// Stand-in for Xceed.Wpf.Toolkit (Extended WPF Toolkit), which no registry here serves:
// only the members this program calls, built on WPF's own controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A button showing the SelectedColor; it opens a ColorCanvas in a drop-down to change it.
    /// </summary>
    public class ColorPicker : Control
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            "SelectedColor", typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        private static readonly DependencyProperty SwatchProperty = DependencyProperty.Register(
            "Swatch", typeof(Brush), typeof(ColorPicker), new PropertyMetadata(Brushes.Transparent));

        static ColorPicker()
        {
            TemplateProperty.OverrideMetadata(typeof(ColorPicker), new FrameworkPropertyMetadata(CreateTemplate()));
        }

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var color = (Color?)e.NewValue;
            d.SetValue(SwatchProperty, color.HasValue ? new SolidColorBrush(color.Value) : Brushes.Transparent);
        }

        /// <summary>
        /// The toolkit's ColorPicker opens by default onto palettes of available and standard
        /// colours, with a ColorCanvas only in its advanced mode, and its button has a drop-down
        /// arrow. This stub's button is a bare swatch, and its drop-down holds only a ColorCanvas.
        /// </summary>
        private static ControlTemplate CreateTemplate()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));

            var toggle = new FrameworkElementFactory(typeof(ToggleButton), "PART_ColorPickerToggleButton");
            toggle.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
            var swatch = new FrameworkElementFactory(typeof(Border));
            swatch.SetValue(FrameworkElement.HeightProperty, 16.0);
            swatch.SetValue(FrameworkElement.MinWidthProperty, 40.0);
            swatch.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            swatch.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            swatch.SetValue(Border.BorderBrushProperty, SystemColors.ControlDarkBrush);
            swatch.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(SwatchProperty));
            toggle.AppendChild(swatch);
            grid.AppendChild(toggle);

            var popup = new FrameworkElementFactory(typeof(Popup), "PART_ColorPickerPalettePopup");
            popup.SetValue(Popup.StaysOpenProperty, false);
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.SetBinding(Popup.IsOpenProperty, new Binding("IsChecked")
            {
                ElementName = "PART_ColorPickerToggleButton",
                Mode = BindingMode.TwoWay
            });
            var frame = new FrameworkElementFactory(typeof(Border));
            frame.SetValue(Border.BackgroundProperty, SystemColors.WindowBrush);
            frame.SetValue(Border.BorderBrushProperty, SystemColors.ControlDarkBrush);
            frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            var canvas = new FrameworkElementFactory(typeof(ColorCanvas));
            canvas.SetBinding(ColorCanvas.SelectedColorProperty, new Binding
            {
                Path = new PropertyPath(SelectedColorProperty),
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay
            });
            frame.AppendChild(canvas);
            popup.AppendChild(frame);
            grid.AppendChild(popup);

            return new ControlTemplate(typeof(ColorPicker)) { VisualTree = grid };
        }
    }
}
