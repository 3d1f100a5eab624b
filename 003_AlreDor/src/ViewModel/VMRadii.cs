/*
 * Connects the ball-and-stick radius settings of an inspector panel to the selected structure.
 * When a selection becomes active, the structure's values are copied into the panel's properties
 * with the change handler detached, so the copy neither writes back nor replots. Once the handler
 * is reattached, an edit other than expanding the panel pushes the values onto the structure and
 * replots. An ellipsoid probability edit goes only to a crystal, which then resets its ellipsoids.
 * Three description strings are derived from the current values for display.
 */
using System.Globalization;
using System.ComponentModel;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Ioc;
using Prism.Events;

using MelteVan;
using CMUtils;
using VelriRia;
using AlreDor.View;
using AlreDor.Model;

namespace AlreDor.ViewModel
{
    public class VMRadii : VMInspectorPanelBase
    {
        
        #region PROPERTIES

        public double MinBSSphereRadius
        {
            get => _minBSSphereRadius;
            set
            {
                // Equal values return early, so nothing is raised and the structure is neither
                // written nor replotted. A real change raises SphereDescription first and then the
                // property itself, and the panel's handler runs for each of the two.
                if (_minBSSphereRadius == value) return;
                _minBSSphereRadius = value;
                OnPropertyChanged(nameof(SphereDescription));
                OnPropertyChanged(nameof(MinBSSphereRadius));
            }
        }
        double _minBSSphereRadius;

        public double BSSphereRadiusFrac
        {
            get => _sphereRadiusFrac;
            set
            {
                if (_sphereRadiusFrac == value) return;
                _sphereRadiusFrac = value;
                OnPropertyChanged(nameof(SphereDescription));
                OnPropertyChanged(nameof(BSSphereRadiusFrac));
            }
        }
        double _sphereRadiusFrac;

        public double BondRadiusFrac
        {
            get => _bondRadiusFrac;
            set
            {
                if (_bondRadiusFrac == value) return;
                _bondRadiusFrac = value;
                OnPropertyChanged(nameof(BondDescription));
                OnPropertyChanged(nameof(BondRadiusFrac));
            }
        }
        double _bondRadiusFrac;

        public double StickRadiusFrac
        {
            get => _stickRadiusFrac;
            set
            {
                if (_stickRadiusFrac == value) return;
                _stickRadiusFrac = value;
                OnPropertyChanged(nameof(BondDescription));
                OnPropertyChanged(nameof(StickRadiusFrac));
            }
        }
        double _stickRadiusFrac;

        public double ThinBondRadiusFrac
        {
            get => _thinBondRadiusFrac;
            set
            {
                if (_thinBondRadiusFrac == value) return;
                _thinBondRadiusFrac = value;
                OnPropertyChanged(nameof(BondDescription));
                OnPropertyChanged(nameof(ThinBondRadiusFrac));
            }
        }
        double _thinBondRadiusFrac;

        public double EllipsoidProbability
        {
            get => _ellipsoidProbability;
            set
            {
                if (_ellipsoidProbability == value) return;
                _ellipsoidProbability = value;
                OnPropertyChanged(nameof(EllipsoidDescription));
                OnPropertyChanged(nameof(EllipsoidProbability));
            }
        }
        double _ellipsoidProbability;

        public double EllipsoidSphereRadius
        {
            get => _ellipsoidSphereRadius;
            set
            {
                if (_ellipsoidSphereRadius == value) return;
                _ellipsoidSphereRadius = value;
                OnPropertyChanged(nameof(EllipsoidDescription));
                OnPropertyChanged(nameof(EllipsoidSphereRadius));
            }
        }
        double _ellipsoidSphereRadius;

        /// <summary>
        /// The "0%" format scales by 100 and rounds to a whole percent under the invariant culture,
        /// so a fraction of 0.254 reads "25% Space-Filling" on any locale.
        /// </summary>
        public string SphereDescription => BSSphereRadiusFrac.ToString("0%", CultureInfo.InvariantCulture) + " Space-Filling";
        public string EllipsoidDescription => EllipsoidProbability.ToString("0%", CultureInfo.InvariantCulture) + " Probability";
		public string BondDescription => BondRadiusFrac.ToString("0%", CultureInfo.InvariantCulture) + " Smallest Sphere";

        public double SphereTranslucency
        {
            get => _sphereTranslucency;
            set
            {
                if (_sphereTranslucency == value) return;
                _sphereTranslucency = value;
                OnPropertyChanged(nameof(SphereTranslucency));
            }
        }
        double _sphereTranslucency;

        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// The base receives the panel title, and the two keys are fixed strings set once here.
        /// </summary>
        public VMRadii() : base("Ball & Stick")
        {
            ImagePath = "GroupSphereBondRadii";
            PreferencesRegion = "Radii";
        }
        #endregion
        
        #region METHODS

        /// <summary>
        /// Needs a non-null Structure, since it reads the values with no check. The handler is
        /// detached first. Otherwise every notification these setters raise would push the panel's
        /// partly copied values, some still from the previous selection, onto the new structure and
        /// replot each time.
        /// </summary>
        protected override void OnActiveSelectionEventHandler()
        {
            PropertyChanged -= VMRadiiCell_PropertyChanged;
            MinBSSphereRadius = Structure.MinBSSphereRadius;
            BSSphereRadiusFrac = Structure.BSSphereRadiusFrac;
            BondRadiusFrac = Structure.BondRadiusFrac;
            StickRadiusFrac = Structure.StickRadiusFrac;
            ThinBondRadiusFrac = Structure.ThinBondRadiusFrac;
            EllipsoidProbability = Structure.EllipsoidProbability;
            EllipsoidSphereRadius = Structure.EllipsoidSphereRadius;
            SphereTranslucency = Structure.SphereTranslucency;
            // Reattached only after all eight values are in place, so from here on each change
            // counts as an edit to push back.
            PropertyChanged += VMRadiiCell_PropertyChanged;
        }

        /// <summary>
        /// Runs for every notification, including the description names. A single edit such as
        /// BondRadiusFrac therefore runs it twice, once for BondDescription and once for the
        /// property, and each run pushes the values and replots.
        /// </summary>
        private void VMRadiiCell_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Structure != null)
            {
                // Expanding or collapsing the panel changes no setting, so it returns before any
                // write or replot.
                if (e.PropertyName == StaticReflection.GetMemberName(this, (VMRadii s) => s.IsExpanded)) return;

                if (e.PropertyName == StaticReflection.GetMemberName(this, (VMRadii s) => s.EllipsoidProbability))
                {
                    // A structure that is not a CMCrystal returns here without a replot, because
                    // only crystals receive the probability.
                    if (!(Structure is CMCrystal crys)) return;

                    crys.EllipsoidProbability = EllipsoidProbability;
                    // The reset follows the assignment so the ellipsoids are rebuilt from the new
                    // probability.
                    crys.ResetEllipsoidsAfterProbabilityChanged();

                }
                else
                {
                    // Whichever property changed, all seven remaining values are copied back, so
                    // the structure matches the panel. EllipsoidProbability is left out because
                    // only the branch above writes it.
                    Structure.MinBSSphereRadius = MinBSSphereRadius;
                    Structure.BSSphereRadiusFrac = BSSphereRadiusFrac;
                    Structure.BondRadiusFrac = BondRadiusFrac;
                    Structure.StickRadiusFrac = StickRadiusFrac;
                    Structure.ThinBondRadiusFrac = ThinBondRadiusFrac;

                    Structure.EllipsoidSphereRadius = EllipsoidSphereRadius;

                    Structure.SphereTranslucency = SphereTranslucency;
                }
                ReplotAndUpdatePreview();
            }
        }
        
                
        #endregion

    }          
}
