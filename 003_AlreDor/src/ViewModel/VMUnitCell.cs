/*
 * Inspector panel for the unit-cell frame of a crystal. On a selection change it loads the
 * crystal's CellFrame settings, then attaches a handler that writes all of them back, recalculates
 * the frame origin from the crystal's range and replots. Molecules have no frame, so for a
 * molecule the panel is collapsed, disabled and hidden, and the handler is left detached.
 */
using AlreDor.Model;
using CMUtils;
using System.ComponentModel;

namespace AlreDor.ViewModel
{
    public class VMUnitCell : VMInspectorPanelBase
    {
        CMCellFrameStyle _style;
        CMColor _lineColor;
        double _lineWidth;
        bool _emphasizeFront;
        bool _fillFaces;
        double _alpha;
        CMColor _faceColor;
        bool _useOverlap;
        bool _showLabels;
        bool _multiple;
        bool _isEnabled;

        public CMCellFrameStyle Style { get => _style; set { if (_style == value) return; _style = value; OnPropertyChanged(nameof(Style)); } }
        public CMColor LineColor { get => _lineColor; set { if (Equals(_lineColor, value)) return; _lineColor = value; OnPropertyChanged(nameof(LineColor)); } }
        public double LineWidth { get => _lineWidth; set { if (_lineWidth == value) return; _lineWidth = value; OnPropertyChanged(nameof(LineWidth)); } }
        public bool EmphasizeFrontEdges { get => _emphasizeFront; set { if (_emphasizeFront == value) return; _emphasizeFront = value; OnPropertyChanged(nameof(EmphasizeFrontEdges)); } }
        public bool FillFaces { get => _fillFaces; set { if (_fillFaces == value) return; _fillFaces = value; OnPropertyChanged(nameof(FillFaces)); } }
        public double FaceOpacity { get => _alpha; set { if (_alpha == value) return; _alpha = value; OnPropertyChanged(nameof(FaceOpacity)); } }
        public CMColor FaceColor { get => _faceColor; set { if (Equals(_faceColor, value)) return; _faceColor = value; OnPropertyChanged(nameof(FaceColor)); } }
        public bool UseOverlapCorrection { get => _useOverlap; set { if (_useOverlap == value) return; _useOverlap = value; OnPropertyChanged(nameof(UseOverlapCorrection)); } }
        public bool ShowLabels { get => _showLabels; set { if (_showLabels == value) return; _showLabels = value; OnPropertyChanged(nameof(ShowLabels)); } }
        /// <summary>
        /// Inverse of the frame's Single flag, both when loading and when writing back.
        /// </summary>
        public bool Multiple { get => _multiple; set { if (_multiple == value) return; _multiple = value; OnPropertyChanged(nameof(Multiple)); } }
        /// <summary>
        /// OnIsEnabledChanged runs before the notification and can itself set IsEnabled. For a
        /// molecule, setting true stores true, then the nested call sets it to false and notifies,
        /// so the final value is false.
        /// </summary>
        public bool IsEnabled { get => _isEnabled; set { if (_isEnabled == value) return; _isEnabled = value; OnIsEnabledChanged(); OnPropertyChanged(nameof(IsEnabled)); } }        

        public VMUnitCell() : base("Unit Cell")
        {
            ImagePath = "GroupUnitCell";
            PreferencesRegion = "UnitCell";
            // _isEnabled already starts false, so the setter returns early here and never reaches
            // OnIsEnabledChanged, which reads Structure.
            IsEnabled = false;
        }

        protected override void OnActiveSelectionEventHandler()
        {
            // Detached so that loading the fields below does not write partial values back through
            // the handler. For a molecule it is not reattached, so edits have no effect until a
            // crystal is selected.
            PropertyChanged -= VMUniteCell_PropertyChanged;

            if (Structure.IsMolecule)
            {
                OnIsEnabledChanged();
            }
            else
            {
                var unitCell = (Structure as CMCrystal).CellFrame;
                IsEnabled = unitCell.Show;
                // Called explicitly because the IsEnabled setter skips it when the loaded value
                // equals the current one, and Visible still has to be set for the new structure.
                OnIsEnabledChanged();
                Style = unitCell.Style;
                LineColor = unitCell.LineColor;
                LineWidth = unitCell.LineWidth;
                EmphasizeFrontEdges = unitCell.EmphasizeFrontEdges;
                FillFaces = unitCell.FillFaces;
                FaceOpacity = unitCell.FaceOpacity;
                FaceColor = unitCell.FaceColor;
                UseOverlapCorrection = unitCell.UseOverlapCorrection;
                ShowLabels = unitCell.ShowLabels;
                Multiple = !unitCell.Single;

                PropertyChanged += VMUniteCell_PropertyChanged;

            }
        }

        private void OnIsEnabledChanged()
        {
            if (Structure.IsMolecule)
            {
                IsExpanded = false;
                IsEnabled = false;
                Visible = false;
            }
            else
            {
                Visible = true;
            }
        }

        private void VMUniteCell_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Structure != null)
            {
                // The cast holds because this handler is attached only in the crystal branch of
                // OnActiveSelectionEventHandler.
                var crystal = Structure as CMCrystal;
                var unitCell = crystal.CellFrame;

                //Update UnitCell properties on structure
                unitCell.Show = IsEnabled;
                unitCell.Style = Style;
                unitCell.LineColor = LineColor;
                unitCell.LineWidth = LineWidth;
                unitCell.EmphasizeFrontEdges = EmphasizeFrontEdges;
                unitCell.FillFaces = FillFaces;
                unitCell.FaceOpacity = FaceOpacity;
                unitCell.FaceColor = FaceColor;
                unitCell.UseOverlapCorrection = UseOverlapCorrection;
                unitCell.ShowLabels = ShowLabels;
                unitCell.Single = !Multiple;

                // The origin is recalculated from the crystal's range after every change, before
                // replotting.
                unitCell.CalculateOrigin(crystal.RangeMin, crystal.RangeMax);

                //ReplotAndUpdatePreview is on the base class for InspectorPanels
                ReplotAndUpdatePreview(null);
            }
        }
    }
}
