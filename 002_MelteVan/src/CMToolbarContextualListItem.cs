/*
 * Keeps a list of checkable menu options that act as a single choice: when one becomes checked,
 * every other option is unchecked and its Text becomes SelectedText. AddItem subscribes to each
 * option before setting its initial Checked value, so an option added as checked goes through the
 * same path. The Updating flag keeps the handler from reacting to the unchecking it does itself.
 */
using System;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections;

namespace MelteVan
{
	public class CMToolbarContextualListItem: CMToolbarItem
	{
		private string _SelectedText ;
		// The list of items of the context menu
		private List<CMIToolbarMenuItem> Items ;
		public ReadOnlyCollection<CMIToolbarMenuItem> ContextMenuItems { get { return Items.AsReadOnly() ; } }
		private bool Updating ;
		public string SelectedText { get { return _SelectedText; } private set { if( string.Equals( _SelectedText, value, StringComparison.Ordinal ) ) return ; _SelectedText = value ; OnPropertyChanged( new System.ComponentModel.PropertyChangedEventArgs( "SelectedText" ) ) ; } }

		public CMToolbarContextualListItem()
		{
			Items = new List<CMIToolbarMenuItem>() ;
			Updating = false ;
		}

		// Most useful to append commands
		public void AddItem( string header, ICommand command, bool ischeck )
		{
			CMToolbarMenuOption o = new CMToolbarMenuOption( header, command ) ;
			o.Checkable = true ;
			Items.Add( o );
			(o as INotifyPropertyChanged).PropertyChanged += CMToolbarContextualListItem_PropertyChanged;
			o.Checked = ischeck ;
		}

		private void CMToolbarContextualListItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if( Updating )
				return ;
			Updating = true ;
			CMToolbarMenuOption o = sender as CMToolbarMenuOption ;
			// Unchecking an option leaves SelectedText as it was.
			if( e.PropertyName == "Checked" && o.Checked )
			{
				// Items is filled only by AddItem, so each remaining entry is a
				// CMToolbarMenuOption.
				IEnumerable<CMIToolbarMenuItem> cc = Items.Except( new List<CMToolbarMenuOption> { o } ) ;
				foreach( CMToolbarMenuOption o2 in cc )
					o2.Checked = false ;
				SelectedText = o.Text ;
			}
			Updating = false ;
		}
	}
}
