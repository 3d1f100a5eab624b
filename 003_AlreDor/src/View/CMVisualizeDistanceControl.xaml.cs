using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMVisualizeDistanceControl.xaml
	/// </summary>
	public partial class CMVisualizeDistanceControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMVisualizeDistanceControl()
			{
			InitializeComponent();
			}
		}
	}
