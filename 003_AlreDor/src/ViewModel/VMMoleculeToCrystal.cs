/*
 * Runs the packing explorer: a WPF view model that takes a source molecule and previews the
 * crystal made by packing it with a chosen space group, cell, orientation, centroid position and
 * range. Bound property setters call change handlers. Unless the Updating guard is set, those
 * handlers validate the space group, constrain the cell, rotate the molecule, or call
 * UpdatePreview. UpdatePreview only signals a shared handle. A background thread then rebuilds the
 * crystal and hands it to the UI thread, where RespondToCrystalRebuilt swaps it into the graph
 * view and keeps the current viewing direction. Init must run before previews are produced. End or
 * the apply command signals the thread to stop, and apply then passes the shown crystal to
 * CopyCrystalToMainWindowCallback.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using System.Timers;

using AlreDor.Model;
using AlreDor.Utils;
using AlreDor.Services;

using CMUtils;

using CommonServiceLocator;
using Prism.Commands;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Windows.Threading;
using System.Globalization;

using MelteVan;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// Raises INotifyPropertyChanged by hand. Every setter compares the old and new values first,
    /// so assigning an equal value raises no event and runs no change handler.
    /// </summary>
    public class VMMoleculeToCrystal : INotifyPropertyChanged
    {
        #region Initialisation

        /// <summary>
        /// Sets every default while Updating is true, so handlers reached through the setters
        /// return early. Only after the graph view, browser and rotator exist does it clear the
        /// flag and validate the space group explicitly.
        /// </summary>
        public VMMoleculeToCrystal()
        {
            // The service locator is only queried at run time. In the designer NavigationService
            // stays null, and the help command reads it only when executed.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                NavigationService = ServiceLocator.Current.GetInstance<INavigationService>();
            }

            HelpCommand = new DelegateCommand(() => NavigationService.ShowHelp(CMHelpUtils.OpenHelpPage("PackingExplorer.html")));
            ApplyCommand = new DelegateCommand(OnApplyCommand);
            SpacegroupBrowserCommand = new DelegateCommand(() =>
            {
            });
            ZoomInCommand = new DelegateCommand(OnZoomInCommand);
            ZoomOutCommand = new DelegateCommand(OnZoomOutCommand);
            AutoScaleCommand = new DelegateCommand(OnAutoScaleCommand);
            SpinCommand = new DelegateCommand(OnSpinCommand);

            // Guards the cell, symbol and angle assignments below, whose handlers would otherwise
            // try to validate or request previews before GraphView and SpacegroupBrowser exist.
            Updating = true;

            Title = "Packing Explorer";

            // Init replaces these with the molecule's extents. CellParameterChanged compares A, B
            // and C against them.
            MaxDepth = MaxHeight = MaxWidth = 10.0;
            C = B = A = 10.0;
            Gamma = Beta = Alpha = 90.0;

            // Both symbols start equal. Their change handlers do nothing here because Updating is
            // set.
            EditingSpacegroupSymbol = SpacegroupSymbol = "P 1";
            OriginChoice = OriginChoice.Default;
            CellChoice = CMSpaceGroups.CellChoiceNone;
            IsValidSpacegroup = true;
            SourceMolecule = null;

            ShowPreview = true;
            AutoRotate = false;

            RangeMin = new CMVector(0.0, 0.0, 0.0);
            // The same bounds OnCell222Command sets, so the preview first covers the 2 x 2 x 2
            // range.
            RangeMax = new CMVector(1.9999, 1.9999, 1.9999);
            SaveOriMat = new CMMatrix();

            // Rotate
            ThetaZ = ThetaY = ThetaX = 0.0;
            // The saved angles record the rotation already applied to SourceMolecule.
            // MoleculeRotated rotates only by the difference from them.
            SaveThetaZ = SaveThetaY = SaveThetaX = 0.0;

            // Centroid Position
            CentroidZ = CentroidY = CentroidX = 0.5;

            // Unlock all cell parameters
            ConstrainCellParameters = true;
            // Every parameter starts editable. ValidateSpacegroupAndUpdate then clears the flags
            // the space group fixes, because ConstrainCellParameters is true.
            HasUniqueAParameter = true;
            HasUniqueBParameter = true;
            HasUniqueCParameter = true;
            HasUniqueAlphaParameter = true;
            HasUniqueBetaParameter = true;
            HasUniqueGammaParameter = true;

            // Must come before the view defaults below. Their handlers search ViewToolbarItem's
            // menu for the item whose label they rewrite.
            BuildToolbar();

            // Set defaults
            ShowUnitCell = true;
            // GraphView is still null here, so OnShowAxesChanged and OnShowUnitCellChanged only
            // relabel menu items. ShowGrid keeps its default false, so its handler does not run at
            // all.
            ShowAxes = true;
            ShowGrid = false;

            // Set up view models for graph and space group browser
            GraphView = new VMMoleculeToCrystalGraphView(this);
            SpacegroupBrowser = new VMSpacegroupBrowser();
            VMRotator = new VMRotator(GraphView);
            VMViewDirection = new VMSymmetryExplorerViewDirection(OnSetViewDirectionCommand);

            Updating = false;           // We update explicitly in this function

            // Parse the spacegroup
            ValidateSpacegroupAndUpdate(SpacegroupSymbol, false);

            ((INotifyPropertyChanged)SpacegroupBrowser).PropertyChanged += SpacegroupInSpacegroupBrowserChanged;
        }

        /// <summary>
        /// Takes a non-null molecule, starts the preview thread, and sizes the cell at twice the
        /// molecule's extent on each axis, with 2.0 as the least edge. For extents (3.2, 0.6, 1.5),
        /// A = 6.4, B = 2.0 (1.2 raised to the minimum) and C = 3.0, while MaxWidth, MaxHeight and
        /// MaxDepth keep 3.2, 0.6 and 1.5.
        /// </summary>
        public void Init(CMMolecule sourceMolecule)
        {
            InitPreviewThread();

            // Without the guard each of A, B and C would run CellParameterChanged separately.
            Updating = true;

            SourceMolecule = sourceMolecule;
            Title = string.Format(CultureInfo.InvariantCulture, "Packing Explorer: {0}", SourceMolecule.Name);

            CMVector molecularDims = sourceMolecule.Dimensions();

            double a = 2.0 * molecularDims.X;
            if (a < 2.0)
                a = 2.0;

            double b = 2.0 * molecularDims.Y;
            if (b < 2.0)
                b = 2.0;

            double h = 2.0 * molecularDims.Z;
            if (h < 2.0)
                h = 2.0;

            // The raw extents, not doubled. A cell built above therefore starts larger than the
            // molecule on every axis with a positive extent, which is one of the conditions for
            // the in-place update path in CellParameterChanged.
            MaxWidth = molecularDims.X;
            MaxHeight = molecularDims.Y;
            MaxDepth = molecularDims.Z;

            A = a;
            B = b;
            C = h;

            Updating = false;
            
            // Zeroes the rotation angles and requests the first preview.
            LoadNewCrystal();
        }
        
        /// <summary>
        /// Stops auto-rotation through the same GraphView.AutoRotate(null) call the spin command
        /// uses, but only when the view reports it is rotating. It then signals the preview thread
        /// to leave its loop; it does not wait for it.
        /// </summary>
        public void End()
        {
            if (GraphView.IsAutoRotating) GraphView.AutoRotate(null);
            PreviewThreadTermHandle.Set();
        }

        /// <summary>
        /// Adds the increments to the current angles and wraps each result once into the 0 to 360
        /// range. For example, 350 + 20 gives 10 and 5 - 10 gives 355. A result of exactly 360
        /// stays 360 because the test is strictly greater. The molecule itself is rotated by the
        /// raw increments.
        /// </summary>
        public void RotateMolecule(double rX, double rY, double rZ)
        {
            // While set, the Theta setters below skip MoleculeRotated, which would otherwise
            // rotate the molecule a second time by the same difference.
            Updating = true;

            double newthetaX = ThetaX + rX; if (newthetaX > 360) newthetaX -= 360; else if (newthetaX < 0) newthetaX += 360;
            double newthetaY = ThetaY + rY; if (newthetaY > 360) newthetaY -= 360; else if (newthetaY < 0) newthetaY += 360;
            double newthetaZ = ThetaZ + rZ; if (newthetaZ > 360) newthetaZ -= 360; else if (newthetaZ < 0) newthetaZ += 360;

            ThetaX = newthetaX; ThetaY = newthetaY; ThetaZ = newthetaZ;
            // The saved angles now match the displayed ones, so a later edit in MoleculeRotated
            // rotates only by its own change.
            SaveThetaX = ThetaX; SaveThetaY = ThetaY; SaveThetaZ = ThetaZ;

            SourceMolecule.Rotate((float)rX, (float)rY, (float)rZ);

            UpdatePreview();
            Updating = false;
        }
        #endregion//Initialisation

        #region Spacegroup browser event handling

        /// <summary>
        /// Acts only when the browser's SpacegroupSelected property changes. The property name is
        /// resolved through StaticReflection instead of a literal string.
        /// </summary>
        private void SpacegroupInSpacegroupBrowserChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == StaticReflection.GetMemberName<VMSpacegroupBrowser>(SpacegroupBrowser, s => s.SpacegroupSelected))
            {
                // This is a workaround for some kind of binding problem. We get null crystalSystemSelected
                // when first loading the VMMoleculeToCrystal class
                if (SpacegroupBrowser.SpacegroupSelected == null)
                    return;

                // Suppresses OnSpacegroupSymbolChanged while the symbol and origin are copied in.
                // The validation below then runs with update true, so the converted symbol is
                // written back, and with updateBrowser false, so the browser is not searched again
                // for its own selection.
                Updating = true;

                // The following updates symmetry box, and applies symmetry
                SpacegroupSymbol = SpacegroupBrowser.SpacegroupString;
                // The browser reports the origin as a number, and EnumConverter maps it onto
                // OriginChoice.
                OriginChoice = EnumConverter<OriginChoice>.ToEnum(SpacegroupBrowser.OriginChoiceNumber);
                Updating = false;
                ValidateSpacegroupAndUpdate(SpacegroupSymbol, true, false);

                if (ShowPreview)
                    UpdatePreview();
            }
        }
        #endregion

        /// <summary>
        /// Requests a preview for any property change of the sender, whatever the property name.
        /// </summary>
        private void VMSymmetryExplorer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdatePreview();
        }

        #region Property Update handlers

        /// <summary>
        /// Validates the text as it is typed. Because update is false, SpacegroupSymbol is not
        /// changed, so the preview this requests is still built from SpacegroupSymbol.
        /// </summary>
        private void OnEditingSpacegroupSymbolChanged()
        {
            if (!Updating)
            {
                ValidateSpacegroupAndUpdate(EditingSpacegroupSymbol, false);

                if (ShowPreview)
                    UpdatePreview();
            }
        }

        /// <summary>
        /// Runs when the committed symbol is set from outside. Writes made by
        /// ValidateSpacegroupAndUpdate itself happen with Updating set and stop here.
        /// </summary>
        private void OnSpacegroupSymbolChanged()
        {
            if (!Updating)
            {
                ValidateSpacegroupAndUpdate(SpacegroupSymbol, false);

                if (ShowPreview)
                    UpdatePreview();
            }
        }

        /// <summary>
        /// Called both by each coordinate setter and by the CentroidPosition setter. Repeated
        /// requests collapse into one rebuild, because UpdatePreview only sets a handle.
        /// </summary>
        private void OnCentroidPositionChanged()
        {
            if (!Updating && ShowPreview)
            {
                UpdatePreview();
            }
        }

        private void OnAChanged()
        {
            CellParameterChanged();
        }

        private void OnBChanged()
        {
            CellParameterChanged();
        }

        private void OnCChanged()
        {
            CellParameterChanged();
        }

        private void OnAlphaChanged()
        {
            CellParameterChanged();
        }

        private void OnBetaChanged()
        {
            CellParameterChanged();
        }

        private void OnGammaChanged()
        {
            CellParameterChanged();
        }

        /// <summary>
        /// Chooses between two paths. When the centroid is exactly (0.5, 0.5, 0.5), the symbol is
        /// exactly "P 1", and every edge exceeds the molecule's extent, the displayed crystal is
        /// edited in place. Otherwise the cell is constrained and a full rebuild is requested. With
        /// extents 3.2 x 0.6 x 1.5, setting A from 6.4 to 5.0 stays in place, while 3.0 forces a
        /// rebuild.
        /// </summary>
        private void CellParameterChanged()
        {
            if (!Updating && ShowPreview)
            {
                // The comparison is ordinal and exact, so a symbol typed as "P1" takes the rebuild
                // path.
                if (CentroidPosition == CMCentroidPosition.kCentroidPositionCentre &&
                    SpacegroupSymbol.Equals("P 1") &&
                    A > MaxWidth && B > MaxHeight && C > MaxDepth)
                {
                    UpdateCellParametersForExistingCrystal();
                }
                else
                {
                    // Constrained values are written back through the cell setters with Updating
                    // false, so they can re-enter this method. Each pass ends in UpdatePreview,
                    // and those requests coalesce on the preview handle.
                    if (ConstrainCellParameters)
                    {
                        if (!string.IsNullOrEmpty(SpacegroupSymbol))
                        {
                            // The symbol is passed through StringUtils.ToUTF8 with true, the same
                            // conversion ValidateSpacegroupAndUpdate applies before its own
                            // lookups.
                            ConstrainCellParametersWithSpacegroupChars(StringUtils.ToUTF8(SpacegroupSymbol, true));
                        }
                    }

                    UpdatePreview();
                }
            }
        }

        private void OnThetaXChanged()
        {
            MoleculeRotated();
        }

        private void OnThetaYChanged()
        {
            MoleculeRotated();
        }

        private void OnThetaZChanged()
        {
            MoleculeRotated();
        }

        /// <summary>
        /// Applies only the change since the last applied angles. With SaveThetaX at 10 and ThetaX
        /// set to 25, the molecule is rotated by 15 about X and SaveThetaX becomes 25. Zero
        /// differences skip both the rotation and the preview.
        /// </summary>
        private void MoleculeRotated()
        {
            if (!Updating)
            {
                double diffX = ThetaX - SaveThetaX;
                double diffY = ThetaY - SaveThetaY;
                double diffZ = ThetaZ - SaveThetaZ;

                if (diffX != 0.0 || diffY != 0.0 || diffZ != 0.0)
                {
                    SourceMolecule.Rotate((float)diffX, (float)diffY, (float)diffZ);
                    SaveThetaX = ThetaX; SaveThetaY = ThetaY; SaveThetaZ = ThetaZ;
                    UpdatePreview();
                }
            }
        }

        /// <summary>
        /// The GraphView check skips the constructor's first call, which happens before the graph
        /// view exists. Afterwards the unit-cell frame of the displayed crystal is toggled and the
        /// plot is redimensioned before it is drawn.
        /// </summary>
        private void OnShowUnitCellChanged()
        {
            OnViewItemChanged("Unit Cell", ShowUnitCell);

            if (GraphView != null)
            {
                CurrentCrystal.CellFrame.Show = ShowUnitCell;
                CurrentCrystal.RedimensionPlot();
                GraphView.Draw(false);
            }
        }

        private void OnShowGridChanged()
        {
            OnViewItemChanged("Grid", ShowGrid);

            if (GraphView != null)
            {
                GraphView.PrimarySelection.PlotSpecs.ShowGrid = ShowGrid;
                GraphView.Draw(false);
            }
        }

        private void OnShowAxesChanged()
        {
            OnViewItemChanged("Axes", ShowAxes);

            if (GraphView != null)
            {
                GraphView.PrimarySelection.Axes.Show = ShowAxes;
                GraphView.Draw(false);
            }
        }

        /// <summary>
        /// Finds the first menu option whose label contains the given text, so "Grid" matches both
        /// "Show Grid" and "Hide Grid". The label then names the action a click would take: with
        /// ShowGrid true it reads "Hide Grid".
        /// </summary>
        private void OnViewItemChanged(string text, bool value)
        {
            var menuItem = ViewToolbarItem.ContextMenuItems.FirstOrDefault(
                i => i is CMToolbarMenuOption && (i as CMToolbarMenuOption).Text.Contains(text)) as CMToolbarMenuOption;

            if (menuItem != null)
                menuItem.Text = value ? "Hide " + text : "Show " + text;
        }
        #endregion

        #region Toolbar
        /// <summary>
        /// The image root and prefix are static on CMToolbarItem, so they are set before any item
        /// is created. The initial View labels match the defaults the constructor sets later: unit
        /// cell and axes shown, grid hidden.
        /// </summary>
        private void BuildToolbar()
        {
            Toolbar = new CMToolbar();
            CMToolbarItem.ImageRoot = "/AlreDor;component";
            CMToolbarItem.ImagePrefix = "CM";

            // The ShowPreview setter has no change handler, so toggling it requests nothing. The
            // next edit that reaches UpdatePreview produces the rebuild.
            Toolbar.AddItem(new CMToolbarItem() { Text = "Preview", ImagePath = "Sidebar View Menu", Alignment = HorizontalAlignment.Left, ExecuteCommand = new DelegateCommand(() => ShowPreview = !ShowPreview) });

            ViewToolbarItem = new CMToolbarContextualItem() { Text = "View", ImagePath = "UnitCell", Alignment = HorizontalAlignment.Left };
            ViewToolbarItem.AddItem("Hide Unit Cell", new DelegateCommand(() => ShowUnitCell = !ShowUnitCell));
            ViewToolbarItem.AddItem("Show Grid", new DelegateCommand(() => ShowGrid = !ShowGrid));
            ViewToolbarItem.AddItem("Hide Axes", new DelegateCommand(() => ShowAxes = !ShowAxes));
			Toolbar.AddItem(ViewToolbarItem);

            var rangeOptionItem = new CMToolbarContextualItem() { Text = "Range", ImagePath = "Range" };
            // Each range option only replaces RangeMin and RangeMax and requests a preview.
            // RebuildCrystal reads the bounds on the preview thread.
            rangeOptionItem.AddItem("1 x 1 x 1", new DelegateCommand(OnCell111Command));
            rangeOptionItem.AddItem("1 x 1 x 1 (Expanded)", new DelegateCommand(OnCell111ExpandedCommand));
            rangeOptionItem.AddSeparator();
            rangeOptionItem.AddItem("2 x 2 x 2", new DelegateCommand(OnCell222Command));
            rangeOptionItem.AddItem("2 x 2 x 2 (Expanded)", new DelegateCommand(OnCell222ExpandedCommand));
            rangeOptionItem.AddSeparator();
            rangeOptionItem.AddItem("3 x 3 x 3", new DelegateCommand(OnCell333Command));
            rangeOptionItem.AddItem("3 x 3 x 3 (Expanded)", new DelegateCommand(OnCell333ExpandedCommand));
            Toolbar.AddItem(rangeOptionItem);

            // Orientation menu button
            Toolbar.AddItem(new CMToolbarOrientationItemMoleculeToCrystal(SpinCommand));

            // Flips the graph view's molecule-rotation mode directly; nothing in this view model
            // observes it.
            Toolbar.AddItem(new CMToolbarRotateMoleculeItem() { ExecuteCommand = new DelegateCommand(() => GraphView.RotateMolecule = !GraphView.RotateMolecule) });

            // Zoom group
            Toolbar.AddItem(new CMToolbarItem() { Text = "AutoScale", ExecuteCommand = AutoScaleCommand, Alignment = HorizontalAlignment.Right });
            Toolbar.AddItem(new CMToolbarDoubleItem() { Text = "Zoom", ImagePath = "ZoomOut", ExecuteCommand = ZoomOutCommand, Alignment = HorizontalAlignment.Right, Item1 = new CMToolbarItem() { Text = "Zoom", ImagePath = "ZoomIn", ExecuteCommand = ZoomInCommand } });

            // Commit toolbar
            Toolbar.CommitDefaultToolbar();
        }
        #endregion

        #region Preview generation
        /// <summary>
        /// Zeroes both the displayed and saved angles, and asks for a preview only when previews
        /// are shown.
        /// </summary>
        private void LoadNewCrystal()
        {
            ThetaX = ThetaY = ThetaZ = 0.0;
            SaveThetaX = SaveThetaY = SaveThetaZ = 0.0;

            if (ShowPreview)
            {
                UpdatePreview();
            }
        }

        /// <summary>
        /// Runs on the preview thread and reads the cell, centroid, symbol, origin choice and range
        /// as they are at the moment of the call. The model type is kept from the crystal already
        /// displayed, or taken from the molecule for the first build.
        /// </summary>
        private CMCrystal RebuildCrystal()
        {
            // CMCrystal receives the six cell parameters in the order A, B, C, Alpha, Beta, Gamma.
            // The centroid coordinates become the crystal origin.
            double[] cellParameters = new double[6] { A, B, C, Alpha, Beta, Gamma };
            CMVector crystalOrigin = new CMVector(CentroidX, CentroidY, CentroidZ);
            CMModelType modelType = CMModelType.kModelTypeBallAndStick;

            var currentCrystal = GraphView.PrimarySelection as CMCrystal;
            if (currentCrystal != null)
            {
                modelType = currentCrystal.ModelType;
            }
            else
            {
                modelType = SourceMolecule.ModelType;
            }

            CMCrystal newCrystal = new CMCrystal(SourceMolecule, cellParameters, SpacegroupSymbol, (int)OriginChoice, crystalOrigin, RangeMin, RangeMax);
            newCrystal.Name = $"{SourceMolecule.Name} crystal";
            newCrystal.ModelType = modelType;
            newCrystal.Visible = true;

            // When a crystal is already displayed, RespondToCrystalRebuilt replaces the whole
            // PlotSpecs with a clone of that crystal's, so this scale survives only on the first
            // preview.
            newCrystal.PlotSpecs.Scale = 0.0;

            return newCrystal;
        }

        /// <summary>
        /// Does no work on the caller's thread. It sets a manual-reset handle that stays signalled
        /// until the preview thread picks it up, and requests made while previews are hidden are
        /// dropped.
        /// </summary>
        private void UpdatePreview()
        {
            if (!ShowPreview)
                return;

            PreviewRequestedHandle.Set();
        }

        /// <summary>
        /// Runs on the UI thread through the dispatcher. The first crystal is viewed down (0, 0,
        /// -1) with (0, 1, 0) vertical. Later crystals inherit the previous crystal's scale,
        /// viewing direction and vertical lattice direction, and the old crystal is removed from
        /// the graph view before the new one is added.
        /// </summary>
        private void RespondToCrystalRebuilt(CMCrystal crystal)
        {
            CMVector viewDn = new CMVector(0, 0, -1);
            CMVector vertDn = new CMVector(0, 1, 0);

            if (GraphView.PrimarySelection != null)
            {
                CMCrystal current = GraphView.PrimarySelection as CMCrystal;

                // Preserve scale from existing crystal
                crystal.PlotSpecs = current.PlotSpecs.Clone();

                viewDn = current.ViewDn.Clone();
                // The vertical is taken as a lattice vector, so the same crystal direction stays
                // upright even when the new cell has different parameters.
                vertDn = current.VerticalDirectionAsLatticeVector();

                // Remove the primary selection
                GraphView.RemoveStructure(current);
            }

            CMMatrix directTensor = crystal.DirectMetricTensor;
            // Built from the new crystal's metric tensor, so the preserved viewing direction is
            // re-expressed for the new cell.
            CMMatrix ori = CMMatrixMath.OrientationMatrixWithVertical(directTensor, viewDn, vertDn);
            crystal.ApplyOrientationMatrix(ori);

            // A clone is stored, which UpdateCellParametersForExistingCrystal later replaces when
            // it edits this crystal in place.
            SaveOriMat = crystal.OriMat.Clone();
            
            GraphView.AddStructure(crystal);
            // Sets both the view model's bindable selection and the graph view's, so
            // CurrentCrystal now returns this crystal.
            PrimarySelection = GraphView.PrimarySelection = crystal;
            crystal.CellFrame.LineColor = GraphView.HiliteColor.Clone();
            crystal.CellFrame.Single = false;
            crystal.Axes.Show = true;

            if (ShowPreview)
            {
                GraphView.Draw(false);
            }
        }
        #endregion Preview generation

        #region Generate preview thread
        /// <summary>
        /// The flag and both handles are static. They are reset before the thread starts; otherwise
        /// a termination handle left set by End or Apply would make the new thread exit on its
        /// first wait.
        /// </summary>
        private void InitPreviewThread()
        {
            ClosePreviewThread = false;
            PreviewRequestedHandle.Reset();
            PreviewThreadTermHandle.Reset();

            PreviewThread = new Thread(() => PreviewGeneration(this))
            {
                Name = "PreviewThread",
                IsBackground = true
            };

            // The thread runs in a single-threaded apartment and is marked as a background thread,
            // so it does not keep the process alive.
            PreviewThread.SetApartmentState(ApartmentState.STA);
            PreviewThread.Start();
        }

        /// <summary>
        /// Waits on the request and termination handles. When both are set, WaitAny returns the
        /// lower index, so a pending preview is built once before termination is seen on the next
        /// pass.
        /// </summary>
        private static void PreviewGeneration(VMMoleculeToCrystal viewModel)
        {
            try
            {
                do
                {
                    int signalled = EventWaitHandle.WaitAny(new WaitHandle[] { PreviewRequestedHandle, PreviewThreadTermHandle });
                    if (signalled == 0)
                    {
                        // Reset before rebuilding, so a request made during the rebuild leaves the
                        // handle set and causes one more pass.
                        PreviewRequestedHandle.Reset();
                        // Generations is only a counter shown in the debug log.
                        Logger.Instance.DebugFormat("Generating preview {0}", Generations++);
                        CMCrystal crystal = viewModel.RebuildCrystal();

                        // Back on main UI thread.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => viewModel.RespondToCrystalRebuilt(crystal)));
                    }
                    else if (signalled == 1)
                    {
                        ClosePreviewThread = true;
                        break;
                    }

                } while (!ClosePreviewThread);
            }
            catch (Exception ex)
            {
                // After any exception the loop is not re-entered, so no further previews are built
                // until InitPreviewThread starts a new thread.
                Logger.Instance.ErrorFormat("Error in generating preview thread: {0}", ex.ToString());
            }
        }
        #endregion Generate preview thread

        #region Property update handling helpers

        /// <summary>
        /// Holds Updating for the whole call, so the symbol, origin and cell writes it makes do not
        /// start further validation or previews. An empty symbol skips every lookup, leaves the
        /// default information text and marks the group invalid, but the cell constraints still
        /// run.
        /// </summary>
        private void ValidateSpacegroupAndUpdate(string spacegroupSymbol, bool update, bool updateBrowser = true)
        {
            Updating = true;

            string info = "Symbol not recognized";
            bool valid = false;

            CellChoice = CMSpaceGroups.CellChoiceNone;

            if (spacegroupSymbol.Length > 0)
            {
                int crystalSystem = 0;
                int originChoice = (int)OriginChoice;

                string symbol = StringUtils.ToUTF8(spacegroupSymbol, true);
                // Both the symbol and the origin choice are passed by reference. Their converted
                // values are used from here on, and the origin is written back to OriginChoice.
                valid = CMSpaceGroups.ConvertSpacegroupSymbol(ref symbol, ref originChoice);
                if (valid)
                {
                    OriginChoice = EnumConverter<OriginChoice>.ToEnum(originChoice);
                    // The current angles and origin go in, and a crystal-system code comes back.
                    // For symbols starting with 'R', code 6 selects the rhombohedral cell choice
                    // and code 5 the hexagonal one; any other code leaves no cell choice.
                    if (CMSpaceGroups.CheckSymmetry(ref symbol, originChoice, Alpha, Beta, Gamma, ref crystalSystem))
                    {
                        if (symbol[0] == 'R')
                        {
                            if (crystalSystem == 6)
                            {
                                CellChoice = CMSpaceGroups.CellChoiceRhombohedral;
                            }
                            else if (crystalSystem == 5)
                            {
                                CellChoice = CMSpaceGroups.CellChoiceHexagonal;
                            }
                        }

                        int spacegroupIndex = 0;
                        // The index found here depends on the cell choice chosen above. It selects
                        // the entry whose number, cell-choice description and count of general
                        // equivalent positions are joined into the information text.
                        if (CMSpaceGroups.GetSpacegroupIndex(symbol, originChoice, CellChoice, ref spacegroupIndex))
                        {
                            info = string.Format(CultureInfo.InvariantCulture, "{0} space group (No. {1}): ",
                                                    CMSpaceGroups.CrystalSystemNameWithIndex(crystalSystem),
                                                    CMSpaceGroups.Spacegroups[spacegroupIndex].num);

                            string descr = "";
                            if (CMSpaceGroups.GetCellChoiceDescription(CMSpaceGroups.Spacegroups[spacegroupIndex].cellChoice, ref descr))
                            {
                                info += ": " + descr;
                            }
                            
                            info += string.Format(CultureInfo.InvariantCulture, "{0} general equivalent positions.", CMSpaceGroups.Spacegroups[spacegroupIndex].numGEPs);

                            if (update)
                            {
                                // The SpacegroupSymbol setter runs OnSpacegroupSymbolChanged,
                                // which stops at the Updating check, so this does not recurse.
                                SpacegroupSymbol = StringUtils.FromUTF8(symbol);
                            }

                            if (updateBrowser)
                                SpacegroupBrowser.FindSpacegroup(spacegroupSymbol, (int)OriginChoice, CellChoice, null);
                        }
                    }
                }
            }

            SpacegroupInformation = info;
            IsValidSpacegroup = valid;

            if (ConstrainCellParameters)
            {
                // Runs whether or not the symbol was recognised, using the symbol as passed in.
                ConstrainCellParametersWithSpacegroupChars(spacegroupSymbol);
            }

            Updating = false;
        }

        /// <summary>
        /// Sets up starting angles for the cell choice, then lets GetCellConstraints adjust all six
        /// values and clear the flag of each parameter fixed by the group. A hexagonal cell starts
        /// from 90, 90 and 120 degrees. A rhombohedral cell copies Alpha into all three angles, so
        /// Alpha 75 gives 75, 75 and 75.
        /// </summary>
        private void ConstrainCellParametersWithSpacegroupChars(string spgr)
        {
            bool[] unlockedFlags = new bool[] { true, true, true, true, true, true };
            double a = A, b = B, c = C, alpha, beta, gamma;

            if (CellChoice == CMSpaceGroups.CellChoiceHexagonal)
            {
                alpha = 90.0; beta = 90.0; gamma = 120.0;
            }
            else if (CellChoice == CMSpaceGroups.CellChoiceRhombohedral)
            {
                alpha = beta = gamma = Alpha;
            }
            else
            {
                alpha = Alpha; beta = Beta; gamma = Gamma;
            }

            // Every flag is made true again first, so a parameter locked by the previous group
            // becomes editable unless this group locks it as well.
            HasUniqueAParameter = true;
            HasUniqueBParameter = true;
            HasUniqueCParameter = true;
            HasUniqueAlphaParameter = true;
            HasUniqueBetaParameter = true;
            HasUniqueGammaParameter = true;

            CMSpaceGroups.GetCellConstraints(spgr, ref a, ref b, ref c, ref alpha, ref beta, ref gamma, unlockedFlags);

            // The results are written through the setters. Whether their change handlers act
            // depends on the caller's Updating state.
            A = a; B = b; C = c; Alpha = alpha; Beta = beta; Gamma = gamma;
            if (!unlockedFlags[0]) HasUniqueAParameter = false;
            if (!unlockedFlags[1]) HasUniqueBParameter = false;
            if (!unlockedFlags[2]) HasUniqueCParameter = false;
            if (!unlockedFlags[3]) HasUniqueAlphaParameter = false;
            if (!unlockedFlags[4]) HasUniqueBetaParameter = false;
            if (!unlockedFlags[5]) HasUniqueGammaParameter = false;
        }
        #endregion Helper functions

        #region Commands
        /// <summary>
        /// Multiplies the scale by 1.05. Zooming out divides by the same factor, so in then out
        /// returns to the start: 2.0 goes to 2.1 and back to 2.0.
        /// </summary>
        private void OnZoomInCommand()
        {
            CMPlotSpecs plotSpecs = GraphView.PlotSpecs;

            if (plotSpecs != null)
            {
                plotSpecs.Scale *= 1.0f + CMMoleculeToCrystalScaleIncrement;
                GraphView.Draw(false);
            }
        }

        private void OnZoomOutCommand()
        {
            CMPlotSpecs plotSpecs = GraphView.PlotSpecs;

            if (plotSpecs != null)
            {
                plotSpecs.Scale /= 1.0f + CMMoleculeToCrystalScaleIncrement;
                GraphView.Draw(false);
            }
        }

        /// <summary>
        /// Flips the bindable flag and toggles the graph view's rotation in the same step, keeping
        /// the two in step.
        /// </summary>
        private void OnSpinCommand()
        {
            AutoRotate = !AutoRotate;
            GraphView.AutoRotate(null);
        }

        private void OnAutoScaleCommand()
        {
            GraphView.ResetScaleToFitContent();
            GraphView.Draw(false);
        }

        /// <summary>
        /// Callback for the view-direction panel. With normalPlane true, the vector's H, K and L
        /// are read as Miller indices of a plane and converted through the metric tensor into the
        /// lattice vector along its normal.
        /// </summary>
        private void OnSetViewDirectionCommand(CMVector viewDn, CMVector vertDn, bool normalPlane)
        {
            if (normalPlane)
            {
                SetViewDirectionWithPlaneNormal(viewDn, vertDn);
            }
            else
            {
                SetViewDirectionWithLatticeVector(viewDn, vertDn);
            }
        }

        private void SetViewDirectionWithPlaneNormal(CMVector normDn, CMVector vertDn)
        {
            // normDn to Miller indices
            CMMatrix tensor = CurrentCrystal.DirectMetricTensor;
            CMVector latticeVector = CMVectorMath.LatticeVectorFromHKL(normDn.H, normDn.K, normDn.L, tensor);
            SetViewDirectionWithLatticeVector(latticeVector, vertDn);
        }

        private void SetViewDirectionWithLatticeVector(CMVector viewDn, CMVector vertDn)
        {
            CurrentCrystal.SetViewDirectionWithLatticeVector(viewDn, vertDn);
            GraphView.Draw(false);
        }

        /// <summary>
        /// Upper bounds of 0.9999, 1.9999 and 2.9999 stop just short of the next whole cell.
        /// </summary>
        private void OnCell111Command()
        {
            RangeMin = new CMVector(0.0, 0.0, 0.0);
            RangeMax = new CMVector(0.9999, 0.9999, 0.9999);
            UpdatePreview();
        }

        private void OnCell111ExpandedCommand()
        {
            // Spans two cell lengths per axis, from -0.5 to 1.5.
            RangeMin = new CMVector(-0.5, -0.5, -0.5);
            RangeMax = new CMVector(1.5, 1.5, 1.5);
            UpdatePreview();
        }

        private void OnCell222Command()
        {
            RangeMin = new CMVector(0.0, 0.0, 0.0);
            RangeMax = new CMVector(1.9999, 1.9999, 1.9999);
            UpdatePreview();
        }

        private void OnCell222ExpandedCommand()
        {
            // Spans three cell lengths per axis, from -1.5 to 1.5.
            RangeMin = new CMVector(-1.5, -1.5, -1.5);
            RangeMax = new CMVector(1.5, 1.5, 1.5);
            UpdatePreview();
        }

        private void OnCell333Command()
        {
            RangeMin = new CMVector(0.0, 0.0, 0.0);
            RangeMax = new CMVector(2.9999, 2.9999, 2.9999);
            UpdatePreview();
        }

        private void OnCell333ExpandedCommand()
        {
            // Spans four cell lengths per axis, from -1.5 to 2.5.
            RangeMin = new CMVector(-1.5, -1.5, -1.5);
            RangeMax = new CMVector(2.5, 2.5, 2.5);
            UpdatePreview();
        }

        /// <summary>
        /// Changes the cell of the displayed crystal without a rebuild. Each site and atom keeps
        /// its Cartesian offset from the centre of the unit cell it lies in. For a cubic cell with
        /// A doubled, m halves x offsets: fractional x 1.3 (offset -0.2 from centre 1.5) becomes
        /// 1.4, and the Cartesian offset is unchanged.
        /// </summary>
        private void UpdateCellParametersForExistingCrystal()
        {
            CMCrystal crystal = GraphView.PrimarySelection as CMCrystal;
            if (crystal == null)
                return;

            CMVector viewDn = crystal.ViewDn;
            CMVector vertDn = crystal.VerticalDirectionAsLatticeVector();

            // Holds the orientation matrix in use before crystal.OriMat is assigned the new one
            // below.
            SaveOriMat = crystal.OriMat;

            crystal.A = A;
            crystal.B = B;
            crystal.C = C;
            crystal.Alpha = Alpha;
            crystal.Beta = Beta;
            crystal.Gamma = Gamma;

            // The metric tensor must be recalculated before the new orientation is derived from
            // it. The reciprocal cell is recalculated for the new parameters too.
            crystal.CalculateMetricTensor();
            crystal.CalculateReciprocalCell();

            CMMatrix mtens = crystal.DirectMetricTensor;
            CMMatrix ori = CMMatrixMath.OrientationMatrixWithVertical(mtens, viewDn, vertDn);
            crystal.OriMat = ori;

            CMMatrix inv;
            CMMatrixMath.Invert(ori, out inv);
            // Combining the inverse of the new orientation with the old one maps a fractional
            // offset in the old cell to the fractional offset with the same Cartesian length and
            // direction in the new cell.
            CMMatrix m = CMMatrixMath.MultiplyMatrix(inv, SaveOriMat);

            CMVector centre = new CMVector(0.5, 0.5, 0.5);
            foreach (CMSite site in crystal.Sites)
            {
                CMVector temp = site.FracCoordinates;
                // The floor of each coordinate picks the unit cell the point lies in, and adding
                // 0.5 gives that cell's centre, about which the offset is transformed.
                CMVector orig = new CMVector(Math.Floor(temp.X), Math.Floor(temp.Y), Math.Floor(temp.Z));
                CMVector v = CMVectorMath.Add(orig, centre);
                temp = CMVectorMath.SubtractVector(site.FracCoordinates, v);
                temp = CMMatrixMath.MultiplyVector(m, temp);
                site.FracCoordinates = CMVectorMath.Add(temp, v);
            }
            foreach (CMAtom atom in crystal.Atoms)
            {
                CMVector temp = atom.FracCoordinates;
                CMVector orig = new CMVector(Math.Floor(temp.X), Math.Floor(temp.Y), Math.Floor(temp.Z));
                CMVector v = CMVectorMath.Add(orig, centre);
                temp = CMVectorMath.SubtractVector(atom.FracCoordinates, v);
                temp = CMMatrixMath.MultiplyVector(m, temp);
                atom.FracCoordinates = CMVectorMath.Add(temp, v);
                // Only atoms get their orthogonal coordinates recomputed from the new orientation;
                // sites keep only their fractional coordinates.
                atom.OrthoCoordinates = CMMatrixMath.MultiplyVector(ori, atom.FracCoordinates);
            }

            crystal.PlotCentre = crystal.CentreOfGravity();
            // From now on the saved orientation matches the crystal, ready for the next in-place
            // edit.
            SaveOriMat = ori;
            GraphView.Draw(false);
        }

        /// <summary>
        /// Signals the preview thread and waits for it to finish, so no rebuild is running while
        /// the crystal is handed over. The shown crystal is passed to the owner's callback before
        /// Close is raised.
        /// </summary>
        private void OnApplyCommand()
        {
            PreviewThreadTermHandle.Set();
            PreviewThread.Join();

            CopyCrystalToMainWindowCallback(CurrentCrystal);

            Close = true;
        }
        #endregion

        #region Private variables
        /// <summary>
        /// A 5 percent step per zoom command.
        /// </summary>
        private const float CMMoleculeToCrystalScaleIncrement = 0.05f;

        /// <summary>
        /// Set by multi-property updates and checked by the change handlers.
        /// ValidateSpacegroupAndUpdate sets it false on exit whatever it was on entry.
        /// </summary>
        private bool Updating;

        private CMMolecule SourceMolecule;
        private double SaveThetaX;
        private double SaveThetaY;
        private double SaveThetaZ;
        /// <summary>
        /// Orientation matrix of the crystal last built or last edited in place.
        /// </summary>
        private CMMatrix SaveOriMat;

        private System.Timers.Timer AutoCloseTimer;

        // Services
        private INavigationService NavigationService;

        // Background thread control
        private Thread PreviewThread;
        /// <summary>
        /// These are static, so every instance of this view model shares the one flag, both handles
        /// and the counter.
        /// </summary>
        private static bool ClosePreviewThread = false;
        /// <summary>
        /// Manual reset: the handle stays signalled until the preview thread resets it, so several
        /// requests before it wakes produce one rebuild.
        /// </summary>
        private static EventWaitHandle PreviewRequestedHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        private static EventWaitHandle PreviewThreadTermHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        private static int Generations = 0;
        #endregion

        #region Bindable properties

        /// <summary>
        /// The molecule's raw extents set by Init; nothing in the setters reacts to them.
        /// </summary>
        public double MaxWidth { get => maxWidth; set { if (maxWidth == value) return; maxWidth = value; OnPropertyChanged(); } }
        public double MaxHeight { get => maxHeight; set { if (maxHeight == value) return; maxHeight = value; OnPropertyChanged(); } }
        public double MaxDepth { get => maxDepth; set { if (maxDepth == value) return; maxDepth = value; OnPropertyChanged(); } }

        /// <summary>
        /// Each cell setter runs its change handler before raising PropertyChanged, so constraints
        /// and in-place updates happen before bindings see the new value.
        /// </summary>
        public double A { get => a; set { if (a == value) return; a = value; OnAChanged(); OnPropertyChanged(); } }
        public double B { get => b; set { if (b == value) return; b = value; OnBChanged(); OnPropertyChanged(); } }
        public double C { get => c; set { if (c == value) return; c = value; OnCChanged(); OnPropertyChanged(); } }
        public double Alpha { get => alpha; set { if (alpha == value) return; alpha = value; OnAlphaChanged(); OnPropertyChanged(); } }
        public double Beta { get => beta; set { if (beta == value) return; beta = value; OnBetaChanged(); OnPropertyChanged(); } }
        public double Gamma { get => gamma; set { if (gamma == value) return; gamma = value; OnGammaChanged(); OnPropertyChanged(); } }

        /// <summary>
        /// Symbols are compared ordinally, so a change in case or spacing counts as a change and
        /// runs validation.
        /// </summary>
        public string EditingSpacegroupSymbol { get => editingSpacegroupSymbol; set { if (string.Equals(editingSpacegroupSymbol, value, StringComparison.Ordinal)) return; editingSpacegroupSymbol = value; OnEditingSpacegroupSymbolChanged(); OnPropertyChanged(); } }
        public string SpacegroupSymbol { get => spacegroupSymbol; set { if (string.Equals(spacegroupSymbol, value, StringComparison.Ordinal)) return; spacegroupSymbol = value; OnSpacegroupSymbolChanged(); OnPropertyChanged(); } }
        public OriginChoice OriginChoice { get => originChoice; set { if (originChoice == value) return; originChoice = value; OnPropertyChanged(); } }
        public char CellChoice { get => cellChoice; set { if (cellChoice == value) return; cellChoice = value; OnPropertyChanged(); } }
        /// <summary>
        /// The range setters have no handler. The range commands call UpdatePreview themselves
        /// after setting both bounds.
        /// </summary>
        public CMVector RangeMin { get => rangeMin; set { if (Equals(rangeMin, value)) return; rangeMin = value; OnPropertyChanged(); } }
        public CMVector RangeMax { get => rangeMax; set { if (Equals(rangeMax, value)) return; rangeMax = value; OnPropertyChanged(); } }

        public double ThetaX { get => thetaX; set { if (thetaX == value) return; thetaX = value; OnThetaXChanged(); OnPropertyChanged(); } }
        public double ThetaY { get => thetaY; set { if (thetaY == value) return; thetaY = value; OnThetaYChanged(); OnPropertyChanged(); } }
        public double ThetaZ { get => thetaZ; set { if (thetaZ == value) return; thetaZ = value; OnThetaZChanged(); OnPropertyChanged(); } }

        /// <summary>
        /// CentroidPosition is derived from the three coordinates, so each coordinate setter also
        /// raises its change.
        /// </summary>
        public double CentroidX { get => centroidX; set { if (centroidX == value) return; centroidX = value; OnCentroidPositionChanged(); OnPropertyChanged(nameof(CentroidPosition)); OnPropertyChanged(); } }
        public double CentroidY { get => centroidY; set { if (centroidY == value) return; centroidY = value; OnCentroidPositionChanged(); OnPropertyChanged(nameof(CentroidPosition)); OnPropertyChanged(); } }
        public double CentroidZ { get => centroidZ; set { if (centroidZ == value) return; centroidZ = value; OnCentroidPositionChanged(); OnPropertyChanged(nameof(CentroidPosition)); OnPropertyChanged(); } }

        /// <summary>
        /// Matches a preset only when all three coordinates exactly equal 0, 0.125, 0.25 or 0.5.
        /// (0.25, 0.25, 0.5) reads as custom.
        /// </summary>
        public CMCentroidPosition CentroidPosition
        {
            get
            {
                if (CentroidX == 0.0 && CentroidY == 0.0 && CentroidZ == 0.0)
                {
                    return CMCentroidPosition.kCentroidPositionOrigin;
                }
                else if (CentroidX == 0.125 && CentroidY == 0.125 && CentroidZ == 0.125)
                {
                    return CMCentroidPosition.kCentroidPositionEighth;
                }
                else if (CentroidX == 0.25 && CentroidY == 0.25 && CentroidZ == 0.25)
                {
                    return CMCentroidPosition.kCentroidPositionQuarter;
                }
                else if (CentroidX == 0.5 && CentroidY == 0.5 && CentroidZ == 0.5)
                {
                    return CMCentroidPosition.kCentroidPositionCentre;
                }
                else
                {
                    return CMCentroidPosition.kCentroidPositionCustom;
                }
            }
            // The custom value has no branch, so choosing it leaves the coordinates unchanged and
            // only requests a preview and raises the change.
            set
            {
                if (CentroidPosition == value) return;

                switch (value)
                {
                    case CMCentroidPosition.kCentroidPositionOrigin: CentroidX = CentroidY = CentroidZ = 0.0; break;
                    case CMCentroidPosition.kCentroidPositionEighth: CentroidX = CentroidY = CentroidZ = 0.125; break;
                    case CMCentroidPosition.kCentroidPositionQuarter: CentroidX = CentroidY = CentroidZ = 0.25; break;
                    case CMCentroidPosition.kCentroidPositionCentre: CentroidX = CentroidY = CentroidZ = 0.5; break;
                }

                OnCentroidPositionChanged();
                OnPropertyChanged();
            }
        }

        public double RotatorAngle { get => rotatorAngle; set { if (rotatorAngle == value) return; rotatorAngle = value; OnPropertyChanged(); } }

        public bool IsValidSpacegroup { get => isValidSpacegroup; private set { if (isValidSpacegroup == value) return; isValidSpacegroup = value; OnPropertyChanged(); } }
        public string SpacegroupInformation { get => spacegroupInformation; private set { if (string.Equals(spacegroupInformation, value, StringComparison.Ordinal)) return; spacegroupInformation = value; OnPropertyChanged(); } }

        public bool ConstrainCellParameters { get => constrainCellParameters; private set { if (constrainCellParameters == value) return; constrainCellParameters = value; OnPropertyChanged(); } }

        public bool HasUniqueAParameter { get => hasUniqueAParameter; private set { if (hasUniqueAParameter == value) return; hasUniqueAParameter = value; OnPropertyChanged(); } }
        public bool HasUniqueBParameter { get => hasUniqueBParameter; private set { if (hasUniqueBParameter == value) return; hasUniqueBParameter = value; OnPropertyChanged(); } }
        public bool HasUniqueCParameter { get => hasUniqueCParameter; private set { if (hasUniqueCParameter == value) return; hasUniqueCParameter = value; OnPropertyChanged(); } }
        public bool HasUniqueAlphaParameter { get => hasUniqueAlphaParameter; private set { if (hasUniqueAlphaParameter == value) return; hasUniqueAlphaParameter = value; OnPropertyChanged(); } }
        public bool HasUniqueBetaParameter { get => hasUniqueBetaParameter; private set { if (hasUniqueBetaParameter == value) return; hasUniqueBetaParameter = value; OnPropertyChanged(); } }
        public bool HasUniqueGammaParameter { get => hasUniqueGammaParameter; private set { if (hasUniqueGammaParameter == value) return; hasUniqueGammaParameter = value; OnPropertyChanged(); } }

        /// <summary>
        /// Set only by the apply command, after the crystal has been handed to the callback.
        /// </summary>
        public bool Close { get => close; private set { if (close == value) return; close = value; OnPropertyChanged(); } }

        public ICommand ApplyCommand { get => applyCommand; private set { if (Equals(applyCommand, value)) return; applyCommand = value; OnPropertyChanged(); } }

        /// <summary>
        /// Assigned by the owner before the apply command runs. It receives the crystal currently
        /// shown in the graph view.
        /// </summary>
        public Action<CMCrystal> CopyCrystalToMainWindowCallback;

        public ICommand HelpCommand { get => helpCommand; private set { if (Equals(helpCommand, value)) return; helpCommand = value; OnPropertyChanged(); } }
        public ICommand SpacegroupBrowserCommand { get => spacegroupBrowserCommand; private set { if (Equals(spacegroupBrowserCommand, value)) return; spacegroupBrowserCommand = value; OnPropertyChanged(); } }

        public string Title { get => title; private set { if (string.Equals(title, value, StringComparison.Ordinal)) return; title = value; OnPropertyChanged(); } }

        public ICommand ZoomInCommand { get => zoomInCommand; private set { if (Equals(zoomInCommand, value)) return; zoomInCommand = value; OnPropertyChanged(); } }
        public ICommand ZoomOutCommand { get => zoomOutCommand; private set { if (Equals(zoomOutCommand, value)) return; zoomOutCommand = value; OnPropertyChanged(); } }
        public ICommand AutoScaleCommand { get => autoScaleCommand; private set { if (Equals(autoScaleCommand, value)) return; autoScaleCommand = value; OnPropertyChanged(); } }
        public ICommand SpinCommand { get => spinCommand; private set { if (Equals(spinCommand, value)) return; spinCommand = value; OnPropertyChanged(); } }

        public CMStructure PrimarySelection { get => primarySelection; private set { if (Equals(primarySelection, value)) return; primarySelection = value; OnPropertyChanged(); } }

        public bool ShowViewDirection { get => showViewDirection; set { if (showViewDirection == value) return; showViewDirection = value; OnPropertyChanged(); } }
        public bool AutoRotate { get => autoRotate; set { if (autoRotate == value) return; autoRotate = value; OnPropertyChanged(); } }
        public bool ShowPreview { get => showPreview; set { if (showPreview == value) return; showPreview = value; OnPropertyChanged(); } }

        public bool ShowUnitCell { get => showUnitCell; set { if (showUnitCell == value) return; showUnitCell = value; OnShowUnitCellChanged(); OnPropertyChanged(); } }
        public bool ShowGrid { get => showGrid; set { if (showGrid == value) return; showGrid = value; OnShowGridChanged(); OnPropertyChanged(); } }
        public bool ShowAxes { get => showAxes; set { if (showAxes == value) return; showAxes = value; OnShowAxesChanged(); OnPropertyChanged(); } }

        private CMToolbarContextualItem ViewToolbarItem;

        /// <summary>
        /// CurrentCrystal reads through GraphView, so replacing the graph view also raises its
        /// change.
        /// </summary>
        public VMMoleculeToCrystalGraphView GraphView { get => graphView; private set { if (Equals(graphView, value)) return; graphView = value; OnPropertyChanged(nameof(CurrentCrystal)); OnPropertyChanged(); } }
        /// <summary>
        /// Null whenever the graph view's selection is missing or is not a crystal.
        /// </summary>
        private CMCrystal CurrentCrystal { get { return GraphView.PrimarySelection as CMCrystal; } }

        public CMToolbar Toolbar { get => toolbar; private set { if (Equals(toolbar, value)) return; toolbar = value; OnPropertyChanged(); } }

        public VMSpacegroupBrowser SpacegroupBrowser { get => spacegroupBrowser; private set { if (Equals(spacegroupBrowser, value)) return; spacegroupBrowser = value; OnPropertyChanged(); } }

        public VMRotator VMRotator { get => vMRotator; private set { if (Equals(vMRotator, value)) return; vMRotator = value; OnPropertyChanged(); } }

        public VMSymmetryExplorerViewDirection VMViewDirection { get => vMViewDirection; private set { if (Equals(vMViewDirection, value)) return; vMViewDirection = value; OnPropertyChanged(); } }

        public CMColor BackgroundColor { get => backgroundColor; set { if (Equals(backgroundColor, value)) return; backgroundColor = value; OnPropertyChanged(); } }
        #endregion

        #region INotifyPropertyChanged
        /// <summary>
        /// Keeps the event's delegates out of serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument unless they raise a change for a derived property.
        /// </summary>
        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
                
        /// <summary>
        /// Hides the backing fields in the debugger, so only the properties appear.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double maxWidth;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double maxHeight;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double maxDepth;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double a;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double b;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double c;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double alpha;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double beta;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double gamma;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string editingSpacegroupSymbol;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string spacegroupSymbol;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private OriginChoice originChoice;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private char cellChoice;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CMVector rangeMin;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CMVector rangeMax;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double thetaX;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double thetaY;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double thetaZ;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double centroidX;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double centroidY;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double centroidZ;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double rotatorAngle;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool isValidSpacegroup;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string spacegroupInformation;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool constrainCellParameters;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool hasUniqueAParameter;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool hasUniqueBParameter;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool hasUniqueCParameter;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool hasUniqueAlphaParameter;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool hasUniqueBetaParameter;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool hasUniqueGammaParameter;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool close;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand applyCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand helpCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand spacegroupBrowserCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string title;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand zoomInCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand zoomOutCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand autoScaleCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand spinCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CMStructure primarySelection;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool showViewDirection;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool autoRotate;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool showPreview;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool showUnitCell;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool showGrid;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool showAxes;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private VMMoleculeToCrystalGraphView graphView;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private CMToolbar toolbar;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private VMSpacegroupBrowser spacegroupBrowser;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private VMRotator vMRotator;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private VMSymmetryExplorerViewDirection vMViewDirection;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private CMColor backgroundColor;
        #endregion
    }
}
