using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using AlreDor.ViewModel;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for GalleryItemControl.xaml
	/// </summary>
	public partial class GalleryItemControl : UserControl
	{
		/// <summary>
		/// Only loads the XAML-defined content; no code-behind logic here.
		/// </summary>
		public GalleryItemControl()
		{
			InitializeComponent();
		}
	}
}
