using System.Windows.Controls;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for CMAnimateControl.xaml
	/// </summary>
	public partial class CMAnimateControl : UserControl
	{
		/// <summary>
		/// Only loads the XAML-defined content; no code-behind logic here.
		/// </summary>
		public CMAnimateControl()
		{
			InitializeComponent();
		}
	}
}
