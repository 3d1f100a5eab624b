/*
 * Recolours the image shown inside a toolstrip ToggleButton to match its checked state. The Image
 * property holds the source. Whenever it changes, or the button is checked or unchecked, the Image
 * element in the button's content gets a copy of that source. The copy is recoloured with
 * TargetColor when checked and with DefaultColor otherwise. Detaching puts the unmodified source
 * back.
 */
using Microsoft.Xaml.Behaviors;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MelteVan;
using VelriRia;
using CMDragDrop.Wpf.Utilities;

namespace AlreDor.View.Utils {
    public class ToolstripImageBehavior : Behavior<ToggleButton> {
        private ToggleButton AssociatedButton;
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register
        (
            "Image",
            typeof(ImageSource),
            typeof(ToolstripImageBehavior),
            new PropertyMetadata(null, OnImagePropertyChanged)
        );
        public ToolstripImageBehavior() {

        }
        protected override void OnAttached() {
            AssociatedButton = this.AssociatedObject;
            AssociatedButton.DataContextChanged += AssociatedButton_DataContextChanged;
            AssociatedButton.Checked += AssociatedButton_Checked;
            // Both events share one handler, which reads IsChecked to pick the colour.
            AssociatedButton.Unchecked += AssociatedButton_Checked;
        }

        /// <summary>
        /// On every data-context change, this rebinds the attached image property to the new
        /// context's Image. It also binds IsChecked two-way, so toggles are written back to the
        /// context at once.
        /// </summary>
        private void AssociatedButton_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            AssociatedButton.SetBinding(ToolstripButtonAttachedProperties.ImageProperty, "Image");
            AssociatedButton.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsChecked") {
                Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            });
        }

        public ImageSource Image {
            get => (ImageSource)GetValue(ImageProperty);
            set => SetValue(ImageProperty, value);
        }

        /// <summary>
        /// The static constructor replaces this with the system highlight colour as R, G, B bytes.
        /// </summary>
        private static byte[] TargetColor = new byte[] { 0, 0, 255 };
        private readonly byte[] DefaultColor = new byte[] { 136, 136, 136 };

        public void ChangeImage() {
            var image = GetImage();
            if (image != null) {
                UpdateImage(image);
            }
        }

        /// <summary>
        /// Returns the button's content when that content is an Image, otherwise the first Image
        /// found among its visual descendants. It returns null in design mode or when there is no
        /// content.
        /// </summary>
        private Image GetImage() {
            if (DesignerProperties.GetIsInDesignMode(this)) return null;

            if (this.AssociatedObject == null || this.AssociatedObject.Content == null) return null;

            var image = this.AssociatedObject.Content as Image;
            if (image == null) {
                return ((DependencyObject)this.AssociatedObject.Content).GetVisualDescendent<Image>();
            }
            else return image;
        }

        private static void OnImagePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            var toolstripImageBehavior = sender as ToolstripImageBehavior;
            if (toolstripImageBehavior != null) {
                toolstripImageBehavior.ChangeImage();
            }
        }

        private void AssociatedButton_Checked(object sender, RoutedEventArgs e) {
            if (sender == this.AssociatedButton) {
                var image = GetImage();
                if (image != null) UpdateImage(image);
            }
        }

        private void UpdateImage(Image image) {
            // With no Image set there is nothing to recolour, and the displayed source is left as
            // it is.
            if (Image == null) return;
            if (AssociatedButton.IsChecked == true) {
                // The new source is built from the string form of Image rather than from the
                // ImageSource object.
                image.Source = Image.ToString().ChangeImageColor(TargetColor);
            }
            else {
                image.Source = Image.ToString().ChangeImageColor(DefaultColor);
            }
        }

        protected override void OnDetaching() {
            AssociatedButton.Checked -= AssociatedButton_Checked;
            AssociatedButton.Unchecked -= AssociatedButton_Checked;

            var image = GetImage();
            if (image != null) {
                // The Checked and Unchecked handlers are removed first, so no later toggle
                // replaces this restored source.
                image.Source = Image;
            }
        }

        static ToolstripImageBehavior() {
            // The first assignment is overwritten at once. The final value is the highlight brush
            // colour read when the type is first used.
            TargetColor = new byte[] { 0, 0, 255 };
            var color = System.Windows.SystemColors.HighlightBrush.Color;
            TargetColor = new byte[] { color.R, color.G, color.B };
        }
    }
}
