using System;

namespace MelteVan
{
	// State where the image is switched after the click
	public class CMToolbarTwoStatesItem : CMToolbarItem
	{
		private bool _IsChecked ;
		private string _CheckedText ;
		/// <summary>
		/// The CheckedText and CheckedImagePath setters raise "CheckedImage" because it is derived
		/// from them.
		/// </summary>
		private string _CheckedImagePath ;

		// Checked
		public bool IsChecked{ get { return _IsChecked; } set { if( _IsChecked == value ) return ; _IsChecked = value ;  OnPropertyChanged( new System.ComponentModel.PropertyChangedEventArgs( "IsChecked" ) ) ; } }

		// Hack because we are switching dataContext after connection on TwoStateItem
		public string CheckedText { get { return _CheckedText; } set { if( string.Equals( _CheckedText, value, StringComparison.Ordinal ) ) return ; _CheckedText = value ;OnPropertyChanged( new System.ComponentModel.PropertyChangedEventArgs( "CheckedImage" ) ) ; OnPropertyChanged( new System.ComponentModel.PropertyChangedEventArgs( "CheckedText" ) )  ; } }
		// Hack because we are switching dataContext after connection on TwoStateItem
		public string CheckedImagePath { get { return _CheckedImagePath; } set { if( string.Equals( _CheckedImagePath, value, StringComparison.Ordinal ) ) return ; _CheckedImagePath = value ; OnPropertyChanged( new System.ComponentModel.PropertyChangedEventArgs( "CheckedImage" ) ) ; OnPropertyChanged( new System.ComponentModel.PropertyChangedEventArgs( "CheckedImagePath" ) )  ; } }

		// Automatically converted to an image path
		public string CheckedImage
		{
			get
			{
				// The placeholders are out of order: {1} is the root, {2} the prefix and {0} the
				// name. CheckedText "Pause" with no CheckedImagePath gives root + "/Resources/" +
				// prefix + "Pause.png", the same layout as Image.
				return string.Format( "{1}/Resources/{2}{0}.png", string.IsNullOrEmpty( CheckedImagePath ) ? CheckedText : CheckedImagePath, CMToolbarItem.ImageRoot, CMToolbarItem.ImagePrefix );
			}
		}

		public CMToolbarTwoStatesItem()
		{
		}
	}
}
