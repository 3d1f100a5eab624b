/*
 * Picks the DataTemplate for a toolbar item by its runtime type, then resolves that template
 * lazily. A null template field is looked up by key among the resources of the item's container
 * and its visual ancestors, then the main window's. The result is written back into the field
 * through a ref parameter, so a template found once is reused for every later item of that type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelteVan
{
	// This class lets one select an item template from XAML
	public class CMToolbarItemTemplateSelector : DataTemplateSelector
	{
		public DataTemplate TwoStateItemTemplate ;
		public DataTemplate DoubleItemTemplate ;
		public DataTemplate SpaceItemTemplate ;
		public DataTemplate AlignmentItemTemplate ;
		public DataTemplate ContextualItemTemplate ;
		public DataTemplate ContextualListItemTemplate;
		public DataTemplate MultiItemTemplate ;
		public DataTemplate DefaultItemTemplate ;

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			FrameworkElement element = container as FrameworkElement ;
			if( element != null && item != null && item is CMIToolbarItem )
			{
				// The first matching test wins, so a subclass of one of these types gets that
				// type's template. Anything else implementing CMIToolbarItem falls through to the
				// default.
				if( item is CMToolbarTwoStatesItem )
					return GetTemplate( ref TwoStateItemTemplate, "TwoStateItemTemplate", element ) ;
				if( item is CMToolbarDoubleItem )
					return GetTemplate( ref DoubleItemTemplate, "DoubleItemTemplate", element ) ;
				if( item is CMSpaceToolbarItem )
					return GetTemplate( ref SpaceItemTemplate, "SpaceItemTemplate", element ) ;
				if( item is CMAlignmentToolbarItem )
					return GetTemplate( ref AlignmentItemTemplate, "AlignmentItemTemplate", element ) ;
				if( item is CMToolbarContextualItem )
					return GetTemplate( ref ContextualItemTemplate, "ContextualItemTemplate", element ) ;
				if( item is CMToolbarContextualListItem )
					return GetTemplate( ref ContextualListItemTemplate, "ContextualListItemTemplate", element ) ;
				if( item is CMToolbarMultiItem )
					return GetTemplate( ref MultiItemTemplate, "MultiItemTemplate", element ) ;
				return GetTemplate( ref DefaultItemTemplate, "DefaultItemTemplate", element ) ;

			}
			// A null item, an item that is not a CMIToolbarItem, or a container that is not a
			// FrameworkElement gets no template.
			return null;
		}

		protected DataTemplate GetTemplate( ref DataTemplate dataTemplate, string key, DependencyObject element )
		{
			if( dataTemplate == null )
			{
				// A failed lookup stores null, so the search runs again on the next call.
				dataTemplate = SelectTemplateCore( key, element ) ;
			}
			return dataTemplate;
		}

		protected DataTemplate SelectTemplateCore(string key, DependencyObject container)
		{
			for( FrameworkElement element = container as FrameworkElement; element != null; element = VisualTreeHelper.GetParent( element ) as FrameworkElement )
			{
				if( element.Resources.Contains( key ) )
				{
					// The nearest element holding the key wins; if its resource is not a
					// DataTemplate the result is null and no outer element is tried.
					return element.Resources[ key ] as DataTemplate ;
				}
			}

			return Application.Current.MainWindow.Resources[ key ] as DataTemplate ;
		}
	}
}
