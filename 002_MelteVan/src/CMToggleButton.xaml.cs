using System.Windows;

namespace MelteVan
{
    /// <summary>
    /// Defines the <see cref="CMToggleButton" />.
    /// </summary>
    public partial class CMToggleButton
    {
        /// <summary>
        /// Initializes static members of the <see cref="CMToggleButton"/> class.
        /// Initializes static members of the <see cref="CMToggleButton"/> class.
        /// </summary>
        static CMToggleButton()
        {
            // This makes the control look up a theme style keyed to CMToggleButton instead of the
            // ToggleButton style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CMToggleButton), new FrameworkPropertyMetadata(typeof(CMToggleButton)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMToggleButton"/> class.
        /// </summary>
        public CMToggleButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The contextMenu_Opened.
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/>.</param>
        /// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
        void contextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var b = sender as FrameworkElement;
            // This runs on Click. The menu is optional on this control, so a button without one is
            // left alone.
            if (b.ContextMenu != null)
            {
                // Set it's Placement property
                b.ContextMenu.PlacementTarget = b;
            }

        }
    }
}
