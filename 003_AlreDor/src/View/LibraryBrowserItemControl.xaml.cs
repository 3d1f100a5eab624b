/*
 * Thumbnail control for one library item. Moving across the image scrubs through its preview
 * frames. Hovering shows a viewer button when the browser runs in a window.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using AlreDor.ViewModel;

namespace AlreDor.View
{
	public partial class LibraryBrowserItemControl : UserControl
	{
		public static readonly DependencyProperty ShowViewerButtonProperty =
			DependencyProperty.Register("ShowViewerButton", typeof(bool), typeof(LibraryBrowserItemControl), new PropertyMetadata(false));

		private int ImageAnimationCounter;

		private VMLibraryBrowserElement ViewModel { get => DataContext as VMLibraryBrowserElement; }

		public bool ShowViewerButton
		{
			get { return (bool)GetValue(ShowViewerButtonProperty); }
			set { SetValue(ShowViewerButtonProperty, value); }
		}

		public LibraryBrowserItemControl()
		{
			InitializeComponent();
			Loaded += LibraryBrowserItemControl_Loaded;
		}

		private void LibraryBrowserItemControl_Loaded(object sender, RoutedEventArgs e)
		{
			// The viewer button is only shown when the browser is opened in a window
			var binding = new Binding("DataContext.OpenInWindow") { Mode = BindingMode.OneWay };
			// The nearest ancestor ListView supplies the view model that holds OpenInWindow.
			binding.RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListView), 1);
			SetBinding(ShowViewerButtonProperty, binding);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			if (!Image.IsMouseOver) return;
			if (ViewModel.IsDirectory) return;

			var previews = ViewModel.PreviewsImageStream;
			if (previews == null || previews.Count < 2) return;

			// Pick the preview frame under the mouse
			Point pos = e.GetPosition(Image);
			int count = previews.Count;
			// The frame is picked by horizontal fraction. With 4 previews, a 200 wide image and X
			// at 130, the frame is 4 × 0.65 = 2.6, which becomes 2. The frame-count check covers X
			// at the right edge, where the result equals the count.
			int frame = (int)(count * (pos.X / Image.ActualWidth));
			// ImageAnimationCounter starts at 0, so frame 0 is not rebuilt until another frame has
			// been shown. An unchanged frame is skipped.
			if (frame >= count || frame == ImageAnimationCounter) return;

			ImageAnimationCounter = frame;

			// Rotate the previews so that the picked frame comes first
			var frames = new List<MemoryStream>();
			// With frame 2 of 4, the order becomes 2, 3, 0, 1.
			for (int i = frame; i < count; i++)
				frames.Add(previews[i]);
			for (int i = 0; i < frame; i++)
				frames.Add(previews[i]);

			ViewModel.PreviewImageStream = ViewModel.DocumentThumbnail(frames);
		}

		protected override void OnMouseEnter(MouseEventArgs e)
		{
			base.OnMouseEnter(e);

			if (!ShowViewerButton || ViewModel.IsDirectory) return;
			// Documentation items never show the viewer button.
			if (ViewModel.BrowserCollection == BrowserCollection.Documentation) return;

			viewerButton.Visibility = Visibility.Visible;
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);

			if (ViewModel == null) return;
			viewerButton.Visibility = Visibility.Hidden;

			if (ViewModel.IsDirectory) return;
			// A single preview was never rotated, so nothing needs restoring.
			if (ViewModel.PreviewsImageStream == null || ViewModel.PreviewsImageStream.Count < 2) return;

			// Restore the thumbnail in its original order
			ViewModel.PreviewImageStream = ViewModel.DocumentThumbnail(ViewModel.PreviewsImageStream);
		}
	}
}
