/*
 * A window that switches between a wide layout, which shows a preview graph column, and a narrow
 * layout sized to its remaining content. It follows the ShowPreview property of the
 * VMPackingExplorer data context, subscribing to its PropertyChanged whenever a non-null
 * DataContext is set. The width from before the collapse is kept so that showing the preview again
 * restores it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using AlreDor.ViewModel;

namespace AlreDor.View {
    /// <summary>
    /// Interaction logic for PackingExplorerWindow.xaml
    /// </summary>
    public partial class PackingExplorerWindow : Window {

        VMPackingExplorer ViewModel {
            get {
                return DataContext as VMPackingExplorer;
            }
        }





        /// <summary>
        /// Width restored when the preview comes back; it stays 1024 until the preview has been
        /// hidden once.
        /// </summary>
        double WidthBackup = 1024;

        public PackingExplorerWindow() {
            try {
                InitializeComponent();
                this.DataContextChanged += MoleculeToCrystalWindow_DataContextChanged;
            } catch (Exception ) {
            }
        }

        void MoleculeToCrystalWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if ( DataContext != null )
                (ViewModel as INotifyPropertyChanged).PropertyChanged += MoleculeToCrystalWindow_PropertyChanged;
        }

        void MoleculeToCrystalWindow_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if ( e.PropertyName == "ShowPreview") {
                if (!ViewModel.ShowPreview) {
                    // Saved before shrinking, because SizeToContent below will change the actual
                    // width.
                    WidthBackup = this.ActualWidth;
                    this.MinWidth = 380;
                    previewRow.MinWidth = 0;
                    previewRow.Width = new GridLength(0);
                    GraphView.Visibility = Visibility.Hidden;

                    // With the preview column at zero width, the window shrinks to fit the
                    // remaining content and centres the grid.
                    SizeToContent = SizeToContent.Width;
                    Grid.HorizontalAlignment = HorizontalAlignment.Center;
                } else {
                    Grid.HorizontalAlignment = HorizontalAlignment.Stretch;
                    // Set back to Manual so that the restored Width and the 800 by 600 minimums
                    // apply instead of content sizing.
                    SizeToContent = SizeToContent.Manual;
                    this.MinWidth = 800;
                    this.MinHeight = 600;
                    this.Width = WidthBackup;
                    previewRow.MinWidth = 400;
                    previewRow.Width = new GridLength(1, GridUnitType.Star);
                    GraphView.Visibility = Visibility.Visible;
                }
            }
        }

    }

    

    

}
