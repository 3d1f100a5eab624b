/*
 * Links the stereo settings of an inspector panel with the plot specs of the selected structure.
 * Activating a selection copies the four values in while the change handler is detached. After
 * that, any change except panel expansion writes all four values back and replots. StandoutEnabled
 * is derived and is true only for enabled red-blue stereo.
 */
using System.ComponentModel;
using AlreDor.Model;
using CMUtils;

namespace AlreDor.ViewModel
{
    public class VMStereo : VMInspectorPanelBase
    {
        #region PROPERTIES

        public CMStereoMode Mode
        {
            get => _mode;
            set
            {
                if (_mode == value) return;
                _mode = value;
                // Order matters.
                OnPropertyChanged(nameof(StandoutEnabled));
                OnPropertyChanged(nameof(Mode));
            }
        }
        CMStereoMode _mode;

        public double Separation
        {
            get => _separation;
            set
            {
                if (_separation == value) return;
                _separation = value;
                OnPropertyChanged(nameof(Separation));
            }
        }
        double _separation;

        public double Standout
        {
            get => _standout;
            set
            {
                if (_standout == value) return;
                _standout = value;
                OnPropertyChanged(nameof(Standout));
            }
        }
        double _standout;

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                // Order matters.
                OnPropertyChanged(nameof(StandoutEnabled));
                OnPropertyChanged(nameof(IsEnabled));
            }
        }
        bool _isEnabled;

        /// <summary>
        /// Depends on both IsEnabled and Mode, which is why their setters raise it. Enabled stereo
        /// in any other mode gives false.
        /// </summary>
        public bool StandoutEnabled => IsEnabled && Mode == CMStereoMode.kStereoModeRedBlue;

        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// The handler is not attached yet, so these defaults reach no structure. Setting IsEnabled
        /// to false matches the field default and raises nothing.
        /// </summary>
        public VMStereo() : base("3D Stereo")
        {
            PreferencesRegion = "Stereo";
            ImagePath = "Group3D";
            IsEnabled = false;
            Mode = CMStereoMode.kStereoModeRedBlue;
        }
        #endregion

        #region METHODS

        protected override void OnActiveSelectionEventHandler()
        {
            // Detached while copying, because each notification would otherwise write partly
            // updated values to the plot specs and replot. Needs a non-null Structure.
            PropertyChanged -= VMStereo_PropertyChanged;
            {
                CMPlotSpecs plotSpecs = Structure.PlotSpecs;
                IsEnabled = plotSpecs.UseStereo;
                Mode = plotSpecs.StereoMode;
                Separation = plotSpecs.StereoSeparation;
                Standout = plotSpecs.StereoStandout;
            }
            PropertyChanged += VMStereo_PropertyChanged;
        }

        private void VMStereo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            // Any other name, StandoutEnabled included, writes all four values, so a single Mode
            // change writes and replots twice.
            if (e.PropertyName == StaticReflection.GetMemberName(this, (VMStereo s) => s.IsExpanded)) return;

            Structure.PlotSpecs.UseStereo = IsEnabled;
            Structure.PlotSpecs.StereoSeparation = Separation;
            Structure.PlotSpecs.StereoStandout = Standout;
            Structure.PlotSpecs.StereoMode = Mode;
            ReplotAndUpdatePreview();
        }

        #endregion
    }
}
