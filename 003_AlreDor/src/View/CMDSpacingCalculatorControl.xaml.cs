using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMDSpacingCalculatorControl.xaml
	/// </summary>
	public partial class CMDSpacingCalculatorControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMDSpacingCalculatorControl()
			{
			InitializeComponent();
			}
		}
	}
