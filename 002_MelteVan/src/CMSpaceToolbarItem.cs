using System;

namespace MelteVan
{
	// This item is a space
	public class CMSpaceToolbarItem : CMToolbarItem, ICloneable
	{
		public CMSpaceToolbarItem()
		{
			Text = "Space" ;
		}

		/// <summary>
		/// Shallow copy: the clone shares ExecuteCommand and the current PropertyChanged
		/// subscribers.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
