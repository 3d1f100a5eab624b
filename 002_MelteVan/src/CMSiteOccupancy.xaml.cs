using System.Windows;
using System.Windows.Controls;

namespace MelteVan
{
    /// <summary>
    /// Defines the <see cref="CMSiteOccupancy" />.
    /// </summary>
    public partial class CMSiteOccupancy : UserControl
    {
        #region Dependency Properties
        /// <summary>
        /// Defines the SiteWidthProperty.
        /// </summary>
        public static readonly DependencyProperty SiteWidthProperty = DependencyProperty.Register(
           nameof(SiteWidth),
            typeof(double),
            typeof(CMSiteOccupancy),
            new PropertyMetadata(30.0)
        );
        #endregion Dependency Properties

        /// <summary>
        /// Gets or sets the AddDeleteVisible.
        /// </summary>
        public bool AddDeleteVisible
        {
            set
            {
                // Collapsed rather than Hidden, so the Auto-height row gives up its space.
                this.AddDeleteButtons.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gets or sets the SiteWidth.
        /// </summary>
        public double SiteWidth
        {
            // The metadata default of 30 applies when the property is never set.
            get { return (double)GetValue(SiteWidthProperty); }
            set { SetValue(SiteWidthProperty, value); }
        }

        /// <summary>
        /// Gets or sets the LockOccupancyText.
        /// </summary>
        public string LockOccupancyText
        {
            set { this.lockOccupancy.Content = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CMSiteOccupancy"/> class.
        /// </summary>
        public CMSiteOccupancy()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The contextMenu_Opened.
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/>.</param>
        /// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
        private void contextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // This handles the toggle button's Click. Pointing the menu's PlacementTarget at the
            // button places the menu relative to it, and the XAML always gives this button a
            // context menu, so no null check is made.
            var b = sender as FrameworkElement;
            ((FrameworkElement)sender).ContextMenu.PlacementTarget = b;
        }
    }
}
