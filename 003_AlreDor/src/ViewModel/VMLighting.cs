/*
 * Presents the ambient light and four spotlights as an inspector panel and keeps them in step with
 * Structure.PlotSpecs. When a selection becomes active, the panel detaches its change handler,
 * copies each lighting value out of PlotSpecs, then reattaches the handler. After that, any
 * property change on the panel or a light, except IsExpanded, writes the whole lighting state back
 * into PlotSpecs and replots the preview. Detaching during the load keeps the copied-in values
 * from being written straight back and replotted.
 */
namespace AlreDor.ViewModel
{
    public class VMLighting : VMInspectorPanelBase
    {
        #region Public properties

        public double AmbientIntensity { get { return _ambientIntensity; } set { if (_ambientIntensity!=value) { _ambientIntensity = value; OnPropertyChanged("AmbientIntensity"); } } }
        public bool UseAmbientLighting { get { return _useAmbientLighting; } set { if (_useAmbientLighting !=value) { _useAmbientLighting=value; OnPropertyChanged("UseAmbientLighting"); } } }    
        /// <summary>
        /// Setters are private: the four lights are created once in the constructor, and the change
        /// handler is attached to those exact instances.
        /// </summary>
        public VMLight Light1 { get { return _light1; } private set { if (Equals(_light1,value)) return; _light1 = value; OnPropertyChanged("Light1"); } }
        public VMLight Light2 { get { return _light2; } private set { if (Equals(_light2, value)) return; _light2 = value; OnPropertyChanged("Light2"); } }
        public VMLight Light3 { get { return _light3; } private set { if (Equals(_light3, value)) return; _light3 = value; OnPropertyChanged("Light3"); } }
        public VMLight Light4 { get { return _light4; } private set { if (Equals(_light4, value)) return; _light4 = value; OnPropertyChanged("Light4"); } }
        #endregion

        #region Constructor

        public VMLighting() : base("Lighting")
        {
            PreferencesRegion = "Lighting";
            ImagePath = "GroupLighting";

            // Starting values before any selection loads; no handler is attached yet, so none of
            // these touch PlotSpecs. Light2 starts dimmer than the others, only Light1 is switched
            // on, and ambient lighting stays off.
            AmbientIntensity = 0.50f;

            Light1 = new VMLight(0.5f, "Spotlight 1:");
            Light2 = new VMLight(0.3, "Spotlight 2:");
            Light3 = new VMLight(0.5f, "Spotlight 3:");
            Light4 = new VMLight(0.5f, "Spotlight 4:");
            Light1.UseLight = true;
            Light2.UseLight = Light3.UseLight = Light4.UseLight = false;
        }

        #endregion

        #region Overrides

        protected override void OnActiveSelectionEventHandler()
        {
            // Removing a handler that was never added does nothing, so this also works on the
            // first call. Removing before adding keeps each source at exactly one subscription
            // however often a selection becomes active.
            Light1.PropertyChanged -= VMLighting_PropertyChanged;
            Light2.PropertyChanged -= VMLighting_PropertyChanged;
            Light3.PropertyChanged -= VMLighting_PropertyChanged;
            Light4.PropertyChanged -= VMLighting_PropertyChanged;
            PropertyChanged -= VMLighting_PropertyChanged;

            var plotSpecs = Structure.PlotSpecs;
            // These assignments raise PropertyChanged, but with the handler detached they only
            // update bindings. Each Direction assignment raises three events: Bearing, Elevation
            // and Direction.
            AmbientIntensity = plotSpecs.AmbientIntensity;
            UseAmbientLighting = plotSpecs.UseAmbientLighting;

            Light1.UseLight = plotSpecs.UseSpotlight1;
            Light2.UseLight = plotSpecs.UseSpotlight2;
            Light3.UseLight = plotSpecs.UseSpotlight3;
            Light4.UseLight = plotSpecs.UseSpotlight4;
            Light1.Intensity = plotSpecs.PointIntensity1;
            Light2.Intensity = plotSpecs.PointIntensity2;
            Light3.Intensity = plotSpecs.PointIntensity3;
            Light4.Intensity = plotSpecs.PointIntensity4;
            Light1.Direction = plotSpecs.LightDirection1;
            Light2.Direction = plotSpecs.LightDirection2;
            Light3.Direction = plotSpecs.LightDirection3;
            Light4.Direction = plotSpecs.LightDirection4;
            PropertyChanged += VMLighting_PropertyChanged;

            Light1.PropertyChanged += VMLighting_PropertyChanged;
            Light2.PropertyChanged += VMLighting_PropertyChanged;
            Light3.PropertyChanged += VMLighting_PropertyChanged;
            Light4.PropertyChanged += VMLighting_PropertyChanged;
        }
        #endregion

        #region Private methods

        private void VMLighting_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only expand/collapse changes are ignored. Any other change falls through, including
            // a light's Label or Thumbnail. sender is not consulted: all four lights and the
            // ambient settings are copied back in full each time. One Direction change on a light
            // raises three events, so this handler runs and replots three times.
            if (e.PropertyName == CMUtils.StaticReflection.GetMemberName<VMLighting>(this, s => s.IsExpanded)) { return; }

            Structure.PlotSpecs.UseSpotlight1 = Light1.UseLight;
            Structure.PlotSpecs.LightDirection1 = Light1.Direction;
            // Intensities are held as double in the view models and narrowed to float for
            // PlotSpecs.
            Structure.PlotSpecs.PointIntensity1 = (float)Light1.Intensity;
            Structure.PlotSpecs.UseSpotlight2 = Light2.UseLight;
            Structure.PlotSpecs.LightDirection2 = Light2.Direction;
            Structure.PlotSpecs.PointIntensity2 = (float)Light2.Intensity;
            Structure.PlotSpecs.UseSpotlight3 = Light3.UseLight;
            Structure.PlotSpecs.LightDirection3 = Light3.Direction;
            Structure.PlotSpecs.PointIntensity3 = (float)Light3.Intensity;
            Structure.PlotSpecs.UseSpotlight4 = Light4.UseLight;
            Structure.PlotSpecs.LightDirection4 = Light4.Direction;
            Structure.PlotSpecs.PointIntensity4 = (float)Light4.Intensity;
            Structure.PlotSpecs.AmbientIntensity = (float)AmbientIntensity;
            Structure.PlotSpecs.UseAmbientLighting = UseAmbientLighting;

            // Refresh the preview...
            ReplotAndUpdatePreview(null);
        }

        #endregion

        #region Private properties

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private double _ambientIntensity;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _useAmbientLighting;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private VMLight _light1;
        
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private VMLight _light2;
        
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private VMLight _light3;
        
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private VMLight _light4;
        #endregion
    }
}
