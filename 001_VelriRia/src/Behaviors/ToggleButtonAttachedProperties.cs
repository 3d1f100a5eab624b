/*
 * Lets XAML turn image recoloring on a toggle button on or off through one attached property. A
 * non-None effect adds a ToggleButtonImageBehavior to the button's behavior collection, and None
 * removes it. The behavior remembers the content image's first source. It swaps in a recolored
 * version from ImageUtils while the button is checked and restores the remembered source when the
 * button is unchecked or the behavior detaches.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;
using CMDragDrop.Wpf.Utilities;

namespace VelriRia.Behaviors
{
    public static class ToggleButtonAttachedProperties
    {
        public enum Effect
        {
            None,
            Blue,
            White,
        }

        /// <summary>
        /// Defaults to None. Changes go through OnPropertyIsImageConverterChanged, which ignores
        /// elements that are not ToggleButtons.
        /// </summary>
        public static readonly DependencyProperty IsImageConverterProperty = DependencyProperty.RegisterAttached(
            "IsImageConverter", typeof(Effect), typeof(ToggleButtonAttachedProperties),
            new UIPropertyMetadata(Effect.None, OnPropertyIsImageConverterChanged));

        private static void OnPropertyIsImageConverterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ToggleButton element))
                return;

            var isSet = GetIsImageConverter(d);

            var behaviors = Interaction.GetBehaviors(d);
            // SingleOrDefault expects at most one such behavior per button, and the add path below
            // keeps that true by adding only when none is attached.
            var attachedBehavior = behaviors.SingleOrDefault(x => x is ToggleButtonImageBehavior);

            if (attachedBehavior != null && isSet == Effect.None)
            {
                behaviors.Remove(attachedBehavior);
            }
            else
            {
                // Switching directly between Blue and White leaves the existing behavior in place,
                // so it keeps the color it was created with.
                if (attachedBehavior == null && isSet != Effect.None)
                {
                    switch (isSet)
                    {
                        case Effect.Blue:
                            attachedBehavior = new ToggleButtonImageBehavior(ToggleButtonImageBehavior.DefaultTargetColor);
                            break;
                        case Effect.White:
                            attachedBehavior = new ToggleButtonImageBehavior(new byte[] { 255, 255, 255 });
                            break;
                        default:
                            break;
                    }

                    behaviors.Add(attachedBehavior);
                }
            }
        }

        public static Effect GetIsImageConverter(DependencyObject obj)
        {
            return (Effect)obj.GetValue(IsImageConverterProperty);
        }

        public static void SetIsImageConverter(DependencyObject obj, Effect value)
        {
            obj.SetValue(IsImageConverterProperty, value);
        }
    }
    public class ToggleButtonImageBehavior : Behavior<ToggleButton>
    {
        static public readonly byte[] DefaultTargetColor = new byte[] { 0x47, 0x9f, 0xfa };
        private byte[] TargetColor = DefaultTargetColor;
        public ToggleButtonImageBehavior(byte[] targetColor = null)
        {
            if (targetColor != null)
                this.TargetColor = targetColor;
        }

        ToggleButton AssociatedButton;
        /// <summary>
        /// The original source, captured on the first load. It is what gets restored, and its
        /// string form is the input for recoloring.
        /// </summary>
        ImageSource Image;
        protected override void OnAttached()
        {
            AssociatedButton = AssociatedObject;

            AssociatedButton.Loaded += AssociatedButton_Loaded;
            AssociatedButton.Checked += AssociatedButton_Checked;
            AssociatedButton.Unchecked += AssociatedButton_Checked;
        }

        private void AssociatedButton_Loaded(object sender, RoutedEventArgs e)
        {
            var image = GetImage();
            if (image != null)
            {
                // Captured only once, so a later Loaded, such as after reloading while checked,
                // does not record a recolored source as the original.
                if (Image == null)
                    Image = image.Source;
                UpdateImage(image);
            }
        }

        private void AssociatedButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender != AssociatedButton)
                return;
            // Before loading, the content image may not be reachable yet; the Loaded handler
            // applies the current state instead.
            if (!AssociatedButton.IsLoaded)
                return;

            var image = GetImage();
            if (image != null)
                UpdateImage(image);
        }

        private void UpdateImage(System.Windows.Controls.Image image)
        {
            // IsChecked is nullable, and only true recolors, so both false and the indeterminate
            // null show the original.
            if (AssociatedButton.IsChecked == true)
                image.Source = ImageUtils.ChangeImageColor(Image.ToString(), TargetColor);
            else
                image.Source = Image;
        }

        protected override void OnDetaching()
        {
            AssociatedButton.Checked -= AssociatedButton_Checked;
            AssociatedButton.Unchecked -= AssociatedButton_Checked;
            AssociatedButton.Loaded -= AssociatedButton_Loaded;
            // Putting back the original source leaves the button as it was before the behavior
            // attached.
            var image = GetImage();
            if (image != null)
            {
                image.Source = Image;
            }
        }

        /// <summary>
        /// Returns null in the designer or when there is no content. Otherwise it returns the
        /// content itself if it is an Image, or else an Image found among its visual descendants by
        /// the GetVisualDescendent extension.
        /// </summary>
        private Image GetImage()
        {
            if (DesignerProperties.GetIsInDesignMode(this))
                return null;

            if (AssociatedObject.Content == null)
            {
                return null;
            }

            var image = AssociatedObject.Content as Image;
            if (image == null)
            {
                return (AssociatedObject.Content as DependencyObject).GetVisualDescendent<Image>();
            }

            return image;
        }
    }
}
