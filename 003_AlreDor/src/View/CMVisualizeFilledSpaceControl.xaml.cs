using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMVisualizeFilledSpaceControl.xaml
	/// </summary>
	public partial class CMVisualizeFilledSpaceControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMVisualizeFilledSpaceControl()
			{
			InitializeComponent();
			}
		}
	}
