using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMShowDisorderControl.xaml
	/// </summary>
	public partial class CMShowDisorderControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMShowDisorderControl()
			{
			InitializeComponent();
			}
		}
	}
