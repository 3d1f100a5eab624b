/*
 * Code-behind that only loads the surface control's XAML.
 */
using System.Windows.Controls;

namespace AlreDor.View
{
	public partial class CMVisualizeSurfaceControl : UserControl
	{
		public CMVisualizeSurfaceControl()
		{
			InitializeComponent();
		}
	}
}
