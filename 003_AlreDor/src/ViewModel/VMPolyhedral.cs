/*
 * Inspector panel view model that mirrors the polyhedron display settings of the selected
 * Structure and writes edits back to it. On a selection change it copies each setting from
 * Structure while its own change handler is detached. Once reattached, any property change other
 * than IsExpanded pushes every setting back. Concavity or tolerance changes first rebuild the
 * polyhedra. Each such change ends with a replot, refreshed atom previews and a published
 * LegendEvent.
 */
using AlreDor.Model;
using CMUtils;
using Prism.Events;

namespace AlreDor.ViewModel
{
    public class VMPolyhedral : VMInspectorPanelBase
    {
        public CMPolyFrameStyle PolyFrameStyle { get; set; }
        public double PolyFrameWidth { get; set; }
        public double PolyTranslucency { get; set; }
        public bool AllowConcavePolyhedra { get; set; }
        public bool UseEllipsoidsInPolyhedra { get; set; }
        public bool UseCurvatureShadingForPolyhedra { get; set; }
        public double MaxPolyhedralOutOfPlaneTolerance { get; set; }

        /// <summary>
        /// True only for the Light and Dark frame styles; any other style yields false.
        /// </summary>
        public bool EnabledFrameWidth
        {
            get { return PolyFrameStyle ==
                    CMPolyFrameStyle.kPolyFrameStyleLight ||
                    PolyFrameStyle == CMPolyFrameStyle.kPolyFrameStyleDark; }

        }
        private LegendEvent LegendEvent;
        public VMPolyhedral() : base("Polyhedral")
        {
            ImagePath = "GroupPolyhedra";
            PreferencesRegion = "Polyhedral";
            this.LegendEvent = EventAggregator.GetEvent<LegendEvent>();
        }

        protected override void OnActiveSelectionEventHandler()
        {
            // Detaching stops the loads below from writing back and regenerating polyhedra.
            // Removing before adding also keeps repeated selections from subscribing twice.
            PropertyChanged -= VMPolyhedral_PropertyChanged;
            PolyFrameStyle = Structure.PolyFrameStyle;
            PolyFrameWidth = Structure.PolyFrameWidth;
            PolyTranslucency = Structure.PolyTranslucency;
            AllowConcavePolyhedra = Structure.AllowConcavePolyhedra;
            UseEllipsoidsInPolyhedra = Structure.UseEllipsoidsInPolyhedra;
            UseCurvatureShadingForPolyhedra = Structure.UseCurvatureShadingForPolyhedra;
            MaxPolyhedralOutOfPlaneTolerance = Structure.MaxPolyhedralOutOfPlaneTolerance;
            PropertyChanged += VMPolyhedral_PropertyChanged;
        }

        private void VMPolyhedral_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // force regeneration of polyhedra if these values change
            if (Structure != null)
            {
                // Expanding or collapsing the panel changes no setting, so it skips the replot.
                if (e.PropertyName == CMUtils.StaticReflection.GetMemberName<VMPolyhedral>(this, s => s.IsExpanded))
                    return;

                if (e.PropertyName == CMUtils.StaticReflection.GetMemberName<VMPolyhedral>(this, v => v.AllowConcavePolyhedra) ||
                    e.PropertyName == CMUtils.StaticReflection.GetMemberName<VMPolyhedral>(this, v => v.MaxPolyhedralOutOfPlaneTolerance))
                {
                    // Polyhedra are emptied and both settings stored before GeneratePolyhedra, so
                    // the rebuild uses the new concavity and tolerance values.
                    Structure.SetPolyhedra(Structure.Polyhedra.Empty());
                    Structure.AllowConcavePolyhedra = AllowConcavePolyhedra;
                    Structure.MaxPolyhedralOutOfPlaneTolerance = MaxPolyhedralOutOfPlaneTolerance;
                    Structure.GeneratePolyhedra();
                }
                // These settings are copied on every change, whichever property changed.
                Structure.PolyFrameWidth = PolyFrameWidth;
                Structure.PolyFrameStyle = PolyFrameStyle;
                Structure.PolyTranslucency = PolyTranslucency;
                Structure.UseEllipsoidsInPolyhedra = UseEllipsoidsInPolyhedra;
                Structure.UseCurvatureShadingForPolyhedra = UseCurvatureShadingForPolyhedra;
                ReplotAndUpdatePreview(null);
                PrimarySelection.UpdateAtomPreviews();
                this.LegendEvent.Publish(PrimarySelection);
            }
        }

    }
}
