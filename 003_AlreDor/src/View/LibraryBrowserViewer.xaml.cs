/*
 * Viewer surface whose buttons appear only near its edges. A strip along the top, to the right of
 * the window buttons, drags the host window. The left edge shows Back, and the band just left of
 * the Notes panel shows Forward.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CMDragDrop.Wpf.Utilities;

namespace AlreDor.View
{
	public partial class LibraryBrowserViewer : UserControl
	{
		/// <summary>
		/// buttonsTopMargin is also used as the horizontal extent of the window-button corner.
		/// </summary>
		private const double buttonsMargin = 80;
		private const double buttonsTopMargin = 60;
		private const double dragTopMargin = 20;
		
		public LibraryBrowserViewer()
		{
			InitializeComponent();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			Point pos = e.MouseDevice.GetPosition(this);
			// Clearing the cursor override in the drag strip gives back the default cursor there.
			if (pos.Y < dragTopMargin && pos.X > buttonsTopMargin)
			{
				Mouse.OverrideCursor = null;
			}

			if (pos.Y < buttonsTopMargin)
			{
				// Hide the navigation buttons
				BackButton.Visibility = Visibility.Hidden;
				ForwardButton.Visibility = Visibility.Hidden;

				// Check if reach the window buttons
				if (pos.X < buttonsTopMargin)
					WindowButtons.Visibility = Visibility.Visible;
				else
					WindowButtons.Visibility = Visibility.Hidden;
			}
			else
			{
				WindowButtons.Visibility = Visibility.Hidden;

				// Check if reach the left margin buttons
				if (pos.X < buttonsMargin)
				{
					BackButton.Visibility = Visibility.Visible;
				}
				// Check if reach the right margin buttons
				else if (pos.X > ActualWidth - Notes.ActualWidth - buttonsMargin && pos.X < ActualWidth - Notes.ActualWidth)
				{
					ForwardButton.Visibility = Visibility.Visible;
				}
				else
				{
					BackButton.Visibility = Visibility.Hidden;
					ForwardButton.Visibility = Visibility.Hidden;
				}
			}
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			Point pos = e.MouseDevice.GetPosition(this);

			// Window dragger
			if (e.ChangedButton == MouseButton.Left && pos.Y < dragTopMargin && pos.X > buttonsTopMargin)
			{
				var window = this.GetVisualAncestor<Window>();
				if (window != null)
				{
					window.DragMove();
					e.Handled = true;
				}
			}
		}
	}
}
