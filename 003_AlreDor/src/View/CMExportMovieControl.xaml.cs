using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for CMExportAnimationMovieControl.xaml
	/// </summary>
	public partial class CMExportAnimationMovieControl : UserControl
	{
		/// <summary>
		/// Only loads the XAML-defined content; no code-behind logic here.
		/// </summary>
		public CMExportAnimationMovieControl()
		{
			InitializeComponent();
		}
	}

	/// <summary>
	/// Interaction logic for CMExportRotationMovieControl.xaml
	/// </summary>
	public partial class CMExportRotationMovieControl : UserControl
	{
		/// <summary>
		/// Only loads the XAML-defined content; no code-behind logic here.
		/// </summary>
		public CMExportRotationMovieControl()
		{
			InitializeComponent();
		}
	}
}
