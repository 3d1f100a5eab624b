using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMInterpolateStructuresControl.xaml
	/// </summary>
	public partial class CMInterpolateStructuresControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMInterpolateStructuresControl()
			{
			InitializeComponent();
			}
		}
	}
