/*
 * Code-behind for the gallery browser, which reads item sizes and commands from a VMGallery data
 * context. The wrap panel is stored when it loads and resized from the view model whenever the
 * slider moves. The list's scroll viewer is found once in the visual tree and cached. When the
 * list resizes, it scrolls so the row holding the selected item is at the top. On unload, a
 * disposable data context is disposed.
 */
using AlreDor.ViewModel;
using VelriRia;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for Gallery.xaml
	/// </summary>
	public partial class Gallery : UserControl
	{
		/// <summary>
		/// Null when the data context is not a VMGallery.
		/// </summary>
		private VMGallery ViewModel
		{
			get { return DataContext as VMGallery; }
		}
		public Gallery()
		{
			InitializeComponent();

			Unloaded += OnUnloaded;

			Loaded += OnLoaded;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Reading the property runs the visual-tree search and caches the scroll viewer if the
			// list's template is already applied.
			var scrollViewer = ScrollViewer;
		}

		private void OnUnloaded(object sender, EventArgs e)
		{
			if(DataContext is IDisposable disposeable)
			{
				disposeable.Dispose();
			}
		}

		private void treeView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var treeView = sender as TreeView;
			if(treeView != null)
			{
				var viewModel = treeView.DataContext as VMGallery;
				if(viewModel != null)
				{
					if (treeView.SelectedItem != null)
					{
						var treeViewItem = VelriRia.TreeViewHelper.GetViewItem(treeView, treeView.SelectedItem);
					}
				}
				treeView.Focus();
			}
		}
		private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			// A collection chosen in the tree becomes the view model's.
			if (e.NewValue is VMGalleryElement collection)
				ViewModel.SelectedCollection = collection;
		}
		/// <summary>
		/// Does nothing until VirtualizingWrapPanel_Loaded has stored the panel; after that it
		/// copies the view model's item size to the panel.
		/// </summary>
		private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if(browser != null)
			{
				if(VirtualizingWrapPanel != null)
				{
					var viewModel = treeView.DataContext as VMGallery;
					VirtualizingWrapPanel.ItemHeight = viewModel.ItemHeight;
					VirtualizingWrapPanel.ItemWidth = viewModel.ItemWidth;
				}
			}
		}

		private void VirtualizingWrapPanel_Loaded(object sender, RoutedEventArgs e)
		{
			VirtualizingWrapPanel = sender as VelriRia.VirtualizingWrapPanel;
			var viewModel = treeView.DataContext as VMGallery;
			VirtualizingWrapPanel.ItemHeight = viewModel.ItemHeight;
			VirtualizingWrapPanel.ItemWidth = viewModel.ItemWidth;
		}

		protected void HandleDoubleClick(object sender, MouseButtonEventArgs e)
		{
			ViewModel.OpenItemCommand.Execute((sender as ListViewItem).DataContext);
		}

		private VirtualizingWrapPanel VirtualizingWrapPanel;
		private ScrollViewer _ScrollViewer;
		private ScrollViewer ScrollViewer {
			get {
				// Only a found viewer is cached; while the search returns null it is repeated on
				// every read.
				if (_ScrollViewer == null)
				{
					_ScrollViewer = this.FindVisualChild<ScrollViewer>(browser);
				}
				return _ScrollViewer;
			}
		}
		private void browser_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (browser.SelectedItem != null)
			{
				// Queued on the dispatcher so the scroll runs after this handler returns rather
				// than inside it.
				browser.Dispatcher.InvokeAsync(() =>
				{
					if(ScrollViewer != null)
					{
						// Example: panel width 650 and item width 200 give 3 items per row, so
						// index 7 lands in row 2 and the offset is twice the item height; Max
						// keeps at least 1 per row when the panel is narrower than one item.
						int itemsPerRow = Math.Max(1, (int)Math.Floor(VirtualizingWrapPanel.ActualWidth / VirtualizingWrapPanel.ItemWidth));
						int index = browser.Items.IndexOf(browser.SelectedItem);
						int row = index / itemsPerRow;
						ScrollViewer.ScrollToVerticalOffset(row * VirtualizingWrapPanel.ItemHeight);
					}
				});
			}
		}
		/// <summary>
		/// Depth-first search that checks each child before its own descendants and returns the
		/// first element of the requested type, or null if none exists.
		/// </summary>
		private childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
		{
			for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
			{
				var child = VisualTreeHelper.GetChild(obj, i);

				if(child != null && child is childItem)
				{
					return (childItem)child;
				}
				else
				{
					var childOfChild = FindVisualChild<childItem>(child);
					if(childOfChild != null)
					{
						return childOfChild;
					}
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Gives VMGalleryElement items the GalleryItemControl template and returns null for any
	/// other item.
	/// </summary>
	public class GalleryItemDataTemplateSelector : DataTemplateSelector
	{
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			var element = container as FrameworkElement;
			if (element != null && item != null)
			{
				if (item is VMGalleryElement) return element.FindResource("GalleryItemControl") as DataTemplate;
			}

			return null;
		}
	}
}
