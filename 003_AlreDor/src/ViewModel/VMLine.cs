/*
 * Edits two line widths of the current structure, one for atom bonds and one for lattice-plane
 * edges. On a new selection it copies the structure's values into its properties with its change
 * handler detached, which requires Structure to be set. Afterwards, any property change other than
 * IsExpanded writes both values back to the structure and requests a replot and preview.
 */
#region Using Directives

using System.Windows;
using System.ComponentModel;
using AlreDor.Model;
using Prism.Commands;
using CMUtils;

#endregion //Using Directives

namespace AlreDor.ViewModel
{
    public class VMLine : VMInspectorPanelBase
    {
        private double m_AtomBondLineWidth;
        public double AtomBondLineWidth
        {
            get
            {
                return m_AtomBondLineWidth;
            }
            set
            {
                if (m_AtomBondLineWidth == value)
                    return;
                m_AtomBondLineWidth = value;
                OnPropertyChanged(nameof(AtomBondLineWidth));
            }
        }

        private double m_LatticePlaneEdgeWidth;
        public double LatticePlaneEdgeWidth
        {
            get
            {
                return m_LatticePlaneEdgeWidth;
            }
            set
            {
                if (m_LatticePlaneEdgeWidth == value)
                    return;
                m_LatticePlaneEdgeWidth = value;
                OnPropertyChanged(nameof(LatticePlaneEdgeWidth));
            }
        }

        public VMLine()
            : base("Line Widths")
        {
            ImagePath = "GroupGeneral";
            PreferencesRegion = "General";
        }

        protected override void OnActiveSelectionEventHandler()
        {
            // Detaching keeps the loading below from writing back and replotting, and -= before +=
            // leaves a single subscription.
            PropertyChanged -= VMLine_PropertyChanged;
            AtomBondLineWidth = Structure.AtomBondLineWidth;
            LatticePlaneEdgeWidth = Structure.LatticePlaneEdgeWidth;
            PropertyChanged += VMLine_PropertyChanged;
        }

        void VMLine_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Structure != null)
            {
                // Skips changes to IsExpanded, matched by the name StaticReflection returns, so
                // collapsing or expanding the panel does not replot.
                if (e.PropertyName == StaticReflection.GetMemberName(this, (VMLine s) => s.IsExpanded))
                    return;
                // Both widths are written whichever one changed.
                Structure.AtomBondLineWidth = AtomBondLineWidth;
                Structure.LatticePlaneEdgeWidth = LatticePlaneEdgeWidth;
                ReplotAndUpdatePreview(null);
            }
        }
    }
}
