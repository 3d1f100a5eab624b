/*
 * Edits the structure's background. A working options object, SelectedBackground, is filled either
 * from a shared list of presets or from the structure's plot specs. While its PropertyChanged
 * handler is attached, every change to it is pushed into Structure.PlotSpecs and followed by a
 * replot of the structure and the panel preview. The handler is detached while several fields are
 * set at once, so a bulk copy does not trigger one replot per field. A background picture can be
 * loaded from disk or cleared, and its layout is written through only when it differs. The graph
 * view's highlight colour is recalculated after most visible changes.
 */
using MelteVan;
using AlreDor.CMGraphics;
using AlreDor.Model;
using CMUtils;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;

namespace AlreDor.ViewModel
{
    [AddINotifyPropertyChangedInterface]
    public class VMBackground : VMInspectorPanelBase
    {
        /// <summary>
        /// Graph view whose highlight colour is recalculated after background changes; it must be
        /// assigned before the constructor applies the first preset, because that call uses it.
        /// </summary>
        private VMGraphView GraphView;

        /// <summary>
        /// Exposes the static preset list, so every panel instance shares the same presets and
        /// their cached preview images.
        /// </summary>
        public List<CMBackgroundOptions> Presets
        {
            get { return BackgroundPresets; }
        }

        /// <summary>
        /// Working copy edited by the panel; while its handler is attached, each property set
        /// rewrites the structure's background and replots.
        /// </summary>
        public CMBackgroundOptions SelectedBackground { get; set; }

        public ICommand SelectColorCommand { get; private set; }

        public ICommand FlipColorsCommand { get; private set; }

        /// <summary>
        /// Every value of the gradient style enum, for a bound choice list.
        /// </summary>
        public IEnumerable<CMGradientStyle> GradientStyles
        {
            get { return Enum.GetValues(typeof(CMGradientStyle)).Cast<CMGradientStyle>(); }
        }

        /// <summary>
        /// Fody calls OnBackPictureLayoutChanged after this property changes, and that method
        /// writes the layout to the plot specs only when it differs.
        /// </summary>
        public CMBackPictureLayout BackPictureLayout { get; set; }

        public CMImage BackPicture { get; set; }

        public ICommand LoadBackPictureCommand { get; private set; }

        public ICommand ClearBackPictureCommand { get; private set; }

        /// <summary>
        /// Shared engine, used here only to render preset thumbnails.
        /// </summary>
        private CMPreviewGraphicsEngine PreviewGraphicsEngine
        {
            get { return CMPreviewGraphicsEngine.Instance; }
        }

        public VMBackground(VMGraphView graphview)
            : base("Background")
        {
            PreferencesRegion = "Background";
            ImagePath = "GroupBackground";
            GraphView = graphview;

            SelectedBackground = new CMBackgroundOptions();
            // Applies the first preset, Plain Black, directly rather than through the command,
            // which also attaches the change handler to the new working options.
            OnSelectColorCommand(BackgroundPresets[0]);

            SelectColorCommand = new DelegateCommand<VMBackground.CMBackgroundOptions>(OnSelectColorCommand);
            FlipColorsCommand = new DelegateCommand(OnFlipColorsCommand);
            LoadBackPictureCommand = new DelegateCommand(OnLoadBackPictureCommand);
            ClearBackPictureCommand = new DelegateCommand(OnClearBackPictureCommand);
        }

        public void LoadBackgroundPicture(String file)
        {
            try
            {
                // The file is read fully into memory inside using blocks, so its handle is
                // released once the copy is done; FileShare.Read lets other readers keep it open
                // meanwhile.
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);

                        // Sets the picture on both the plot specs and the bound property in one
                        // chained assignment, then replots the structure and the preview.
                        Structure.PlotSpecs.BackPicture = BackPicture = new CMImage(ms);
                        Structure.ReplotAndUpdatePreview();
                        ReplotAndUpdatePreview(null);
                        GraphView.CalculateHiliteColor();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing or unreadable file, is logged and swallowed; if
                // it happens before the assignment above, the previous picture stays in place.
                Utils.Logger.Instance.ErrorFormat(CultureInfo.InvariantCulture, "Cannot load file: {0} as background picture. Error: {1}",
                    file, ex.ToString());
            }
        }

        /// <summary>
        /// Built-in backgrounds in display order; index 0 is the default applied by the
        /// constructor. Colour components are fractions of 1, written as 8-bit values over 255.0,
        /// so 221/255.0 is about 0.867. Preview stays null until the panel is first activated.
        /// </summary>
        public static List<VMBackground.CMBackgroundOptions> BackgroundPresets = new List<VMBackground.CMBackgroundOptions>()
        {
            new VMBackground.CMBackgroundOptions()
            {
                // Plain presets still carry gradient colours, style, angle and scale, and
                // CopyColor copies all of them into the working options along with UseGradient
                // false.
                UseGradient = false,
                BackColor = new CMColor(0,0,0,1),
                GradientStartColor = new CMColor(0,0,0,1),
                GradientStopColor = new CMColor(1,1,1,1),
                GradientStyle = CMGradientStyle.kGradientStyleLinear,
                GradientAngle = 0,
                GradientScale = 1,
                Description = "Plain Black",
            },
            new VMBackground.CMBackgroundOptions()
            {
                UseGradient = false,
                BackColor = new CMColor(221/255.0,221/255.0,221/255.0,1),
                GradientStartColor = new CMColor(221/255.0,221/255.0,221/255.0,1),
                GradientStopColor = new CMColor(1,1,1,1),
                GradientStyle = CMGradientStyle.kGradientStyleLinear,
                GradientAngle = 0,
                GradientScale = 1,
                Description = "Plain Grey",
            },
            new VMBackground.CMBackgroundOptions()
            {
                UseGradient = false,
                BackColor = new CMColor(1,1,1,1),
                GradientStartColor = new CMColor(1,1,1,1),
                GradientStopColor = new CMColor(1,1,1,1),
                GradientStyle = CMGradientStyle.kGradientStyleLinear,
                GradientAngle = 0,
                GradientScale = 1,
                Description = "Plain White",
            },
            new VMBackground.CMBackgroundOptions()
            {
                UseGradient = true,
                BackColor = new CMColor(0,0,0,1),
                GradientStartColor = new CMColor(1,1,1,1),
                GradientStopColor = new CMColor(0,0,0,1),
                GradientStyle = CMGradientStyle.kGradientStyleLinear,
                GradientAngle = 0,
                GradientScale = 1,
                Description = "Linear Gradient",
            },
            new VMBackground.CMBackgroundOptions()
            {
                UseGradient = true,
                BackColor = new CMColor(0,0,0,1),
                GradientStartColor = new CMColor(1,1,1,1),
                GradientStopColor = new CMColor(170/255.0,170/255.0,170/255.0,1),
                GradientStyle = CMGradientStyle.kGradientStyleBand,
                GradientAngle = 0,
                GradientScale = 1,
                Description = "Reflected Gradient",
            },
            new VMBackground.CMBackgroundOptions()
            {
                UseGradient = true,
                BackColor = new CMColor(1,1,1,1),
                GradientStartColor = new CMColor(1,1,1,1),
                GradientStopColor = new CMColor(102/255.0,102/255.0,102/255.0,1),
                GradientStyle = CMGradientStyle.kGradientStyleRadial,
                GradientAngle = 0,
                GradientScale = 1,
                Description = "Radial Gradient",
            },
            new VMBackground.CMBackgroundOptions()
            {
                UseGradient = false,
                BackColor = new CMColor(1,204/255.0,204/255.0,1),
                GradientStartColor = new CMColor(1,204/255.0,204/255.0,1),
                GradientStopColor = new CMColor(1,1,1,1),
                GradientStyle = CMGradientStyle.kGradientStyleLinear,
                GradientAngle = 0,
                GradientScale = 1,
                Description = "Plain Pink",
            },
            new VMBackground.CMBackgroundOptions()
            {
                UseGradient = false,
                BackColor = new CMColor(1,1,204/255.0,1),
                GradientStartColor = new CMColor(1,1,204/255.0,1),
                GradientStopColor = new CMColor(1,1,1,1),
                GradientStyle = CMGradientStyle.kGradientStyleLinear,
                GradientAngle = 0,
                GradientScale = 1,
                Description = "Plain Yellow",
            },
            new VMBackground.CMBackgroundOptions()
            {
                UseGradient = false,
                BackColor = new CMColor(187/255.0,221/255.0,1,1),
                GradientStartColor = new CMColor(187/255.0,221/255.0,1,1),
                GradientStopColor = new CMColor(1,1,1,1),
                GradientStyle = CMGradientStyle.kGradientStyleLinear,
                GradientAngle = 0,
                GradientScale = 1,
                Description = "Plain Blue",
            },
            new VMBackground.CMBackgroundOptions()
            {
                UseGradient = true,
                BackColor = new CMColor(1, 204/255.0,204/255.0,1),
                GradientStartColor = new CMColor(204/255.0,204/255.0,1,1),
                GradientStopColor = new CMColor(0,0,170/255.0,1),
                GradientStyle = CMGradientStyle.kGradientStyleLinear,
                GradientAngle = -45,
                GradientScale = 1,
                Description = "Rotated Linear Blue Gradient",
            },
            new VMBackground.CMBackgroundOptions()
            {
                UseGradient = true,
                BackColor = new CMColor(1,1,204/255.0,1),
                GradientStartColor = new CMColor(1,1,1,1),
                GradientStopColor = new CMColor(1,1,204/255.0,1),
                GradientStyle = CMGradientStyle.kGradientStyleLinear,
                GradientAngle = 0,
                GradientScale = .5,
                Description = "Linear Yellow Gradient",
            },
            new VMBackground.CMBackgroundOptions()
            {
                UseGradient = true,
                BackColor = new CMColor(187/255.0,221/255.0,1,1),
                GradientStartColor = new CMColor(187/255.0,221/255.0,1,1),
                GradientStopColor = new CMColor(1,1,1,1),
                GradientStyle = CMGradientStyle.kGradientStyleLinear,
                GradientAngle = 0,
                GradientScale = 1,
                Description = "Linear Blue Gradient",
            },
        };

        /// <summary>
        /// Background settings for one preset or for the working selection; the attribute makes
        /// each auto-property raise PropertyChanged, which is the event the panel's handler listens
        /// to.
        /// </summary>
        [AddINotifyPropertyChangedInterface]
        public class CMBackgroundOptions
        {
            public bool UseGradient { get; set; }

            public CMColor BackColor { get; set; }

            public CMColor GradientStartColor { get; set; }

            public CMColor GradientStopColor { get; set; }

            public CMGradientStyle GradientStyle { get; set; }
            
            public double GradientAngle { get; set; }
            
            public double GradientScale { get; set; }
            
            /// <summary>
            /// Shown for presets; CopyColor does not copy it, so SelectedBackground keeps whatever
            /// value it already had.
            /// </summary>
            public String Description { get; set; }

            /// <summary>
            /// Thumbnail from GetPreviewForPreset, filled lazily on activation and never copied to
            /// the working options.
            /// </summary>
            public object Preview
            {
                get;
                set;
            }
        }

        private void OnBackPictureLayoutChanged()
        {
            // The inequality check means that assigning the same layout, as
            // OnActiveSelectionEventHandler does when loading from the plot specs, causes no
            // replot.
            if (Structure.PlotSpecs.BackPictureLayout != BackPictureLayout)
            {
                Structure.PlotSpecs.BackPictureLayout = BackPictureLayout;
                Structure.ReplotAndUpdatePreview();
                ReplotAndUpdatePreview(null);
            }
        }

        #region INotifyPropertyChanged Support

        /// <summary>
        /// Fires for any property of SelectedBackground, so each single edit rebuilds the whole
        /// background and replots.
        /// </summary>
        private void VMBackground_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            UpdateBackground();
            GraphView.CalculateHiliteColor();
        }

        #endregion

        #region Command Support

        /// <summary>
        /// Copies a preset into the working options with the handler detached, then applies the
        /// result once, so a preset click costs one replot instead of seven.
        /// </summary>
        private void OnSelectColorCommand(CMBackgroundOptions color)
        {
            CopyColor(SelectedBackground, color);
            UpdateBackground();
            GraphView.CalculateHiliteColor();
        }

        /// <summary>
        /// Each assignment below fires the handler, so a flip replots twice. After the first
        /// assignment both colours equal the old stop colour, and only after the second are they
        /// swapped. Cloning keeps the two properties from sharing one colour object.
        /// </summary>
        private void OnFlipColorsCommand()
        {
            CMColor startColor = SelectedBackground.GradientStartColor.Clone();
            SelectedBackground.GradientStartColor = SelectedBackground.GradientStopColor.Clone();
            SelectedBackground.GradientStopColor = startColor;
        }

        /// <summary>
        /// Clones the colours so that later edits to the working options do not change the preset.
        /// Detaching first and reattaching afterwards leaves exactly one subscription, because
        /// removing a handler that is not attached does nothing; this also holds on the first call
        /// from the constructor.
        /// </summary>
        private void CopyColor(CMBackgroundOptions destiny, CMBackgroundOptions source)
        {
            ((destiny as INotifyPropertyChanged)).PropertyChanged -= VMBackground_PropertyChanged;
            destiny.UseGradient = source.UseGradient;
            destiny.BackColor = source.BackColor.Clone();
            destiny.GradientStartColor = source.GradientStartColor.Clone();
            destiny.GradientStopColor = source.GradientStopColor.Clone();
            destiny.GradientStyle = source.GradientStyle;
            destiny.GradientAngle = source.GradientAngle;
            destiny.GradientScale = source.GradientScale;
            ((destiny as INotifyPropertyChanged)).PropertyChanged += VMBackground_PropertyChanged;
        }

        /// <summary>
        /// Runs when the panel becomes active. It renders thumbnails for presets that have none,
        /// then loads the working options from the current plot specs with the handler detached, so
        /// reading the values does not write them back and replot.
        /// </summary>
        protected override void OnActiveSelectionEventHandler()
        {
            foreach (CMBackgroundOptions background in BackgroundPresets.Where(b => b.Preview == null))
            {
                background.Preview = GetPreviewForPreset(background);
            }

            ((SelectedBackground as INotifyPropertyChanged)).PropertyChanged -= VMBackground_PropertyChanged;
            CMPlotSpecs plotSpecs = Structure.PlotSpecs;
            SelectedBackground.BackColor = plotSpecs.BackColor;
            SelectedBackground.UseGradient = plotSpecs.UseBackGradient;
            SelectedBackground.GradientStartColor = plotSpecs.BackGradient.StartColor.Clone();
            SelectedBackground.GradientStopColor = plotSpecs.BackGradient.StopColor.Clone();
            SelectedBackground.GradientScale = plotSpecs.BackGradient.Scale;
            SelectedBackground.GradientAngle = plotSpecs.BackGradient.Angle;
            SelectedBackground.GradientStyle = plotSpecs.BackGradient.Style;
            // BackPicture and BackPictureLayout belong to the panel, not to SelectedBackground, so
            // the detached handler does not cover them; the layout setter triggers
            // OnBackPictureLayoutChanged, which finds the value unchanged.
            BackPicture = plotSpecs.BackPicture;
            BackPictureLayout = plotSpecs.BackPictureLayout;
            ((SelectedBackground as INotifyPropertyChanged)).PropertyChanged += VMBackground_PropertyChanged;
            GraphView.CalculateHiliteColor();
        }

        private void UpdateBackground()
        {
            // Without a structure, nothing is written or replotted.
            if (Structure != null)
            {
                Structure.PlotSpecs.BackColor = SelectedBackground.BackColor;
                Structure.PlotSpecs.UseBackGradient = SelectedBackground.UseGradient;
                // A new gradient object is built from the five gradient fields on every call,
                // rather than the existing one being edited.
                Structure.PlotSpecs.BackGradient = new CMGradient(SelectedBackground.GradientStartColor,
                                                                 SelectedBackground.GradientStopColor,
                                                                 SelectedBackground.GradientScale,
                                                                 SelectedBackground.GradientAngle,
                                                                 SelectedBackground.GradientStyle);
                Structure.ReplotAndUpdatePreview();
                ReplotAndUpdatePreview(null);
            }
        }

        private Object GetPreviewForPreset(CMBackgroundOptions background)
        {
            // A fresh plot specs object keeps thumbnail rendering from touching the current
            // structure's settings.
            CMPlotSpecs plotSpecs = new CMPlotSpecs();
            plotSpecs.UseBackGradient = background.UseGradient;
            plotSpecs.BackColor = background.BackColor;
            plotSpecs.BackGradient = new CMGradient(background.GradientStartColor,
                                                       background.GradientStopColor,
                                                       background.GradientScale,
                                                       background.GradientAngle,
                                                       background.GradientStyle);
            // Thumbnail size is 39 wide by 30 high.
            return PreviewGraphicsEngine.ImageForBackground(plotSpecs, new System.Drawing.Size(39, 30));
        }

        private void OnLoadBackPictureCommand()
        {

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            // The filter text is a description and a pattern list separated by a pipe; FilterIndex
            // counts from 1, so it selects that single entry.
            dlg.Filter = "Image File (*.bmp;*.gif;*.jpg;*.jpeg;*.png;*.tiff)|*.bmp;*.gif;*.jpg;*.jpeg;*.png;*.tiff";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no selection.
            if (dlg.ShowDialog() == true)
            {
                LoadBackgroundPicture(dlg.FileName);
            }
        }

        private void OnClearBackPictureCommand()
        {
            // Clears both the plot specs and the bound property in one chained assignment;
            // Structure must be non-null when this runs.
            BackPicture = Structure.PlotSpecs.BackPicture = null;
            Structure.ReplotAndUpdatePreview();
            ReplotAndUpdatePreview(null);
            GraphView.CalculateHiliteColor();
        }

        #endregion
    }
}
