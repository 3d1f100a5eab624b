using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMMoveStructuresControl.xaml
	/// </summary>
	public partial class CMMoveStructuresControl : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMMoveStructuresControl()
			{
			InitializeComponent();
			}
		}
	}
