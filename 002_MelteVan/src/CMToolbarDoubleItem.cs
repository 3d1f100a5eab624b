/*
 * Toolbar item wrapping one further CMToolbarItem as Item1, raising PropertyChanged only when a
 * new value differs by object.Equals.
 */
using System;

namespace MelteVan
{
	// This item is a group of items
	public class CMToolbarDoubleItem : CMToolbarItem
	{
		private CMToolbarItem _Item1 ;

		public CMToolbarItem Item1 { get { return _Item1; } set { if( object.Equals( _Item1, value ) ) return ; _Item1 = value ; OnPropertyChanged( new System.ComponentModel.PropertyChangedEventArgs( "Item1" ) ) ; } }

		public CMToolbarDoubleItem()
		{
		}
	}
}
