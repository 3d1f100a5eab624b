/*
 * Code-behind for a user control whose Grid_MouseDown handler flips the named expander between
 * expanded and collapsed on each mouse press.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelteVan
{
	/// <summary>
	/// Interaction logic for PeakInfoTip.xaml
	/// </summary>
	public partial class PeakInfoTip : UserControl
	{
		public PeakInfoTip()
		{
			InitializeComponent();
		}

		private void Grid_MouseDown( object sender, MouseButtonEventArgs e )
		{
			expander.IsExpanded = ! expander.IsExpanded ;
		}
	}
}
