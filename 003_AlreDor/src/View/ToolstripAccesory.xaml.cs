/*
 * Whenever the main container becomes hidden, the add-atom toggle button is unchecked; becoming
 * visible again leaves it unchanged.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace AlreDor.View
	{
	/// <summary>
	/// Interaction logic for ToolstripAccesory.xaml
	/// </summary>
	public partial class ToolstripAccesory : UserControl
		{
		public ToolstripAccesory()
			{
			InitializeComponent();

			// Subscribed after InitializeComponent, which creates the named mainContainer element.
			mainContainer.IsVisibleChanged += MainContainer_IsVisibleChanged;
			}

		private void MainContainer_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
			if (!mainContainer.IsVisible)
				addAtomButton.IsChecked = false;
			}
		}
	}
