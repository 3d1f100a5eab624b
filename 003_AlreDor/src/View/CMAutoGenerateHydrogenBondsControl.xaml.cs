/*
 * Code-behind for a user control whose only behavior is building its XAML-defined content when
 * constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMAutoGenerateHydrogenBondsControl.xaml
	/// </summary>
	public partial class CMAutoGenerateHydrogenBondsControl : UserControl
		{
		public CMAutoGenerateHydrogenBondsControl()
			{
			InitializeComponent();
			}
		}
	}
