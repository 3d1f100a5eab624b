using System.Linq;
using System.Windows;
using AlreDor.Model;

namespace AlreDor.ViewModel
{
    public class VMMoleculeToCrystalGraphView : VMGraphView
    {
        private bool _rotateMolecule;
        private VMMoleculeToCrystal VMMoleculeToCrystal;
        
        public bool RotateMolecule { get => _rotateMolecule;
            set
            {
                if (_rotateMolecule == value)
                    return;
                _rotateMolecule = value;
                RaisePropertyChanged(nameof(RotateMolecule));
            }
        }

        public VMMoleculeToCrystalGraphView(VMMoleculeToCrystal moleculeToCrystal)
        {
            RotateMolecule = false;
            VMMoleculeToCrystal = moleculeToCrystal;
        }

        /// <summary>
        /// When RotateMolecule is set, only the placed molecule turns, once however many
        /// structures are visible, and redraw is not used. Otherwise each visible structure turns
        /// and replots. With no visible structures nothing rotates.
        /// </summary>
        public override void Rotate(double xAmount, double yAmount, double zAmount, bool redraw = true)
        {
            // ToList fixes the set of visible structures before any rotation runs.
            foreach (var structure in VMUtils.VisibleStructures(this.Structures).ToList())
            {
                if (RotateMolecule)
                {
                    VMMoleculeToCrystal.RotateMolecule(xAmount, yAmount, zAmount);
                    break;
                }
                else
                {
                    structure.Rotate((float)xAmount, (float)yAmount, (float)zAmount);
                    if (redraw)
                    {
                        ReplotAndUpdatePreview(false);
                    }
                }
            }
        }
    }
}
