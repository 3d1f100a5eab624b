using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMAxesPositionControl.xaml
	/// </summary>
	public partial class CMAxesPositionControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMAxesPositionControl()
			{
			InitializeComponent();
			}

		}
	}
