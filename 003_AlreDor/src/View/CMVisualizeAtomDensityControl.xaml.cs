using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMVisualizeAtomDensityControl.xaml
	/// </summary>
	public partial class CMVisualizeAtomDensityControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMVisualizeAtomDensityControl()
			{
			InitializeComponent();
			}
		}
	}
