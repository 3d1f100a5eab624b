using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMLightingControl.xaml
	/// </summary>
	public partial class CMLightingControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMLightingControl()
			{
			InitializeComponent();
			}
		}
	}
