/*
 * Shrinks and restores the molecule-to-crystal window when its view model toggles ShowPreview.
 * Once a data context is set, the window listens to its PropertyChanged events. Hiding the preview
 * saves the current width, zeroes the preview column and lets the window size itself to the
 * remaining content; showing it restores the saved width and fixed minimum sizes.
 */
using System.Windows;
using System.ComponentModel;
using System;

namespace AlreDor.View
{
	public partial class MoleculeToCrystalWindow : Window
	{
		private AlreDor.ViewModel.VMMoleculeToCrystal ViewModel
			=> DataContext as AlreDor.ViewModel.VMMoleculeToCrystal;

		/// <summary>
		/// Width to return to when the preview is shown again; stays 1024 until the preview has
		/// been hidden once.
		/// </summary>
		private double WidthBackup = 1024;

		public MoleculeToCrystalWindow ()
		{
			try {
				InitializeComponent ();
				DataContextChanged += MoleculeToCrystalWindow_DataContextChanged;
			} catch (Exception) {
			}
		}

		private void MoleculeToCrystalWindow_DataContextChanged (object sender, DependencyPropertyChangedEventArgs e)
		{
			if (DataContext != null)
				(ViewModel as INotifyPropertyChanged).PropertyChanged += MoleculeToCrystalWindow_PropertyChanged;
		}

		private void MoleculeToCrystalWindow_PropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "ShowPreview") {
				if (!this.ViewModel.ShowPreview) {
					WidthBackup = this.ActualWidth;
					this.MinWidth = 380;
					previewRow.MinWidth = 0;
					previewRow.Width = new System.Windows.GridLength (0);
					GraphView.Visibility = Visibility.Hidden;
					// Sizing to content width narrows the window to the controls that remain, with
					// the grid centred in it.
					SizeToContent = SizeToContent.Width;
					Grid.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
				} else {
					// Showing the preview returns to manual sizing, restores the 800 by 600
					// minimum and the saved width, and gives the preview column the star share of
					// space, at least 400 pixels.
					Grid.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
					this.SizeToContent = SizeToContent.Manual;
					this.MinWidth = 800;
					this.MinHeight = 600;
					this.Width = WidthBackup;
					previewRow.MinWidth = 400;
					previewRow.Width = new System.Windows.GridLength (1, GridUnitType.Star);
					GraphView.Visibility = Visibility.Visible;
				}
			}
		}
	}
}
