/*
 * Code-behind for a set of user controls, each only loading its XAML, except the lattice-plane
 * control, which also attaches a behavior trigger in code. That trigger waits for the element
 * named grid to raise Loaded, then runs a delayed focus action aimed at the element named
 * Position.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for CMVisualizeVoidSpaceControl.xaml
	/// </summary>
	public partial class CMVisualizeVoidSpaceControl : UserControl
	{
		public CMVisualizeVoidSpaceControl()
		{
			InitializeComponent();
		}
	}

	/// <summary>
	/// Interaction logic for CMVisualizeMolecularSurfaceControl.xaml
	/// </summary>
	public partial class CMVisualizeMolecularSurfaceControl : UserControl
	{
		public CMVisualizeMolecularSurfaceControl()
		{
			InitializeComponent();
		}
	}

	/// <summary>
	/// Interaction logic for CMVolumetricRangeControl.xaml
	/// </summary>
	public partial class CMVolumetricRangeControl : UserControl
	{
		public CMVolumetricRangeControl()
		{
			InitializeComponent();
		}
	}

	/// <summary>
	/// Interaction logic for CMReflectanceControl.xaml
	/// </summary>
	public partial class CMReflectanceControl : UserControl
	{
		public CMReflectanceControl()
		{
			InitializeComponent();
		}
	}

	/// <summary>
	/// Interaction logic for CMMoveLatticePlaneControl.xaml
	/// </summary>
	public partial class CMMoveLatticePlaneControl : UserControl
	{
		public CMMoveLatticePlaneControl()
		{
			InitializeComponent();

			// Adding the trigger here puts it in place before grid loads; each call adds one more
			// trigger to grid's collection.
			AddEventTrigger();
		}

		private void CMMoveLatticePlaneControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			AddEventTrigger();
		}

		/// <summary>
		/// Builds a FocusAction with Position as its target and Delayed set, wraps it in an
		/// EventTrigger on Loaded, and appends it to the triggers attached to grid, keeping any
		/// already there.
		/// </summary>
		private void AddEventTrigger()
		{
			var action = new VelriRia.Behaviors.FocusAction
			{
				TargetName = "Position",
				Delayed = true
			};

			var trigger = new Microsoft.Xaml.Behaviors.EventTrigger
			{
				EventName = "Loaded"
			};

			trigger.Actions.Add(action);

			Microsoft.Xaml.Behaviors.TriggerCollection triggerCollection = Microsoft.Xaml.Behaviors.Interaction.GetTriggers(grid);
			triggerCollection.Add(trigger);
		}
	}

	/// <summary>
	/// Interaction logic for CMVideoExportControl.xaml
	/// </summary>
	public partial class CMVideoExportControl : UserControl
	{
		public CMVideoExportControl()
		{
			InitializeComponent();
		}
	}
}
