/*
 * Panel with three commands that turn the molecule view to look along the X, Y or Z axis. Each
 * command passes a view direction and an up vector to VMUtils.SetViewDirection together with the
 * current structure and the list of all structures. It then replots only if the graph view is not
 * animating, and closes every open popup.
 */
using System.Linq;
using System.Windows;
using AlreDor.Model;
using AlreDor.View;
using System.Windows.Input;
using VelriRia;
using AlreDor;
using Prism.Commands;
using CMUtils;
using PropertyChanged;

namespace AlreDor.ViewModel {
    public class VMMoleculeViewDirection : VMInspectorPanelBase {
        public ICommand SetViewDirectionXCommand { get; private set; }
        public ICommand SetViewDirectionYCommand { get; private set; }
        public ICommand SetViewDirectionZCommand { get; private set; }

        private VMGraphView Graphics;

        public VMMoleculeViewDirection(VMGraphView graphics) : base("View Direction") {
            Graphics = graphics;

            // The second vector is the vertical direction: looking along +X uses -Z as up, +Y uses
            // +Z and +Z uses -Y, each perpendicular to its view direction.
            SetViewDirectionXCommand = new DelegateCommand(() => SetViewDirection(new CMVector(1, 0, 0), new CMVector(0, 0, -1)));
            SetViewDirectionYCommand = new DelegateCommand(() => SetViewDirection(new CMVector(0, 1, 0), new CMVector(0, 0, 1)));
            SetViewDirectionZCommand = new DelegateCommand(() => SetViewDirection(new CMVector(0, 0, 1), new CMVector(0, -1, 0)));
        }

        private void SetViewDirection(CMVector viewDirection, CMVector vertDirection) {
            VMUtils.SetViewDirection(Structure, Structures.ToList(), Graphics.IsAnimating, viewDirection, true, vertDirection, true, true);
            // The same IsAnimating flag is handed to SetViewDirection above; replot and preview
            // update run here only when it is false.
            if (!Graphics.IsAnimating) ReplotAndUpdatePreview();
            
            WindowsUtil.CloseOpenPopups();
        }
    }
}
