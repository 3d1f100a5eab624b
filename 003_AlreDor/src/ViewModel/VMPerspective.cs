/*
 * Mirrors the perspective settings of the current structure's plot specs into three bindable
 * properties and writes user edits back, then triggers a replot. OnActiveSelectionEventHandler
 * loads IsEnabled, Distance and AutoCalculateViewDistance with the change listener detached, and
 * only then attaches VMPerspective_PropertyChanged so that later edits flow through it. That
 * listener copies all three values into PlotSpecs and replots. When auto-calculation is on, it
 * also reads the recomputed distance back. The Updating flag keeps that read-back from being
 * written out again.
 */
using Prism.Commands;

namespace AlreDor.ViewModel
{

    public class VMPerspective: VMInspectorPanelBase
    {
        #region Private Fields ----------------------------------------

        private double distance;
        private bool isEnabled;
        private bool autoCalculateViewDistance;

        #endregion Private Fields -------------------------------------

        #region Public Properties -------------------------------------

        public double Distance
        {
            get => distance;
            set
            {
                // Exact double comparison, so re-setting the same distance raises no notification
                // and therefore no replot.
                if (distance == value) return;
                distance = value;
                OnPropertyChanged();
            }
        }

        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                if (Equals(isEnabled, value)) return;
                isEnabled = value;
                OnPropertyChanged();
            }
        }

        public bool AutoCalculateViewDistance

        {
            get => autoCalculateViewDistance;
            set
            {
                if (Equals(autoCalculateViewDistance, value)) return;
                autoCalculateViewDistance = value;
                OnPropertyChanged();
            }
        }

        #endregion Public Properties ------------------------------------

        #region Constructor ----------------------------------------

        /// <summary>
        /// These defaults are set before any listener is attached, so they never reach PlotSpecs;
        /// they hold only until a selection loads real values.
        /// </summary>
        public VMPerspective() : base("Perspective")
        {
            PreferencesRegion = "Perspective";
            ImagePath = "GroupPerspective";
            Distance = 50;
            IsEnabled = false;

        }

        #endregion Constructor -------------------------------------

        #region EventHandlers -----------------------------------------
        /// <summary>
        /// Raised while values flow from PlotSpecs into the properties, so the change listener does
        /// not push them straight back and replot again.
        /// </summary>
        bool Updating = false;

        protected override void OnActiveSelectionEventHandler()
        {
            // Removing before adding keeps exactly one subscription however often a selection
            // arrives, and keeps the three loads below from writing back or replotting.
            this.PropertyChanged -= VMPerspective_PropertyChanged;
                IsEnabled = Structure.PlotSpecs.UsePerspective;
                Distance = Structure.PlotSpecs.ViewDistance;
            AutoCalculateViewDistance = Structure.PlotSpecs.AutoCalculateViewDistance;
            this.PropertyChanged += VMPerspective_PropertyChanged;


        }
        #endregion EventHandlers

        private void VMPerspective_PropertyChanged(
        object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (this.Updating) return;
            // Expanding or collapsing the panel changes IsExpanded, which is not a plot setting,
            // so it causes no write or replot.
            if (e.PropertyName == CMUtils.StaticReflection.GetMemberName<VMPerspective>(this, s => s.IsExpanded)) return;
            this.Updating = true;
            // All three values are written on any change, not only the one that changed.
            Structure.PlotSpecs.UsePerspective = IsEnabled;
            Structure.PlotSpecs.ViewDistance = Distance;
            Structure.PlotSpecs.AutoCalculateViewDistance = AutoCalculateViewDistance;
            ReplotAndUpdatePreview();
            // Replotting with auto-calculation on may change ViewDistance, so it is read back into
            // Distance; Invoke waits for the Background-priority callback, which sets Updating
            // around the assignment so the new Distance is not written back and replotted.
            if (AutoCalculateViewDistance)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Updating = true;
                    Distance = Structure.PlotSpecs.ViewDistance;
                    Updating = false;
                }, System.Windows.Threading.DispatcherPriority.Background);

            }
                this.Updating = false;
        }
    }
}
