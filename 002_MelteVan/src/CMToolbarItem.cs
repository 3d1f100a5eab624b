using System;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;

namespace MelteVan
{
	// Single toolbar item
	public class CMToolbarItem: CMIToolbarItem, INotifyPropertyChanged
	{
		/// <summary>
		/// Static and shared by every item and by CMToolbarTwoStatesItem.CheckedImage. Setting it
		/// raises no change notification, so existing bindings to Image keep their old path.
		/// </summary>
		public static string    ImageRoot { get; set; } // path to image directory like "/MelteVan;component"
		public static string    ImagePrefix { get; set; } // Image filename prefix like "light." or "dark."

		private string _Text ;
		private string _ImagePath ;
		private bool _Visible ;
		private HorizontalAlignment _Alignment ;
		private ICommand _ExecuteCommand ;
		private bool _CanOverflow ;

		// Hack because we are switching dataContext after connection on TwoStateItem
		public string Text { get { return _Text; } set { if( string.Equals( _Text, value, StringComparison.Ordinal ) ) return ; _Text = value ; OnPropertyChanged( new PropertyChangedEventArgs( "Image" ) ) ; OnPropertyChanged( new PropertyChangedEventArgs( "Tooltip" ) ) ; OnPropertyChanged( new PropertyChangedEventArgs( "Text" ) ) ; } }
		// Hack because we are switching dataContext after connection on TwoStateItem
		public string ImagePath { get { return _ImagePath; } set { if( string.Equals( _ImagePath, value, StringComparison.Ordinal ) ) return ; _ImagePath = value ; OnPropertyChanged( new PropertyChangedEventArgs( "Image" ) ) ; OnPropertyChanged( new PropertyChangedEventArgs( "ImagePath" ) ) ; } }
		// Hack because we are switching dataContext after connection on TwoStateItem
		public bool Visible { get { return _Visible; } set { if( _Visible == value ) return ; _Visible = value ; OnPropertyChanged( new PropertyChangedEventArgs( "Visible" ) ) ; } }

		// Automatically converted to an image path
		public string Image
		{
			get
			{
				// A null ImageRoot or ImagePrefix concatenates as empty. For example, root "/R",
				// prefix "dark.", Text "Open" and no ImagePath give "/R/Resources/dark.Open.png".
				// The Text and ImagePath setters raise "Image" because this value is built from
				// them.
				return ImageRoot + "/Resources/" + ImagePrefix + (string.IsNullOrEmpty(ImagePath)?Text:ImagePath) + ".png" ;
			}
		}

		public HorizontalAlignment Alignment
		{
			get { return _Alignment; } set { if( _Alignment == value ) return ; _Alignment = value ; OnPropertyChanged( new PropertyChangedEventArgs( "Alignment" ) ) ; }
		}

		// The command to execute
		public ICommand ExecuteCommand{ get { return _ExecuteCommand; } set { if( object.Equals( _ExecuteCommand, value ) ) return ; _ExecuteCommand = value ; OnPropertyChanged( new PropertyChangedEventArgs( "ExecuteCommand" ) ) ; } }

		// Can this item overflow
		public bool CanOverflow{ get { return _CanOverflow; } set { if( _CanOverflow == value ) return ; _CanOverflow = value ; OnPropertyChanged( new PropertyChangedEventArgs( "CanOverflow" ) ) ; } }

		// Toolbar item tooltip
		protected string _Tooltip;
		/// <summary>
		/// Falls back to Text when no tooltip is set or it is empty, which is why the Text setter
		/// also raises "Tooltip".
		/// </summary>
		public string Tooltip { get { if( ! string.IsNullOrEmpty( _Tooltip ) ) return _Tooltip ; return Text; } set { if( string.Equals( _Tooltip, value, StringComparison.Ordinal ) ) return ; _Tooltip = value ; OnPropertyChanged( new PropertyChangedEventArgs( "Tooltip" ) ) ; } }
		/// <summary>
		/// Keeps the subscribers out of the serialized item.
		/// </summary>
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		public CMToolbarItem()
		{
			// These are set through the properties, but nothing can be subscribed yet, so no
			// notifications reach anyone.
			Alignment = HorizontalAlignment.Center ;
			Visible = true ;
			CanOverflow = true ;
		}

		protected void OnPropertyChanged( PropertyChangedEventArgs eventArgs )
		{
			// Copied to a local so a handler removed between the null check and the call cannot
			// cause a null invocation.
			PropertyChangedEventHandler handler = PropertyChanged ;
			if( handler != null )
				handler( this, eventArgs ) ;
		}

		protected void OnPropertyChanged( string propertyName )
		{
			OnPropertyChanged( new PropertyChangedEventArgs( propertyName ) ) ;
		}
	}
}
