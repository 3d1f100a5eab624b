using System.Windows;
using System.Windows.Controls;
using AlreDor.ViewModel;

namespace AlreDor.View
{
	/// <summary>
	/// Picks the item template by view model type. Notes entries are checked first, so an item that
	/// matches both types gets the notes template. Any other item gets null.
	/// </summary>
	public class LibraryBrowserItemDataTemplateSelector : DataTemplateSelector
	{
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (container is FrameworkElement element && item != null)
			{
				// Notes entries and library elements use different templates
				if (item is VMLibraryBrowserNotes)
					return element.FindResource("LibraryBrowserNotesControl") as DataTemplate;
				if (item is VMLibraryBrowserElement)
					return element.FindResource("LibraryBrowserItemControl") as DataTemplate;
			}

			return null;
		}
	}
}
