/*
 * Toolbar item grouping other CMIToolbarItem entries; AddItem appends to the existing list and
 * raises no PropertyChanged, which only replacing Items does.
 */
using System;
using System.Collections.Generic;

namespace MelteVan
{
	public class CMToolbarMultiItem : CMToolbarItem
	{
		private List<CMIToolbarItem> _Items ;

		public List<CMIToolbarItem> Items { get { return _Items; } private set { if( object.Equals( Items, value ) ) return ; _Items = value ; OnPropertyChanged( new System.ComponentModel.PropertyChangedEventArgs( "Items" ) ) ; } }

		public CMToolbarMultiItem()
		{
			Items = new List<CMIToolbarItem>() ;
		}

		public void AddItem( CMIToolbarItem item )
		{
			Items.Add( item ) ;
		}
	}
}
