/*
 * Hosts a library browser and an image viewer in one window and swaps between them. The
 * IsViewerVisible dependency property is bound in Loaded to the browser's view model, and its
 * change callback switches the window between a framed browser and a borderless viewer.
 * OnStateChanged keeps that borderless chrome in step with maximising. Keys and the two commands
 * forward to the view model found through browser.DataContext.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using AlreDor.ViewModel;
using Prism.Commands;

namespace AlreDor.View
{
	public partial class LibraryBrowserWindow : Window
	{
		public bool IsViewerVisible
		{
			get => (bool) GetValue (IsViewerVisibleProperty);
			set => SetValue (IsViewerVisibleProperty, value);
		}

		/// <summary>
		/// Defaults to false, so the window starts in browser mode; every change, including the
		/// first value the binding brings, runs the callback below.
		/// </summary>
		public static readonly DependencyProperty IsViewerVisibleProperty
			= DependencyProperty.Register ("IsViewerVisible", typeof (bool), typeof (LibraryBrowserWindow),
										   new PropertyMetadata (false, IsViewerVisibleChangedCallback));

		public static void IsViewerVisibleChangedCallback (DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var window = d as LibraryBrowserWindow;
			if (window == null)
				return;

			// Viewer mode hides the title bar and taskbar entry, but a WindowChrome with zero
			// caption height and a 5-pixel resize border keeps the edges draggable. Focusing the
			// window lets LibraryBrowserWindow_KeyDown receive the keys.
			if (window.IsViewerVisible) {
				window.WindowStyle = WindowStyle.None;
				window.ShowInTaskbar = false;
				var chrome = new System.Windows.Shell.WindowChrome ();
				chrome.CaptionHeight = 0;
				chrome.ResizeBorderThickness = new Thickness (5);
				System.Windows.Shell.WindowChrome.SetWindowChrome (window, chrome);
				window.viewer.Visibility = Visibility.Visible;
				window.browser.Visibility = Visibility.Hidden;
				window.Focus ();
				Keyboard.Focus (window);
			} else {
				// Browser mode undoes each step: the chrome is removed, the taskbar entry and
				// border come back, and focus goes to the inner browser element.
				window.browser.Visibility = Visibility.Visible;
				window.viewer.Visibility = Visibility.Hidden;
				System.Windows.Shell.WindowChrome.SetWindowChrome (window, null);
				window.ShowInTaskbar = true;
				window.WindowStyle = WindowStyle.SingleBorderWindow;
				window.browser.browser.Focus ();
			}
		}

		public LibraryBrowserWindow ()
		{
			InitializeComponent ();
			// The view model is read through browser.DataContext, so it is looked up only after
			// loading; the binding is also set here, once the named browser element exists.
			Loaded += (s, e) =>
			{
				if (ViewModel != null) {
					ViewModel.OpenInWindow = true;
					ViewModel.OnOpen ();
				}
				var binding = new Binding ("DataContext.IsViewerVisible") { ElementName = "browser" };
				SetBinding (IsViewerVisibleProperty, binding);
			};
			Activated += (s, e) =>
			{
				// Brings back a window that was hidden rather than closed.
				if (Visibility != Visibility.Visible)
					Visibility = Visibility.Visible;
			};
			Closing += (s, e) =>
			{
				if (ViewModel != null)
					ViewModel.OnClose ();
			};
			KeyDown += LibraryBrowserWindow_KeyDown;
			MaximizeCommand = new DelegateCommand (OnMaximizeCommand);
			CloseViewerCommand = new DelegateCommand (OnCloseViewerCommand);
		}

		private void Window_Closing (object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Turns a close into a hide: the close is cancelled, the window collapses, and the
			// view model's Close flag is reset.
			e.Cancel = true;
			Visibility = Visibility.Collapsed;
			if (ViewModel != null)
				ViewModel.Close = false;
		}

		private void LibraryBrowserWindow_KeyDown (object sender, KeyEventArgs e)
		{
			// While the viewer is shown, Escape leaves it and the arrow keys step back and
			// forward; every key is marked handled, so none reaches later handlers. In browser
			// mode keys pass through untouched.
			if (IsViewerVisible) {
				if (e.Key == Key.Escape)
					ViewModel.CloseViewer ();
				else if (e.Key == Key.Left)
					ViewModel.VMLibraryBrowserViewer.GoBackCommand.Execute (null);
				else if (e.Key == Key.Right)
					ViewModel.VMLibraryBrowserViewer.GoForwardCommand.Execute (null);
				e.Handled = true;
			}
		}

		public ICommand CloseViewerCommand { get; private set; }

		public ICommand MaximizeCommand { get; private set; }

		private void OnMaximizeCommand ()
		{
			// Only Normal goes to Maximized; any other state, Minimized included, goes to Normal.
			ViewModel.WindowState = ViewModel.WindowState == WindowState.Normal
				? WindowState.Maximized
				: WindowState.Normal;
		}

		private void OnCloseViewerCommand ()
		{
			ViewModel.CloseViewer ();
		}

		private AlreDor.ViewModel.VMLibraryBrowser ViewModel
			=> browser.DataContext as AlreDor.ViewModel.VMLibraryBrowser;

		protected override void OnStateChanged (EventArgs e)
		{
			base.OnStateChanged (e);
			// Only in viewer mode: a maximised window drops the chrome, and a normal one gets a
			// new chrome with the same settings as the callback. Minimised leaves it as it is.
			if (IsViewerVisible) {
				if (WindowState == WindowState.Normal) {
					var chrome = new System.Windows.Shell.WindowChrome ();
					chrome.CaptionHeight = 0;
					chrome.ResizeBorderThickness = new Thickness (5);
					System.Windows.Shell.WindowChrome.SetWindowChrome (this, chrome);
				} else if (WindowState == WindowState.Maximized) {
					System.Windows.Shell.WindowChrome.SetWindowChrome (this, null);
				}
			}
		}
	}
}
