using AlreDor.ViewModel;
using VelriRia;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace AlreDor.View
{
	public partial class LibraryBrowser : UserControl
	{
		//size of your WrapPanel (of type VirtualizingWrapPanel)
		private VirtualizingWrapPanel VirtualizingWrapPanel;

		/// <summary>
		/// Null when the DataContext is not a VMLibraryBrowser; the handlers below do not check for
		/// this.
		/// </summary>
		private VMLibraryBrowser ViewModel { get => DataContext as VMLibraryBrowser; }
		private ScrollViewer _ScrollViewer;
		/// <summary>
		/// Found lazily because the ScrollViewer lives in the ListView template; the scroll handler
		/// is attached once, on first access.
		/// </summary>
		private ScrollViewer ScrollViewer
		{
			get
			{
				if (_ScrollViewer == null)
				{
					_ScrollViewer = this.FindVisualChild<ScrollViewer>(browser);
					_ScrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
				}

				return _ScrollViewer;
			}
		}

		public LibraryBrowser()
		{
			InitializeComponent();
			Unloaded += OnUnloaded;
			Loaded += OnLoaded;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Reading the property forces the lookup so that scroll events are wired up as soon as
			// the control loads.
			ScrollViewer scroller = ScrollViewer;
		}

		private void OnUnloaded(object sender, EventArgs e)
		{
			// The view owns its DataContext here: unloading disposes it, so a reloaded control
			// needs a new view model.
			IDisposable disposable = DataContext as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}

		private void treeView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// This is a hack: The TreeView SelectedItem does not bind to the VM
			// model correctlyif the selected item_ is set by clicking on an item_'s
			// background or an item_'s content.  If the click is on the item_'s
			// background and the background is disabled or transparent  the tree
			// view item_ will be selected, but it will appear unselected (no
			// background color).  In this case, only the tree view item_'s
			// IsSelected property  will be set to true.  If the click is on an item_'s
			// content, it will appear to be selected, but the SelectedItem will not
			// be set.
			// This hack sets the IsSelected property to false for the TreeViewItem.
			// This prevents the item_ from appearing unselected when a click occurs
			// on the background of the item_. And if the SelectedItem has already been
			// set, then the selected item_'s IsSelected property will be set to false.
			TreeView treeView = sender as TreeView;
			if (treeView != null)
			{
				var viewModel = treeView.DataContext as VMLibraryBrowser;
				if (viewModel != null)
				{
					if (treeView.SelectedItem != null)
					{
						TreeViewItem selectedItem = TreeViewHelper.GetViewItem(treeView, treeView.SelectedItem);
						if (selectedItem != null)
							selectedItem.IsSelected = false;
					}
				}

				treeView.Focus();
			}
		}

		private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			// A collection chosen in the tree becomes the view model's; the null of a cleared
			// selection is left out, as the view model clears its own selection when it moves.
			if (e.NewValue is VMLibraryBrowserElement collection)
				ViewModel.SelectedCollection = collection;
		}

		private void browser_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The view model reads the chosen items from SelectedBrowserElements.
			foreach (VMLibraryBrowserElement element in e.RemovedItems)
				ViewModel.SelectedBrowserElements.Remove(element);
			foreach (VMLibraryBrowserElement element in e.AddedItems)
				ViewModel.SelectedBrowserElements.Add(element);
		}

		/// <summary>
		/// Panel sizes are pulled from the view model rather than the slider value, which assumes
		/// the binding has already updated ItemHeight and ItemWidth.
		/// </summary>
		private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			//to be sure, that the wrappanel is loaded
			if (browser != null)
				if (VirtualizingWrapPanel != null)
				{
					//get the size of the viewmodel
					var vm = treeView.DataContext as VMLibraryBrowser;
					VirtualizingWrapPanel.ItemHeight = vm.ItemHeight;
					VirtualizingWrapPanel.ItemWidth = vm.ItemWidth;
				}
		}

		private void VirtualizingWrapPanel_Loaded(object sender, RoutedEventArgs e)
		{
			// Cached for later resizes; it stays null until the panel template loads, and the
			// slider handler checks for that.
			VirtualizingWrapPanel = sender as VirtualizingWrapPanel;

			//get the size of the viewmodel
			var vm = treeView.DataContext as VMLibraryBrowser;
			VirtualizingWrapPanel.ItemHeight = vm.ItemHeight;
			VirtualizingWrapPanel.ItemWidth = vm.ItemWidth;
		}

		protected void HandleDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Expects the sender to be a ListViewItem, since it is wired as that item's
			// double-click handler.
			ViewModel.OpenItemCommand.Execute((sender as ListViewItem).DataContext);
		}

		protected void HandleMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (ViewModel.OpenInWindow)
			{
				// A middle click previews only when the browser runs in a window.
				if (e.MiddleButton == MouseButtonState.Pressed)
				{
					if (ViewModel.PreviewCommand.CanExecute(null)) ViewModel.PreviewCommand.Execute(null);
				}
			}
		}

		private void browser_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Scroll to selected item after changing the size
			if (browser.SelectedItem != null)
			{
				// Deferred so that the panel's new ActualWidth is measured before the row is
				// computed.
				browser.Dispatcher.InvokeAsync(() =>
				{
					if (ScrollViewer != null)
					{
						// Compute the rows
						int rows = (int)Math.Floor(this.VirtualizingWrapPanel.ActualWidth / this.VirtualizingWrapPanel.ItemWidth);
						if (rows < 1) rows = 1;
						var index = browser.Items.IndexOf(browser.SelectedItem);
						var row = index / rows;

						ScrollViewer.ScrollToVerticalOffset(row * this.VirtualizingWrapPanel.ItemHeight);
					}
				});
			}
		}

		private childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
		{
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(obj, i);
				if (child != null && child is childItem)
					return (childItem)child;
				else
				{
					childItem childOfChild = FindVisualChild<childItem>(child);
					if (childOfChild != null)
						return childOfChild;
				}
			}
			return null;
		}

		private void browser_MouseMove(object sender, MouseEventArgs e)
		{
			// Only valid for All folders
			if (!ViewModel.IsFolderNotesVisible)
			{
				// Condition for setting the visibility of NotesFolderVisible
				SetNotesFolderVisibility();
			}
			else
			{
				// The mouse may be somewhere that isn't over a list box item
				// We need to locate the item (if any) under the mouse and return it
				var item = this.FindVisualChild<ListViewItem>(browser);
				if (item == null) return;

				if (item.DataContext is VMLibraryBrowserNotes)
				{
					HitTestResult hitTestResult = VisualTreeHelper.HitTest(item, e.MouseDevice.GetPosition(item));
					if (hitTestResult != null)
					{
						// Over the first item, ensure visible button
						notesFolderVisible.Visibility = Visibility.Visible;
					}
					else
					{
						// Mouse outside of first item
						notesFolderVisible.Visibility = Visibility.Collapsed;
					}
				}
			}
		}

		// Scroll changed event
		private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// Condition for setting the visibility of NotesFolderVisible
			SetNotesFolderVisibility();
		}

		private void browser_MouseLeave(object sender, MouseEventArgs e)
		{
			var item = this.FindVisualChild<ListViewItem>(browser);
			if (item != null)
			{
				if (item.DataContext is VMLibraryBrowserNotes)
				{
					// Keeps the button open while the pointer has moved onto the button itself.
					if (!notesFolderVisible.IsMouseOver) notesFolderVisible.Visibility = Visibility.Collapsed;
				}
			}
		}

		private void SetNotesFolderVisibility()
		{
			if (ScrollViewer != null)
			{
				// Only valid for All folder
				if (!ViewModel.IsFolderNotesVisible)
				{
					// Offset of 24 to put the visibility on second row of children
					if (ScrollViewer.VerticalOffset > 24)
					{
						notesFolderVisible.Visibility = Visibility.Collapsed;
					}
					else
					{
						notesFolderVisible.Visibility = Visibility.Visible;
					}
				}
			}
		}
	}
}
