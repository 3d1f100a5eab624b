using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace MelteVan
{
	// This item is a context menu on normal item
	public class CMToolbarContextualItem: CMToolbarItem
	{
		// The list of items of the context menu
		private List<CMIToolbarMenuItem> Items ;
		/// <summary>
		/// A read-only view over the live list, so entries added later show through it, but callers
		/// cannot add to it.
		/// </summary>
		public ReadOnlyCollection<CMIToolbarMenuItem> ContextMenuItems { get { return Items.AsReadOnly() ; } }

		public CMToolbarContextualItem()
		{
			Items = new List<CMIToolbarMenuItem>() ;
		}

		// Most useful to append commands
		public void AddItem( string header, ICommand command )
		{
			// Entries keep insertion order, and nothing stops duplicates.
			Items.Add( new CMToolbarMenuOption( header, command ) );
		}

		// Most useful to append command with a seperator
		public void AddSeparator()
		{
			Items.Add( new CMToolbarMenuItemSeparator() );
		}

		// Most useful to append a sub button
		public void AddContextualItem( CMToolbarContextualItem item )
		{
			Items.Add( new CMToolbarMenuItem( item ) );
		}
	}
}
