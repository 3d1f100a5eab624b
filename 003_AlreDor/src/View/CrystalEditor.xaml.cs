using System.Windows;
using System.Windows.Controls;
using AlreDor.ViewModel;


namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for CrystalEditor.xaml
	/// </summary>
	public partial class CrystalEditor : UserControl
	{
		/// <summary>
		/// Only builds the XAML content; this file adds no behaviour of its own.
		/// </summary>
		public CrystalEditor()
		{
			InitializeComponent();
		}


	}
}
