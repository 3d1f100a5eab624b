/*
 * Holds a fixed set of static, read-only PropertyChangedEventArgs, each carrying one property
 * name. A view model passes one of these to its PropertyChanged event instead of allocating new
 * event arguments on every change. Despite the Property suffix, the fields are plain event
 * argument instances, not DependencyProperty registrations, so they cannot be used with GetValue
 * or SetValue.
 */
using System.ComponentModel;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// One PropertyChangedEventArgs per property that VMVibrationExplorer raises, each named for its
    /// property with the Property suffix, so a setter raises the same instance every time.
    /// </summary>
    public static class CMObservableProperties
    {
        /// <summary>
        /// Each string must match the view model's property name exactly, case included, because
        /// WPF bindings compare PropertyName with the bound path. A mismatch leaves bindings to
        /// that property unrefreshed.
        /// </summary>
        public static readonly PropertyChangedEventArgs AnimationSpeedProperty = new PropertyChangedEventArgs("AnimationSpeed");
        public static readonly PropertyChangedEventArgs AutoRotateProperty = new PropertyChangedEventArgs("AutoRotate");
        /// <summary>
        /// The Command entries announce that a command object was replaced, not that it ran.
        /// Raising one makes bound controls read the command property again.
        /// </summary>
        public static readonly PropertyChangedEventArgs AxesCommandProperty = new PropertyChangedEventArgs("AxesCommand");
        public static readonly PropertyChangedEventArgs CopyGraphicsCommandProperty = new PropertyChangedEventArgs("CopyGraphicsCommand");
        /// <summary>
        /// One instance can be shared across every raise because PropertyName cannot change once
        /// the arguments are constructed.
        /// </summary>
        public static readonly PropertyChangedEventArgs CurrentCrystalProperty = new PropertyChangedEventArgs("CurrentCrystal");
        public static readonly PropertyChangedEventArgs CursorCommandProperty = new PropertyChangedEventArgs("CursorCommand");
        public static readonly PropertyChangedEventArgs ExportDataCommandProperty = new PropertyChangedEventArgs("ExportDataCommand");
        public static readonly PropertyChangedEventArgs FrequencyUnitsProperty = new PropertyChangedEventArgs("FrequencyUnits");
        /// <summary>
        /// FrequencyUnitsString is a separate name from FrequencyUnits, so a change that affects
        /// both needs both entries raised.
        /// </summary>
        public static readonly PropertyChangedEventArgs FrequencyUnitsStringProperty = new PropertyChangedEventArgs("FrequencyUnitsString");
        public static readonly PropertyChangedEventArgs GraphColourProperty = new PropertyChangedEventArgs("GraphColour");
        public static readonly PropertyChangedEventArgs GraphFillFromZeroProperty = new PropertyChangedEventArgs("GraphFillFromZero");
        public static readonly PropertyChangedEventArgs GraphLineWidthProperty = new PropertyChangedEventArgs("GraphLineWidth");
        public static readonly PropertyChangedEventArgs GraphViewProperty = new PropertyChangedEventArgs("GraphView");
        public static readonly PropertyChangedEventArgs GridCommandProperty = new PropertyChangedEventArgs("GridCommand");
        public static readonly PropertyChangedEventArgs GridLinesCommandProperty = new PropertyChangedEventArgs("GridLinesCommand");
        public static readonly PropertyChangedEventArgs InvertSpectrumXAxisProperty = new PropertyChangedEventArgs("InvertSpectrumXAxis");
        public static readonly PropertyChangedEventArgs InvertSpectrumYAxisProperty = new PropertyChangedEventArgs("InvertSpectrumYAxis");
        public static readonly PropertyChangedEventArgs LegendCommandProperty = new PropertyChangedEventArgs("LegendCommand");
        public static readonly PropertyChangedEventArgs ModelCommandProperty = new PropertyChangedEventArgs("ModelCommand");
        public static readonly PropertyChangedEventArgs ModesWidthProperty = new PropertyChangedEventArgs("ModesWidth");
        public static readonly PropertyChangedEventArgs NumFramesProperty = new PropertyChangedEventArgs("NumFrames");
        public static readonly PropertyChangedEventArgs PeakTypeProperty = new PropertyChangedEventArgs("PeakType");
        public static readonly PropertyChangedEventArgs PeakWidthProperty = new PropertyChangedEventArgs("PeakWidth");
        /// <summary>
        /// PeakWidthWavenumbers and PeakWidth name two properties, and raising one does not refresh
        /// bindings to the other.
        /// </summary>
        public static readonly PropertyChangedEventArgs PeakWidthWavenumbersProperty = new PropertyChangedEventArgs("PeakWidthWavenumbers");
        public static readonly PropertyChangedEventArgs PlotViewProperty = new PropertyChangedEventArgs("PlotView");
        public static readonly PropertyChangedEventArgs PrimarySelectionProperty = new PropertyChangedEventArgs("PrimarySelection");
        /// <summary>
        /// RotatorAngle names a value and VMRotator names a child view model. Replacing the child
        /// is announced through the VMRotator entry, not RotatorAngle.
        /// </summary>
        public static readonly PropertyChangedEventArgs RotatorAngleProperty = new PropertyChangedEventArgs("RotatorAngle");
        public static readonly PropertyChangedEventArgs SaveAsXPSCommandProperty = new PropertyChangedEventArgs("SaveAsXPSCommand");
        public static readonly PropertyChangedEventArgs SaveVibrationsMovieCommandProperty = new PropertyChangedEventArgs("SaveVibrationsMovieCommand");
        public static readonly PropertyChangedEventArgs ScaleFactorProperty = new PropertyChangedEventArgs("ScaleFactor");
        public static readonly PropertyChangedEventArgs ScaleToFitCommandProperty = new PropertyChangedEventArgs("ScaleToFitCommand");
        public static readonly PropertyChangedEventArgs SelectedVibrationProperty = new PropertyChangedEventArgs("SelectedVibration");
        public static readonly PropertyChangedEventArgs SelectedVibrationsProperty = new PropertyChangedEventArgs("SelectedVibrations");
        /// <summary>
        /// Raising one of these carries no value. The owning view model's getter supplies the value
        /// when a binding reads the property again.
        /// </summary>
        public static readonly PropertyChangedEventArgs ShowInspectorProperty = new PropertyChangedEventArgs("ShowInspector");
        public static readonly PropertyChangedEventArgs ShowLegendProperty = new PropertyChangedEventArgs("ShowLegend");
        public static readonly PropertyChangedEventArgs ShowRotatorProperty = new PropertyChangedEventArgs("ShowRotator");
        public static readonly PropertyChangedEventArgs ShowSpectrumProperty = new PropertyChangedEventArgs("ShowSpectrum");
        public static readonly PropertyChangedEventArgs ShowSpinPopupProperty = new PropertyChangedEventArgs("ShowSpinPopup");
        public static readonly PropertyChangedEventArgs ShowTabulatedIntensitiesProperty = new PropertyChangedEventArgs("ShowTabulatedIntensities");
        public static readonly PropertyChangedEventArgs ShowVibrationsProperty = new PropertyChangedEventArgs("ShowVibrations");
        public static readonly PropertyChangedEventArgs ShowViewDirectionProperty = new PropertyChangedEventArgs("ShowViewDirection");
        public static readonly PropertyChangedEventArgs SourceMoleculeProperty = new PropertyChangedEventArgs("SourceMolecule");
        public static readonly PropertyChangedEventArgs SpectrumCommandProperty = new PropertyChangedEventArgs("SpectrumCommand");
        public static readonly PropertyChangedEventArgs SpinCommandProperty = new PropertyChangedEventArgs("SpinCommand");
        public static readonly PropertyChangedEventArgs TitleCommandProperty = new PropertyChangedEventArgs("TitleCommand");
        /// <summary>
        /// The field name is always the string plus the Property suffix, so the field for a
        /// property can be found from the property name alone.
        /// </summary>
        public static readonly PropertyChangedEventArgs ToolbarProperty = new PropertyChangedEventArgs("Toolbar");
        public static readonly PropertyChangedEventArgs UnitFormatProperty = new PropertyChangedEventArgs("UnitFormat");
        /// <summary>
        /// Entries are in ordinal order, with uppercase before lowercase, which puts VMRotator,
        /// VMSpin and VMViewDirection before Vibrations. New entries fit the same order.
        /// </summary>
        public static readonly PropertyChangedEventArgs VMRotatorProperty = new PropertyChangedEventArgs("VMRotator");
        public static readonly PropertyChangedEventArgs VMSpinProperty = new PropertyChangedEventArgs("VMSpin");
        public static readonly PropertyChangedEventArgs VMViewDirectionProperty = new PropertyChangedEventArgs("VMViewDirection");
        /// <summary>
        /// Vibrations and SelectedVibrations are distinct names, so changing the list does not
        /// notify bindings on the selection.
        /// </summary>
        public static readonly PropertyChangedEventArgs VibrationsProperty = new PropertyChangedEventArgs("Vibrations");
        public static readonly PropertyChangedEventArgs ZoomInCommandProperty = new PropertyChangedEventArgs("ZoomInCommand");
        /// <summary>
        /// A new observable property needs its own entry here, with the same naming, to be raised
        /// the same way.
        /// </summary>
        public static readonly PropertyChangedEventArgs ZoomOutCommandProperty = new PropertyChangedEventArgs("ZoomOutCommand");
    }
}
