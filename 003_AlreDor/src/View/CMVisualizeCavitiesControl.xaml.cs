using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMVisualizeCavitiesControl.xaml
	/// </summary>
	public partial class CMVisualizeCavitiesControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMVisualizeCavitiesControl()
			{
			InitializeComponent();
			}
		}
	}
