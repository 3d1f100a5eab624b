/*
 * Wraps an inner toggle button whose style and border come from this control's properties. When
 * Position changes to Left or Right, the matching edge style is looked up in resources; Center,
 * the default, and any other value leave the style unchanged. On Loaded, this control's
 * BorderThickness is copied to the inner button, so a thickness set before loading reaches it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MelteVan.Toolbar
{
    /// <summary>
    /// Interaction logic for ToolbarToggleButton.xaml
    /// </summary>
    public partial class ToolbarToggleButton : UserControl
    {
        public ToolbarToggleButton()
        {
            InitializeComponent();
            Loaded += ToolbarToggleButton_Loaded;
        }

        private void ToolbarToggleButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Changes to BorderThickness made after loading are not copied to the inner button.
            button.BorderThickness = BorderThickness;
        }

        public HorizontalAlignment Position
        {
            get { return (HorizontalAlignment)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register("Position", typeof(HorizontalAlignment), typeof(ToolbarToggleButton), new PropertyMetadata(HorizontalAlignment.Center, OnPositionPropertyChanged));
        private static void OnPositionPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var tb = sender as ToolbarToggleButton;
            if (tb != null)
            {
                if ((HorizontalAlignment)e.NewValue == HorizontalAlignment.Left)
                {
                    tb.button.Style = tb.TryFindResource("ToolbarContextualFlatToggleLeft") as Style;
                }
                else if ((HorizontalAlignment)e.NewValue == HorizontalAlignment.Right)
                {
                    tb.button.Style = tb.TryFindResource("ToolbarContextualFlatToggleRight") as Style;
                }
            }
        }
    }
}
