/*
 * Inspector panel that mirrors the surface settings of the selected structure. When the selection
 * changes, it loads values from the structure with its own change handler detached. It then
 * reattaches the handler, and from that point every property change copies all settings back to
 * the structure and replots. A change to type, probe radius or enabled state may also start a new
 * surface computation. Two commands run the area and enclosed-volume calculations on the current
 * structure.
 */
using AlreDor.Model;
using AlreDor.Services;
using CMUtils;
using Prism.Commands;
using Prism.Ioc;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

namespace AlreDor.ViewModel
{
    public class VMSurface : VMInspectorPanelBase
    {
        CMSurfaceStyle _style;
        double _probeRadius;
        bool _useSurfaceColor;
        CMSurfaceType _surfaceType;
        CMColor _color;
        double _opacity;
        bool _isEnabled;
        ICommand _calculateSurfaceAreaCommand;
        ICommand _calculateVolumeEnclosedBySurfaceCommand;
        IDisplayMessage DisplayMessage;
        IProgressBarService ProgressBarService;
        WindowLogEvent WindowLogEvent;
        

        public CMSurfaceStyle Style { get => _style; set { if (_style == value) return; _style = value; OnPropertyChanged(nameof(Style)); } }
        public double ProbeRadius { get => _probeRadius; set { if (_probeRadius == value) return; _probeRadius = value; OnPropertyChanged(nameof(ProbeRadius)); } }
        public bool UseSurfaceColor { get => _useSurfaceColor; set { if (_useSurfaceColor == value) return; _useSurfaceColor = value; OnPropertyChanged(nameof(UseSurfaceColor)); } }
        /// <summary>
        /// Also raises ProbeRadiusVisible, because that property is derived from SurfaceType and
        /// has no setter of its own.
        /// </summary>
        public CMSurfaceType SurfaceType { get => _surfaceType; set { if (_surfaceType == value) return; _surfaceType = value; OnPropertyChanged(nameof(ProbeRadiusVisible)); OnPropertyChanged(nameof(SurfaceType)); } }
        public CMColor Color { get => _color; set { if (Equals(_color, value)) return; _color = value; OnPropertyChanged(nameof(Color)); } }
        public double Opacity { get => _opacity; set { if (_opacity == value) return; _opacity = value; OnPropertyChanged(nameof(Opacity)); } }
        
        public bool IsEnabled { get => _isEnabled; set { if (_isEnabled == value) return; _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); } }

        /// <summary>
        /// Only the solvent-excluded surface type shows the probe radius field. For example, the
        /// van der Waals default set in the constructor hides it.
        /// </summary>
        public bool ProbeRadiusVisible { get { return  SurfaceType == CMSurfaceType.kSurfaceTypeSolventExcluded; } }
        public ICommand CalculateSurfaceAreaCommand { get => _calculateSurfaceAreaCommand; private set { if (Equals(_calculateSurfaceAreaCommand, value)) return; _calculateSurfaceAreaCommand = value; OnPropertyChanged(nameof(CalculateSurfaceAreaCommand)); } }
        public ICommand CalculateVolumeEnclosedBySurfaceCommand { get => _calculateVolumeEnclosedBySurfaceCommand; private set { if (Equals(_calculateVolumeEnclosedBySurfaceCommand, value)) return; _calculateVolumeEnclosedBySurfaceCommand = value; OnPropertyChanged(nameof(CalculateVolumeEnclosedBySurfaceCommand)); } }

        public VMSurface() : base("Surface Overlay")
        {
            ImagePath = "GroupSurface";
            PreferencesRegion = "Surface";
            
            // Service resolution is skipped in the designer. In that case DisplayMessage,
            // ProgressBarService and WindowLogEvent remain null.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {                
                 DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
                 ProgressBarService = ContainerLocator.Container.Resolve<IProgressBarService>();
                WindowLogEvent = EventAggregator.GetEvent<WindowLogEvent>();

            }

            // These defaults are set before VMSurface_PropertyChanged is attached, which happens
            // only in OnActiveSelectionEventHandler, so they never reach a structure.
            IsEnabled = false;
            Style = CMSurfaceStyle.kSurfaceStyleDots;
            Color = new CMColor();            
            UseSurfaceColor = true;
            SurfaceType = CMSurfaceType.kSurfaceTypeVanDerWaals;
            CalculateSurfaceAreaCommand = new DelegateCommand(OnCalculateSurfaceAreaCommand);
            CalculateVolumeEnclosedBySurfaceCommand = new DelegateCommand(OnCalculateVolumeEnclosedBySurfaceCommand);
   
        }

        protected override void OnActiveSelectionEventHandler()
        {
            // Each setter below raises PropertyChanged, and the handler copies every field to
            // Structure. If it stayed attached, setting IsEnabled first would write the old Style,
            // color and other values back onto the new structure. Removing the handler before
            // adding it also keeps it from being attached twice.
            PropertyChanged -= VMSurface_PropertyChanged;

            IsEnabled = Structure.ShowSurface;
            Style = Structure.SurfaceStyle;
            ProbeRadius = Structure.SurfaceProbeRadius;
            UseSurfaceColor = Structure.UseSurfaceColor;
            SurfaceType = Structure.SurfaceType;
            Color = Structure.SurfaceColor;
            Opacity = Structure.SurfaceOpacity;

            PropertyChanged += VMSurface_PropertyChanged;
        }
        private void VMSurface_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Structure != null)
            {
                // Expanding or collapsing the panel changes nothing on the structure and triggers
                // no replot.
                if (e.PropertyName == StaticReflection.GetMemberName<VMSurface>(this, s=> s.IsExpanded))
                    return;
                
                //Update Surface properties on structure
                Structure.ShowSurface = IsEnabled;
                Structure.SurfaceType = SurfaceType;
                Structure.SurfaceStyle = Style;
                Structure.SurfaceProbeRadius = ProbeRadius;
                Structure.UseSurfaceColor = UseSurfaceColor;
                Structure.SurfaceColor = Color;
                Structure.SurfaceOpacity = Opacity;

                // Only these three properties can require new surface points. Color, style,
                // opacity and color-mode changes are copied above and just replotted. While the
                // surface is hidden, even these three are only copied, with no computation.
                if (e.PropertyName == StaticReflection.GetMemberName<VMSurface>(this, vm => vm.SurfaceType) || e.PropertyName == StaticReflection.GetMemberName<VMSurface>(this, vm => vm.ProbeRadius) || e.PropertyName == StaticReflection.GetMemberName<VMSurface>(this, vm => vm.IsEnabled))
                {
                    //We only calculate the surface if it's enabled, so the first time it's enabled we check to make sure all of the atoms are visible before we start
                    if (Structure.ShowSurface)
                    {
                        if (e.PropertyName == StaticReflection.GetMemberName<VMSurface>(this, vm => vm.IsEnabled))
                            CheckVisibleAtomsBeforeShowingSurface();

                        // A type or radius change asks the structure for a new surface; the null
                        // check below then rebuilds it. Turning the surface on alone reuses any
                        // existing points.
                        if(e.PropertyName == StaticReflection.GetMemberName<VMSurface>(this, vm => vm.SurfaceType) || e.PropertyName == StaticReflection.GetMemberName<VMSurface>(this, vm => vm.ProbeRadius))
                            Structure.RequestNewSurface();
                        // The engine draws the surface from its points: they are computed when the
                        // surface is shown and none exist (first shown, or requested anew).
                        if (Structure.SurfacePoints == null)
                            Structure.ReconstructSurface(CMElements.VanDerWaalsRadiusForElement, ProgressBarService);
                    }
                }

                    

                // Runs for every handled change, including ones that caused no recomputation.
                ReplotAndUpdatePreview(null);
            }
        }

        private void CheckVisibleAtomsBeforeShowingSurface()
        {
        }

        private void OnCalculateSurfaceAreaCommand()
        {
            if(Structure != null)
            {
                // An empty message is published on the window log event before each calculation.
                // Both commands do nothing when no structure is selected.
                WindowLogEvent.Publish(string.Empty);
                Structure.CalculateSurfaceArea();
            }
        }

        private void OnCalculateVolumeEnclosedBySurfaceCommand()
        {
            if (Structure != null)
            {
                WindowLogEvent.Publish(string.Empty);
                Structure.CalculateVolumeEnclosedBySurface();
            }
        }
       
    }
}
