/*
 * Drives an inspector panel that edits a depth fading profile: lower and upper base and plateau
 * positions in the 0..1 range used by the presets and clamps, plus an opacity at each base. A
 * profile arrives either from a preset pick (SelectedDepthParameters forwards to DepthParameters)
 * or from the active structure's plot specs. OnDepthParametersChanged then copies it into the
 * working fields, mirrors custom profiles into the last preset entry and records a saved profile.
 * DepthZoom is derived from the plateau position; setting it slides both plateaus together and
 * rebuilds a Custom profile from the saved values. Once a selection is active, changes to
 * IsEnabled or DepthParameters are written to the plot specs and replotted.
 */
using MelteVan;
using AlreDor.Model;
using CMUtils;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace AlreDor.ViewModel
{
    public class VMDepthFading : VMInspectorPanelBase
    {
        /// <summary>
        /// Built-in shapes, each ordered as base lower ≤ plateau lower ≤ plateau upper ≤ base
        /// upper. The constructor copies them in this order, so index 4 is Trapezoid.
        /// </summary>
        public static readonly List<DepthParameters> DepthPresetsList = new List<DepthParameters>
        {
            new DepthParameters{DepthOpacityUpper=1, DepthBaseUpper=1, DepthPlateauUpper=1, DepthPlateauLower=1, DepthBaseLower=0, DepthOpacityLower=0,Name="Slope"},
            new DepthParameters{DepthOpacityUpper=1, DepthBaseUpper=1, DepthPlateauUpper=1, DepthPlateauLower=0.8, DepthBaseLower=0.2, DepthOpacityLower=0.2,Name="Step"},
            new DepthParameters{DepthOpacityUpper=0, DepthBaseUpper=0.6, DepthPlateauUpper=0.6, DepthPlateauLower=0.4, DepthBaseLower=0.4, DepthOpacityLower=0,Name="Block"},
            new DepthParameters{DepthOpacityUpper=0, DepthBaseUpper=0.52, DepthPlateauUpper=0.52, DepthPlateauLower=0.48, DepthBaseLower=0.48, DepthOpacityLower=0,Name="Wafer"},
            new DepthParameters{DepthOpacityUpper=0, DepthBaseUpper=0.75, DepthPlateauUpper=0.58, DepthPlateauLower=0.42, DepthBaseLower=0.25, DepthOpacityLower=0,Name="Trapezoid"},
            new DepthParameters{DepthOpacityUpper=0, DepthBaseUpper=0.75, DepthPlateauUpper=0.5, DepthPlateauLower=0.5, DepthBaseLower=0.25, DepthOpacityLower=0,Name="Pyramid"},
            new DepthParameters{DepthOpacityUpper=0, DepthBaseUpper=0.52, DepthPlateauUpper=0.5, DepthPlateauLower=0.5, DepthBaseLower=0.48, DepthOpacityLower=0,Name="Needle"},
            new DepthParameters{DepthOpacityUpper=0, DepthBaseUpper=0.5, DepthPlateauUpper=0.5, DepthPlateauLower=0.5, DepthBaseLower=0.4, DepthOpacityLower=0,Name="Wedge"}
        };

        /// <summary>
        /// Working copy of the current profile, which SetDepthZoomAmount edits before packing it
        /// into a new DepthParameters.
        /// </summary>
        double DepthOpacityLower, DepthOpacityUpper, DepthBaseLower, DepthBaseUpper, DepthPlateauLower, DepthPlateauUpper;
        /// <summary>
        /// Bases and opacities as of the last change made outside zooming. Zooming shifts the saved
        /// bases, which may then lie beyond 1 (upper) or below 0 (lower), so zooming back can
        /// restore the original shape.
        /// </summary>
        double SaveDepthBaseUpper, SaveDepthOpacityUpper, SaveDepthBaseLower, SaveDepthOpacityLower;
        /// <summary>
        /// True only while SetDepthZoomAmount assigns DepthParameters, so the saved profile isn't
        /// overwritten by clamped values.
        /// </summary>
        bool isZooming;

        /// <summary>
        /// Not stored: the getter recomputes it from the plateaus, so setting the value it already
        /// has does nothing.
        /// </summary>
        public double DepthZoom
        {
            get => DepthZoomAmount();
            set
            {
                if (DepthZoom == value)
                    return;

                SetDepthZoomAmount(value);
                OnPropertyChanged(nameof(DepthZoom));
            }
        }

        DepthParameters depthParameters;
        public DepthParameters DepthParameters { get => depthParameters; set { if (Equals(depthParameters, value)) return; depthParameters = value; OnDepthParametersChanged(); OnPropertyChanged(nameof(DepthParameters)); } }

        DepthParameters selectedDepthParameters;
        /// <summary>
        /// Changing the selection replaces DepthParameters with the selected object.
        /// </summary>
        public DepthParameters SelectedDepthParameters { get => selectedDepthParameters; set { if (Equals(selectedDepthParameters, value)) return; selectedDepthParameters = value; OnSelectedDepthParametersChanged(); OnPropertyChanged(nameof(SelectedDepthParameters)); } }

        ObservableCollection<DepthParameters> depthPresets;
        public ObservableCollection<DepthParameters> DepthPresets { get => depthPresets; private set { if (Equals(DepthPresets, value)) return; depthPresets = value; OnPropertyChanged(nameof(DepthPresets)); } }

        bool isEnabled = false;
        public bool IsEnabled { get => isEnabled; set { if (isEnabled == value) return; isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); } }

        public VMDepthFading()
          : base("Depth Fading")
        {
            PreferencesRegion = "DepthFading";
            ImagePath = "GroupDepthFading";

            DepthPresets = new ObservableCollection<DepthParameters>(DepthPresetsList);
            // Custom must stay last, because OnDepthParametersChanged writes custom profiles into
            // DepthPresets.Last().
            DepthPresets.Add(new DepthParameters { DepthOpacityUpper = 0, DepthBaseUpper = 0, DepthPlateauUpper = 0, DepthPlateauLower = 0, DepthBaseLower = 0, DepthOpacityLower = 0, Name = "Custom" });

            // Through the setter chain this already loads the working fields and saves the
            // profile.
            SelectedDepthParameters = DepthPresets[4];
            SaveDepthProfile();
            IsEnabled = false;
        }

        /// <summary>
        /// Subscribed only from OnActiveSelectionEventHandler, so nothing reaches the plot specs
        /// before a selection has been loaded.
        /// </summary>
        private void VMDepthFading_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == StaticReflection.GetMemberName<VMDepthFading>(this, v => v.IsEnabled) ||
                e.PropertyName == StaticReflection.GetMemberName<VMDepthFading>(this, v => v.DepthParameters))
            {
                var plotSpecs = Structure.PlotSpecs;
                plotSpecs.UseDepthFading = IsEnabled;
                plotSpecs.DepthBaseLower = DepthParameters.DepthBaseLower;
                plotSpecs.DepthBaseUpper = DepthParameters.DepthBaseUpper;
                plotSpecs.DepthOpacityLower = DepthParameters.DepthOpacityLower;
                plotSpecs.DepthOpacityUpper = DepthParameters.DepthOpacityUpper;
                plotSpecs.DepthPlateauLower = DepthParameters.DepthPlateauLower;
                plotSpecs.DepthPlateauUpper = DepthParameters.DepthPlateauUpper;
                ReplotAndUpdatePreview(null);
            }
        }

        /// <summary>
        /// Unsubscribes before loading, so setting IsEnabled and DepthParameters from the plot
        /// specs neither writes them back nor replots. Removing first also keeps a single
        /// subscription across repeated selections.
        /// </summary>
        protected override void OnActiveSelectionEventHandler()
        {
            PropertyChanged -= VMDepthFading_PropertyChanged;
            var plotSpecs = Structure.PlotSpecs;
            IsEnabled = plotSpecs.UseDepthFading;
            DepthParameters = new DepthParameters
            {
                DepthBaseLower = plotSpecs.DepthBaseLower,
                DepthBaseUpper = plotSpecs.DepthBaseUpper,
                DepthOpacityLower = plotSpecs.DepthOpacityLower,
                DepthOpacityUpper = plotSpecs.DepthOpacityUpper,
                DepthPlateauLower = plotSpecs.DepthPlateauLower,
                DepthPlateauUpper = plotSpecs.DepthPlateauUpper,
                Name = "Custom"
            };
            PropertyChanged += VMDepthFading_PropertyChanged;
        }
        /// <summary>
        /// Plateau positions aren't saved: zooming always starts from the current plateaus.
        /// </summary>
        void SaveDepthProfile()
        {
            SaveDepthBaseUpper        = DepthBaseUpper;
            SaveDepthBaseLower        = DepthBaseLower;
            SaveDepthOpacityUpper    = DepthOpacityUpper;
            SaveDepthOpacityLower    = DepthOpacityLower;
        }
        void OnDepthParametersChanged()
        {
            DepthOpacityLower        = DepthParameters.DepthOpacityLower;
            DepthOpacityUpper        = DepthParameters.DepthOpacityUpper;
            DepthBaseLower           = DepthParameters.DepthBaseLower;
            DepthBaseUpper           = DepthParameters.DepthBaseUpper;
            DepthPlateauLower        = DepthParameters.DepthPlateauLower;
            DepthPlateauUpper        = DepthParameters.DepthPlateauUpper;

            // Mirrors the profile into the Custom entry and selects it. Selecting calls back into
            // the DepthParameters setter; the loop stops because SelectedDepthParameters already
            // holds dp.
            if (DepthParameters.Name == "Custom")
            {
                var dp = DepthPresets.Last();
                dp.DepthOpacityLower = DepthParameters.DepthOpacityLower;
                dp.DepthOpacityUpper = DepthParameters.DepthOpacityUpper;
                dp.DepthBaseLower = DepthParameters.DepthBaseLower;
                dp.DepthBaseUpper = DepthParameters.DepthBaseUpper;
                dp.DepthPlateauLower = DepthParameters.DepthPlateauLower;
                dp.DepthPlateauUpper = DepthParameters.DepthPlateauUpper;
                SelectedDepthParameters = dp;
            }

            // During a zoom the saved profile keeps its unclamped bases; otherwise the new profile
            // becomes the saved one.
            if (!isZooming)
                SaveDepthProfile();
            // Raised so a bound zoom slider follows plateaus changed by presets or loading.
            OnPropertyChanged(nameof(DepthZoom));
        }

        void OnSelectedDepthParametersChanged()
        {
            DepthParameters = SelectedDepthParameters;
        }

        /// <summary>
        /// Position of the upper plateau within the room left by the plateau width. Trapezoid: diff
        /// 0.16, q 0.84, (1 - 0.58) / 0.84 = 0.5. Slope gives 0. A plateau spanning all of 0..1
        /// makes q 0 and returns 0 instead of dividing by zero.
        /// </summary>
        double DepthZoomAmount()
        {
            var DepthPlateauDiff    = DepthPlateauUpper - DepthPlateauLower;
            var q                    = 1 - DepthPlateauDiff;
            return (q > 0) ? (1.0 - DepthPlateauUpper) / q : 0;
        }

        void SetDepthZoomAmount(double sliderFrac)
        {
            // This function resets the depth fading profile to match the given zoom right end point of the profile.
            // The upper and lower plateaus are shifted together, which keeps them the same widths but places them
            // at the required place on the screen.

            // First interpret the slider position to be the proportion between the endpoint of the depth fading staying
            // fixed and the depth plateaux being squeezed completely together.

            sliderFrac                = 1.0 - sliderFrac;

            // The plateau width is kept; only its position moves.
            var dp                    = DepthPlateauUpper - DepthPlateauLower;
            var plateauDiffFixed    = 1 - dp;

            // Works out to 1 - value * q, the inverse of DepthZoomAmount. Value 0 puts the upper
            // plateau at 1; value 1 puts the lower plateau at 0. Trapezoid at 0.25: 1 - 0.25 *
            // 0.84 = 0.79, a shift of +0.21.
            var newRightPos            = 1.0 - (1.0 - sliderFrac) * plateauDiffFixed;

            var changeInRightPos    = newRightPos - DepthPlateauUpper;
            DepthPlateauUpper        += changeInRightPos;
            DepthPlateauLower        += changeInRightPos;

            // Clamp the upper base to the range 0..1 and shift the saved upper base, keeping it at or above 0.
            if (DepthBaseUpper > 1.0)
                DepthBaseUpper = 1.0;
            else if (DepthBaseUpper < 0.0)
                DepthBaseUpper = 0.0;
            // The saved bases take the same shift, so they track the plateaus even while the
            // visible bases are held at 0..1.
            SaveDepthBaseUpper        += changeInRightPos;
            if (SaveDepthBaseUpper < 0.0)
                SaveDepthBaseUpper = 0.0;

            // Shift the saved lower base, keeping it at or below 1.
            SaveDepthBaseLower        += changeInRightPos;
            if (SaveDepthBaseLower > 1.0)
                SaveDepthBaseLower = 1.0;

            // When the new base is squeezed to +ve, the opacity is scaled up by the inverse of the opacity change the profile would normally do
            // This keeps the opacity change rate constant regardless of the zoom amount.
            if (SaveDepthBaseUpper > 1.0)
            {
                DepthBaseUpper        = 1.0;
                // Linear interpolation along the saved slope from opacity 1 at the plateau to the
                // saved opacity at the saved base, taken at 1. Plateau 0.8, saved base 1.2, saved
                // opacity 0: 0.2 / 0.4 = 0.5.
                DepthOpacityUpper     = SaveDepthOpacityUpper + (1.0 - SaveDepthOpacityUpper) * (SaveDepthBaseUpper - 1.0) / (SaveDepthBaseUpper - DepthPlateauUpper);
            }
            else
            {
                DepthBaseUpper        = SaveDepthBaseUpper;
                DepthOpacityUpper     = SaveDepthOpacityUpper;
            }

            if (SaveDepthBaseLower < 0.0)
            {
                DepthBaseLower        = 0.0;
                // Same interpolation taken at 0 on the lower side. Plateau 0.2, saved base -0.2,
                // saved opacity 0: 0.2 / 0.4 = 0.5.
                DepthOpacityLower     = SaveDepthOpacityLower + (1.0 - SaveDepthOpacityLower) * (0 - SaveDepthBaseLower) / (DepthPlateauLower - SaveDepthBaseLower);
            }
            else
            {
                DepthBaseLower        = SaveDepthBaseLower;
                DepthOpacityLower     = SaveDepthOpacityLower;
            }

            // The flag must be set before assigning, because the setter runs
            // OnDepthParametersChanged synchronously, including the Custom mirror and selection.
            isZooming = true;
            DepthParameters = new DepthParameters
            {
                DepthBaseLower = DepthBaseLower,
                DepthBaseUpper = DepthBaseUpper,
                DepthOpacityLower = DepthOpacityLower,
                DepthOpacityUpper = DepthOpacityUpper,
                DepthPlateauLower = DepthPlateauLower,
                DepthPlateauUpper = DepthPlateauUpper,
                Name = "Custom"
            };
            isZooming = false;
        }
    }
}
