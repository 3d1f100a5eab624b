using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMPolyhedraFacesControl.xaml
	/// </summary>
	public partial class CMPolyhedraFacesControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMPolyhedraFacesControl()
			{
			InitializeComponent();
			}
		}
	}
