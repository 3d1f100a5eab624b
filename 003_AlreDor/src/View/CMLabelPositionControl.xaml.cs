using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMLabelPositionControl.xaml
	/// </summary>
	public partial class CMLabelPositionControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMLabelPositionControl()
			{
			InitializeComponent();
			}
		}
	}
