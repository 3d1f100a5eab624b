/*
 * Code-behind for the inspector panel that looks up the main window's RichTextBox named "Notes"
 * and subscribes to its selection changes. The lookup is retried on each layout pass of the
 * panel's content until the box exists in the visual tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace AlreDor.View
{
	public partial class InspectorPanelControl : UserControl
	{
		public InspectorPanelControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Depth-first search of the visual tree. It descends only into children that are not T, so
		/// a T child with a different name is skipped without searching inside it. An empty name
		/// accepts the first T found.
		/// </summary>
		public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
		{
			if (parent == null) return null;
			T foundChild = null;
			int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
			for (int i = 0; i < childrenCount; i++)
			{
				var child = VisualTreeHelper.GetChild(parent, i);
				T childType = child as T;
				if (childType == null)
				{
					foundChild = FindChild<T>(child, childName);
					if (foundChild != null) break;
				}
				else if (!string.IsNullOrEmpty(childName))
				{
					if (child is FrameworkElement frameworkElement && frameworkElement.Name == childName)
					{
						foundChild = (T)child;
						break;
					}
				}
				else
				{
					foundChild = (T)child;
					break;
				}
			}

			return foundChild;
		}

		/// <summary>
		/// Set once the handler is attached, which stops repeated tree searches and stops the
		/// handler being added twice.
		/// </summary>
		private bool NotesAttached = false;
		
		/// <summary>
		/// Layout updates fire often, and the notes box may not exist yet on early passes, so the
		/// search repeats until it succeeds.
		/// </summary>
		private void ContentPresenter_LayoutUpdated(object sender, EventArgs e)
		{
			if (!NotesAttached)
			{
				var notes = FindChild<RichTextBox>(Application.Current.MainWindow, "Notes");
				if (notes != null)
				{
					notes.SelectionChanged += Notes_SelectionChanged;
					NotesAttached = true;
				}
			}
			
		}

		private void Notes_SelectionChanged(object sender, RoutedEventArgs e)
		{
			var editbar = sender as RichTextBox;
			if (editbar != null)
			{
				TextRange textRange = editbar.Selection;
				// An empty selection ends the handler here, before any formatting is read.
				if (editbar.Selection.IsEmpty) return;
				if (textRange == null || textRange.IsEmpty)
				{
					var doc = editbar.Document;
					textRange = new TextRange(doc.ContentStart, doc.ContentEnd);
				}

				var weight = editbar.Selection.GetPropertyValue(Control.FontWeightProperty) as FontWeight?;
			}
		}
	}
}
