/*
 * Window that hosts the gallery browser and passes open and close notifications to its VMGallery.
 * On load it marks the view model as shown in a window before calling OnOpen. Window_Closing
 * cancels a close and hides the window instead, and activation makes it visible again.
 */
using AlreDor.ViewModel;
using Prism.Commands;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for GalleryWindow.xaml
	/// </summary>
	public partial class GalleryWindow : Window
	{
		public ICommand CloseViewerCommand
		{
			get; private set;
		}

		public ICommand MaximizeCommand
		{
			get; private set;
		}

		private VMGallery ViewModel
		{
			get
			{
				return browser.DataContext as VMGallery;
			}
		}
		public GalleryWindow()
		{
			InitializeComponent();

			Loaded += delegate
			{
				if (ViewModel != null)
				{
					ViewModel.OpenInWindow = true;

					ViewModel.OnOpen();
				}
			};

			this.Activated += (s, e) =>
			{
				if (this.Visibility != Visibility.Visible)
				{
					this.Visibility = Visibility.Visible;
				}
			};
			this.Closing += (s, e) => (browser.DataContext as VMGallery).OnClose();
			MaximizeCommand = new DelegateCommand(OnMaximizeCommand);
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			e.Cancel = true;
			this.Visibility = Visibility.Hidden;
			if (this.ViewModel != null)
				this.ViewModel.Close = false;
		}

		private void OnMaximizeCommand()
		{
			// Any state other than Normal, including Minimized, switches to Normal.
			this.ViewModel.WindowState = ViewModel.WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
		}
	}
}
