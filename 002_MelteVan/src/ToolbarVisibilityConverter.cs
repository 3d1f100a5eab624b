/*
 * Maps a ToolbarVisibility value to a WPF Visibility, with the converter parameter naming the part
 * asked about: "Text", "Icon" or "Toolbar". As a markup extension it hands out one shared instance
 * made on first use, and ConvertBack returns null.
 */
using System;
using System.Windows.Markup;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace MelteVan
{
	[ValueConversion( typeof( ToolbarVisibility ), typeof( Visibility ) )]
	public class ToolbarVisibilityConverter : MarkupExtension, IValueConverter
	{
		// Singleton
		private static ToolbarVisibilityConverter _converter = null ;

		// ctor
		public ToolbarVisibilityConverter()
		{
		}

		// Initializes the attached markup extension for this converter
		public override object ProvideValue( IServiceProvider serviceProvider )
		{
			if( _converter == null )
			{
				_converter = new ToolbarVisibilityConverter() ;
			}

			return _converter;
		}

		public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
		{
			// A null parameter becomes an empty string and so matches no case.
			string param = System.Convert.ToString( parameter ) ;
			ToolbarVisibility ? val = value as ToolbarVisibility ? ; 
			if( val.HasValue )
			{
				// For the text class, TextOnly or IconText is a visible
				if( param == "Text" )
				{
					return ( val.Value == ToolbarVisibility.IconText || val.Value == ToolbarVisibility.TextOnly ) ? Visibility.Visible : Visibility.Collapsed ;
				}
				// For the icon class, IconOnly or IconText is a visible
				if( param == "Icon" )
				{ 
					return ( val.Value == ToolbarVisibility.IconText || val.Value == ToolbarVisibility.IconOnly ) ? Visibility.Visible : Visibility.Collapsed ;
				}
				if( param == "Toolbar" )
				{
					// Every value except Hidden shows the toolbar, so TextOnly or IconOnly still
					// give Visible.
					return ( val.Value == ToolbarVisibility.Hidden ) ? Visibility.Collapsed : Visibility.Visible ;
				}
			}
			// A value that is not a ToolbarVisibility, or an unknown parameter, yields null rather
			// than Collapsed.
			return null;
		}

		public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
		{
			return null;
		}
	}
}
