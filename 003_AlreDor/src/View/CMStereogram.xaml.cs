using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMStereogram.xaml
	/// </summary>
	public partial class CMStereogram : UserControl
		{
		/// <summary>
		/// Only loads the markup; this panel adds no code-behind logic.
		/// </summary>
		public CMStereogram()
			{
			InitializeComponent();
			}
		}
	}
