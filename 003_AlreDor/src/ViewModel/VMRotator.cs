/*
 * Rotation popover view model: the user picks an angle, and one of six commands rotates the graph
 * view by plus or minus that angle about one axis. Every command calls
 * Graphics.RotateWithAnimation with the angle in exactly one of its three axis slots and zero in
 * the others, then closes the most recently opened popup. Angle is shared by all six commands, so
 * whatever value it holds when a button is pressed is the amount used.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using AlreDor;
using AlreDor.Model;
using AlreDor.View;
using CMUtils;
using VelriRia;
using Prism.Commands;
using MelteVan;
using PropertyChanged;

namespace AlreDor.ViewModel {
    public class VMRotator : VMInspectorPanelBase {
	    public IEnumerable<double> AnglePresets { get; private set; }
        public double Angle { get; set; }
        public ICommand RotatePlusXCommand { get; private set; }
		public ICommand RotateMinusXCommand { get; private set; }
		public ICommand RotatePlusYCommand { get; private set; }
		public ICommand RotateMinusYCommand { get; private set; }
		public ICommand RotatePlusZCommand { get; private set; }
		public ICommand RotateMinusZCommand { get; private set; }

		private VMGraphView Graphics;

        public VMRotator(VMGraphView graphics) : base("Rotate") {
            // Presets run in ascending order from 1 to 180 degrees; Angle itself is a plain double
            // and is not restricted to these values.
            AnglePresets = new List<double>() { 1, 2, 3, 4, 5, 6, 10, 15, 20, 30, 45, 60, 90, 120, 180 };

            RotatePlusXCommand = new DelegateCommand(OnRotatePlusX);
            RotateMinusXCommand = new DelegateCommand(OnRotateMinusX);
            RotatePlusYCommand = new DelegateCommand(OnRotatePlusY);
            RotateMinusYCommand = new DelegateCommand(OnRotateMinusY);
            RotatePlusZCommand = new DelegateCommand(OnRotatePlusZ);
            RotateMinusZCommand = new DelegateCommand(OnRotateMinusZ);

            // The default of 90 is one of the presets, so a picker bound to the list starts on a
            // listed value.
            Angle = 90;
            Graphics = graphics;
        }

        /// <summary>
        /// Under the PropertyChanged weaving library, a method named On&lt;Property&gt;Changed runs
        /// after that property changes; this body is empty, so changing Angle triggers nothing
        /// extra here.
        /// </summary>
        private void OnAngleChanged() {
        }

        private void OnRotatePlusX() {
	        // Arguments are the X, Y and Z angles in that order; for example Angle 30 on minus Y
	        // gives (0, -30, 0), and the final true is the same for all six handlers.
	        Graphics.RotateWithAnimation(Angle, 0, 0, true);
	        RequestClose();
        }

        private void OnRotateMinusX() {
	        Graphics.RotateWithAnimation(-Angle, 0, 0, true);
	        RequestClose();
        }

        private void OnRotatePlusY() {
	        Graphics.RotateWithAnimation(0, Angle, 0, true);
	        RequestClose();
        }

        private void OnRotateMinusY() {
	        Graphics.RotateWithAnimation(0, -Angle, 0, true);
	        RequestClose();
        }

        private void OnRotatePlusZ() {
	        Graphics.RotateWithAnimation(0, 0, Angle, true);
	        RequestClose();
        }

        private void OnRotateMinusZ() {
	        Graphics.RotateWithAnimation(0, 0, -Angle, true);
	        RequestClose();
        }
        
        /// <summary>
        /// Closes only the last opened popup, passing true, whereas the view-direction panel closes
        /// all open popups.
        /// </summary>
        private void RequestClose() {
            WindowsUtil.CloseLastOpenPopup(true);
        }
    }
}
