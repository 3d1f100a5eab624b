using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMSubcellControl.xaml
	/// </summary>
	public partial class CMSubcellControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMSubcellControl()
			{
			InitializeComponent();
			}
		}
	}
