/*
 * Backs the annotation panel. Each of the four commands closes the last open popup. If a structure
 * is loaded, the command then clears the selection and adds a new annotation in the graph view's
 * highlight color. It selects that annotation, redraws the annotations and publishes a selection
 * event. In every case it then switches back to the arrow tool. The arrow and double-arrow
 * commands create line annotations with end flags set. A separate toolbar item class supplies the
 * text, image and tooltip for the annotate button.
 */
using AlreDor.Model;
using AlreDor.View;

using CMUtils;

using VelriRia;

using Prism.Commands;
using Prism.Regions;

using PropertyChanged;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlreDor.ViewModel {
	[AddINotifyPropertyChangedInterface]
	public class VMAnnotation : VMInspectorPanelBase {
		public ICommand TextAnnotationCommand { get; set; }
		public ICommand LineAnnotationCommand { get; set; }
		public ICommand ArrowAnnotationCommand { get; set; }
		public ICommand DoubleArrowAnnotationCommand { get; set; }

		VMGraphView Graphics;
		SelectionEvent SelectionEvent;

		/// <summary>
		/// Read from the graph view each time, so a new annotation uses whatever highlight color is
		/// current.
		/// </summary>
		CMColor HiliteColor => Graphics.HiliteColor;

		public VMAnnotation(VMGraphView graphics) : base("Annotation") {
			// The event is fetched only outside the designer, so in design mode SelectionEvent
			// stays unset.
			if (!DesignerProperties.GetIsInDesignMode(new DependencyObject())) {
				SelectionEvent = EventAggregator.GetEvent<SelectionEvent>();
			}

			Graphics = graphics;

			TextAnnotationCommand = new DelegateCommand(OnTextAnnotationCommand);
			LineAnnotationCommand = new DelegateCommand(OnLineAnnotationCommand);
			ArrowAnnotationCommand = new DelegateCommand(OnArrowAnnotationCommand);
			DoubleArrowAnnotationCommand = new DelegateCommand(OnDoubleArrowAnnotationCommand);
		}

		void OnTextAnnotationCommand() {
			WindowsUtil.CloseLastOpenPopup(false);

			// With no structure loaded, nothing is added, but the tool still switches back to the
			// arrow.
			if (Structure != null) {
				Structure.DeselectAll();
				CMAnnotationText annot = Structure.AddTextAnnotation(HiliteColor);
				annot.Selected = true;
				Graphics.DrawAnnotations();
				ShowSelectionInfo();
			}

			SwitchToArrowTool();
		}

		void OnLineAnnotationCommand() {
			WindowsUtil.CloseLastOpenPopup(false);

			if (Structure != null) {
				Structure.DeselectAll();
				CMAnnotationLine annot = Structure.AddLineAnnotation(HiliteColor);
				annot.Selected = true;
				Graphics.DrawAnnotations();
				ShowSelectionInfo();
			}

			SwitchToArrowTool();
		}

		void OnArrowAnnotationCommand() {
			WindowsUtil.CloseLastOpenPopup(false);

			if (Structure != null) {
				Structure.DeselectAll();
				CMAnnotationLine annot = Structure.AddLineAnnotation(HiliteColor);
				annot.Selected = true;
				// An arrow is a line annotation with only end B marked.
				annot.HasArrowB = true;
				Graphics.DrawAnnotations();
				ShowSelectionInfo();
			}

			SwitchToArrowTool();
		}

		void OnDoubleArrowAnnotationCommand() {
			WindowsUtil.CloseLastOpenPopup(false);

			if (Structure != null) {
				Structure.DeselectAll();
				CMAnnotationLine annot = Structure.AddLineAnnotation(HiliteColor);
				annot.Selected = true;
				// A double arrow marks both ends A and B.
				annot.HasArrowA = true;
				annot.HasArrowB = true;
				Graphics.DrawAnnotations();
				ShowSelectionInfo();
			}

			SwitchToArrowTool();
		}

		void SwitchToArrowTool() {
			// Checking the Arrow toggle in the graph's tool strip is how the active tool is
			// changed.
			Graphics.ToolStrip.Arrow.IsChecked = true;
		}

		void ShowSelectionInfo() {
			// Publishing true tells subscribers that a selection now exists, so they can show its
			// details.
			SelectionEvent.Publish(true);
		}
	}

	public class CMToolbarAnnotationItem : MelteVan.CMToolbarItem {
		public CMToolbarAnnotationItem() {
			Text = "Annotate";
			ImagePath = "AnnotationText";
			Tooltip = "Displays a popover letting you add a text box, line or arrow.";
		}
	}
}
