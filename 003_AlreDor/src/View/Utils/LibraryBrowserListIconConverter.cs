/*
 * Chooses the icon for a library browser list entry from two bound values, a resource URI string
 * and a tile-view flag, and returns a bitmap for it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using VelriRia;

namespace AlreDor.View.Utils
{
	[ValueConversion (typeof (System.Drawing.Image), typeof (BitmapSource))]

	public class LibraryBrowserListIconConverter : IMultiValueConverter
	{
		public object Convert (object[] value, Type targetType, object parameter, CultureInfo culture)
		{
			// Returns null, so no image shows, when fewer than two values arrive or either has the
			// wrong type, as happens while a binding still yields an unset value.
			if (value == null || value.Length < 2)
				return null;

			string resource = value[0] as string;
			bool? tileView = value[1] as bool?;
			if (resource == null || !tileView.HasValue)
				return null;

			// Tile view gets a recoloured copy from ImageUtils.ChangeImageColor with all three
			// channels at 255.
			if (tileView == true) {
				// WHITE Icon version
				var blackIcon = ImageUtils.ChangeImageColor (resource, new byte[]{255, 255, 255});
				return (blackIcon);
			}
			else {
				// List view decodes the first frame of the resource; OnLoad reads the whole stream
				// at creation, and IgnoreImageCache skips any cached decode of the same URI.
				var img = BitmapDecoder.Create (Application.GetResourceStream (new Uri (resource)).Stream,
					BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad).Frames[0];
				return new WriteableBitmap (img);
			}
		}

		public object[] ConvertBack (object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Conversion is one-way.
			throw new NotSupportedException ();
		}
	}
}
