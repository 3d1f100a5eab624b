/*
 * Code-behind for a user control that does nothing beyond building its XAML-defined content when
 * constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for CMShowExportVectorGraphicsWarningControl.xaml
	/// </summary>
	public partial class CMShowExportVectorGraphicsWarningControl : UserControl
		{
		public CMShowExportVectorGraphicsWarningControl()
			{
			InitializeComponent();
			}
		}
	}
