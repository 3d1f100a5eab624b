using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;

namespace AlreDor.View.Utils {
    /// <summary>
    /// The image a tool strip button shows, bound from its item by ToolstripImageBehavior and
    /// handed on to the button's behaviour, which recolours it as the button checks.
    /// </summary>
    public static class ToolstripButtonAttachedProperties {
        public static readonly DependencyProperty ImageProperty = DependencyProperty.RegisterAttached(
            "Image", typeof(ImageSource), typeof(ToolstripButtonAttachedProperties), new PropertyMetadata(null, OnImageChanged));

        public static ImageSource GetImage(DependencyObject obj) {
            return (ImageSource)obj.GetValue(ImageProperty);
        }

        public static void SetImage(DependencyObject obj, ImageSource value) {
            obj.SetValue(ImageProperty, value);
        }

        private static void OnImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            foreach (var behavior in Interaction.GetBehaviors(d).OfType<ToolstripImageBehavior>()) {
                behavior.Image = e.NewValue as ImageSource;
            }
        }
    }
}
