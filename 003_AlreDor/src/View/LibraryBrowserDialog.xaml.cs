/*
 * Window that hosts the library browser as a dialog and, on close, hides itself instead of
 * closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using AlreDor.ViewModel;

namespace AlreDor.View
{
	public partial class LibraryBrowserDialog : Window
	{
		public LibraryBrowserDialog()
		{
			try
			{
				InitializeComponent();
				// The view model is told it is not in a window before it is opened.
				Loaded += (s, e) =>
				{
					var viewModel = browser.DataContext as VMLibraryBrowser;
					viewModel.OpenInWindow = false;
					viewModel.OnOpen();
				};
			}
			catch (Exception)
			{
			}
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Keep the dialog alive, only hide it
			e.Cancel = true;
			Visibility = Visibility.Hidden;
			(browser.DataContext as VMLibraryBrowser).Close = false;
		}

		private void OnCloseCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			Close();
		}
	}
}
