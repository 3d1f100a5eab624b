/*
 * Builds the main window's toolbar and keeps the view model's derived state in step with changes
 * to the primary selection, the structures list and the visibility of panes. BuildToolbar creates
 * every item in display order, binds each to a command, commits the result as the default toolbar
 * and then subscribes to four popover items so that their visibility drives matching Show…Popover
 * flags. OnPrimarySelectionChanged and Structures_CollectionChanged push the current structures
 * into the sub view models and GraphView, then redraw through ReplotAndUpdatePreview, which is
 * guarded by IsSynchronizing, RestoringState and IsPlotting. The Update…CommandHeader methods
 * recompute menu texts from current state. The On…Changed handlers keep the View menu texts, the
 * Utilities item and the mutually exclusive inspector tabs consistent with each other.
 */
using MelteVan;
using AlreDor.Model;
using AlreDor.Utils;
using CMDragDrop.Wpf;
using Prism.Commands;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace AlreDor.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        #region Setup

        /// <summary>
        /// Items appear in the order they are added here, grouped by Alignment. Several items keep
        /// a reference in a field (ViewToolbarItem, the range, cluster, rotator, view direction and
        /// utilities items) because later handlers read or change them. Items created with Visible
        /// = false exist in the toolbar but start hidden.
        /// </summary>
        private void BuildToolbar()
        {
            // Toolbar
            Toolbar = new CMToolbar();
            // ImageRoot and ImagePrefix are static, so they are set before any item is built and
            // are shared by every CMToolbarItem instance.
            CMToolbarItem.ImageRoot = "pack://application:,,,/AlreDor;component";

            CMToolbarItem.ImagePrefix = "CM";
            Toolbar.AddItem
                (
                    new CMToolbarItem
                    {
                        Text = "Sidebar",
                        ImagePath = "Sidebar",
                        Alignment = HorizontalAlignment.Left,
                        ExecuteCommand = SidebarCommand,
                        Tooltip = "Show or hide the Structures List"
                    }
                );

            // Kept in a field because OnViewItemChanged later searches its ContextMenuItems to
            // switch each entry between "Hide X" and "Show X".
            ViewToolbarItem = new CMToolbarContextualItem
            {
                Text = "View",
                ImagePath = "Sidebar",
                Alignment = HorizontalAlignment.Left,
                Visible = false,
                Tooltip = "Displays a popup menu letting you control which parts of the interface are visible.",
            };

            #region Context menu items

            // Every entry starts as "Hide …", which matches panes that start visible.
            // OnViewItemChanged finds an entry with Contains on the pane name, so a renamed entry
            // must still contain the same word (for example "Sidebar"). These entries reuse the
            // commands bound to the toolbar buttons, so the menu and the buttons toggle the same
            // state.
            ViewToolbarItem.AddItem("Hide Sidebar", SidebarCommand);
            ViewToolbarItem.AddItem("Hide Inspector", InspectorCommand);
            ViewToolbarItem.AddItem("Hide Log", LogCommand);

            ViewToolbarItem.AddItem("Hide Ruler", RulerCommand);
            ViewToolbarItem.AddSeparator();

            ViewToolbarItem.AddItem("Hide Tools", ToolstripCommand);
            ViewToolbarItem.AddItem("Hide Legend", LegendCommand);
            ViewToolbarItem.AddItem("Hide Grid", GridCommand);

            #endregion Context menu items

            Toolbar.AddItem(ViewToolbarItem);

            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Gallery",
                ImagePath = "Gallery",
                Alignment = HorizontalAlignment.Left,
                ExecuteCommand = GalleryCommand,
                Tooltip = "Shows the Gallery window",
                Visible = false,
            });

            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Library",
                ImagePath = "LibraryFile",
                Alignment = HorizontalAlignment.Left,
                ExecuteCommand = StructuresLibraryCommand,
                Tooltip = "Shows the Library window",
                Visible = true
            });

            // The Add menu is held only in a local variable because nothing later needs to change
            // its entries.
            var t = new CMToolbarContextualItem
            {
                Text = "Add",
                ImagePath = "Plus",
                Alignment = HorizontalAlignment.Left,
                Visible = false,
                Tooltip = "Add a new crystal, molecule or an existing structure to this window.",
            };

            #region Context menu items

            // Each entry pairs a menu text with an existing command. Structure From Library reuses
            // the command of the Library button above.
            t.AddItem("New Crystal...", NewCrystalCommand);
            t.AddItem("New Molecule...", NewMoleculeCommand);
            t.AddItem("New Empty Molecule...", NewEmptyMoleculeCommand);
            t.AddSeparator();
            t.AddItem("Other Structure...", LoadFileCommand);
            t.AddItem("Structure From Library...", StructuresLibraryCommand);

            #endregion Context menu items

            Toolbar.AddItem(t);

            Toolbar.AddItem(new CMToolbarToolsItem());

            // A two-part item whose main half runs ZoomOutCommand. Item1 supplies the second half,
            // which runs ZoomInCommand.
            var zi = new CMToolbarTwoRepeatItem
            {
                Text = "Zoom",
                ImagePath = "ZoomOut",
                ExecuteCommand = ZoomOutCommand,
                Visible = false,
                Tooltip = "Increase or decrease the current scale",
            };
            zi.Item1 = new CMToolbarItem { Text = "Zoom In", ImagePath = "ZoomIn", ExecuteCommand = ZoomInCommand };
            Toolbar.AddItem(zi);

            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Legend",
                ExecuteCommand = LegendCommand,
                Visible = false,
                Tooltip = "Toggles the Legend"
            });

            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Axes",
                ExecuteCommand = AxesCommand,
                Tooltip = "Toggles the axes display",
                Visible = false,
            });

            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Cell",
                ImagePath = "UnitCell",
                ExecuteCommand = UnitCellCommand,
                Tooltip = "Toggles the unit cell display",
                Visible = true,
            });

            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Labels",
                ImagePath = "LabelOff",
                ExecuteCommand = LabelCommand,
                Visible = true,
                Tooltip = "Toggles atom labels on or off",
            });

            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Scale",
                ImagePath = "AutoScale",
                ExecuteCommand = AutoScaleCommand,
                Tooltip = "Resets the scale so that the current structure fist neatly within the Graphics Pane in any orientation."
            });
            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Centre",
                ImagePath = "AutoCentre",
                ExecuteCommand = AutoCentreCommand,
                Tooltip = "Automatically centres the current structure within the Graphics Pane."
            });

            Toolbar.AddItem(new CMSpaceToolbarItem());

            // The assignment inside the call keeps a reference to the item, so it can be
            // subscribed to at the end of this method and compared with the sender in
            // VMMainWindow_PropertyChanged.
            Toolbar.AddItem((ToolbarRangeItem = new CMToolbarRangeItem()));

            // Starts false, while the cluster, view direction and rotator flags below are forced
            // true. The PropertyChanged handler overwrites each of these flags only after its item
            // raises a change.
            ShowRangePopover = false;

            Toolbar.AddItem((ToolbarClusterItem = new CMToolbarClusterItem()));
            ShowClusterPopover = true; // force this so popover open links are visible.

            Toolbar.AddItem(new CMToolbarTidyItem() { ExecuteCommand = TidyCommand });

            Toolbar.AddItem(ToolbarViewDirectionItem = new CMToolbarViewDirectionItem() { IsGrouped = false, ExecuteCommand = SetViewDirectionCommand });
            ShowViewDirectionPopover = true; // force this so popover open links are visible.

            Toolbar.AddItem(ToolbarRotatorItem = new CMToolbarRotatorItem() { IsGrouped = false, ExecuteCommand = SetRotationAngleCommand });
            // Forced true, like the cluster and view direction flags, until the rotator item
            // raises its first PropertyChanged.
            ShowRotatorPopover = true;

            Toolbar.AddItem(new CMToolbarSpinItem() { IsGrouped = false });

            Toolbar.AddItem(new CMToolbarAnnotationItem() { Visible = false, ExecuteCommand = AnnotationCommand });

            Toolbar.AddItem(new CMSpaceToolbarItem());

            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Sync",
                ImagePath = "Synchronize",
                ExecuteCommand = SynchronizeCommand,
                Visible = true,
            });

            Toolbar.AddItem(new CMToolbarAnimateItem());

            Toolbar.AddItem(new CMSpaceToolbarItem());

            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Add H",
                ImagePath = "AddHydrogens",
                ExecuteCommand = AddHydrogensCommand,
                Tooltip = "Adds hydrogens to the current molecule, saturating all carbon atoms.",
                Visible = false,
            });

            Toolbar.AddItem(new CMToolbarRelaxItem() { ExecuteCommand = RelaxStructureCommand });
            Toolbar.AddItem(new CMToolbarVibrateItem() { ExecuteCommand = VibrationalFrequenciesCommand });

            // The command is built inline. ObservesProperty makes it re-query CanExecute whenever
            // PrimarySelection changes, so the button is enabled only while a primary selection
            // exists.
            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Distances",
                ImagePath = "Histogram.light",
                Alignment = HorizontalAlignment.Right,
                ExecuteCommand = new DelegateCommand(() => OnDistancesCommand(), () => PrimarySelection is not null).ObservesProperty(() => PrimarySelection),
                Tooltip = "Show the Distance Explorer window - lets you plot distance histograms for any sites in the structure.",
                Visible = false,
            });

            // Bound to LogCommand, the same command as the "Hide Log" entry of the View menu.
            Toolbar.AddItem(new CMToolbarItem
            {
                Text = "Ouput",
                ImagePath = "Log",
                ExecuteCommand = LogCommand,
                Visible = true,
                Tooltip = "Show or hide the Output Log",
                Alignment = HorizontalAlignment.Right,
            });

            // CanOverflow = false keeps the Inspector button on the toolbar instead of letting it
            // move into the overflow area.
            var ii = new CMToolbarItem
            {
                Text = "Inspector",
                ImagePath = "Inspector",
                Alignment = HorizontalAlignment.Right,
                ExecuteCommand = InspectorCommand,
                Tooltip = "Show or hide the Inspector",
                CanOverflow = false,
            };
            Toolbar.AddItem(ii);

            // Shows or hides the inspector, log, sidebar and ruler together; not in the default
            // toolbar, it is added from the Customize Toolbar window.
            Toolbar.AddItem(UtilitiesToolbarItem = new CMToolbarTwoStatesItem
            {
                Text = "Utilities",
                CheckedText = "Utilities",
                ImagePath = "Inspector",
                CheckedImagePath = "Inspector",
                Alignment = HorizontalAlignment.Right,
                ExecuteCommand = UtilitiesToolbarCommand,
                Visible = false,
            });

            // Called only after every item has been added, so the default toolbar includes the
            // hidden items as well.
            Toolbar.CommitDefaultToolbar();

            // Subscribed after the toolbar is committed, so property changes made while the items
            // were being built never reach the handler.
            ToolbarClusterItem.PropertyChanged += VMMainWindow_PropertyChanged;
            ToolbarRangeItem.PropertyChanged += VMMainWindow_PropertyChanged;
            ToolbarRotatorItem.PropertyChanged += VMMainWindow_PropertyChanged;
            ToolbarViewDirectionItem.PropertyChanged += VMMainWindow_PropertyChanged;
        }

        /// <summary>
        /// Reacts to any property change on the four items, without checking the property name.
        /// Each flag becomes the inverse of its item's Visible. For example, when the cluster item
        /// is hidden (Visible false), ShowClusterPopover becomes true, and when it is shown again
        /// the flag returns to false.
        /// </summary>
        private void VMMainWindow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == ToolbarClusterItem)
                ShowClusterPopover = !ToolbarClusterItem.Visible;
            else if (sender == ToolbarRangeItem)
                ShowRangePopover = !ToolbarRangeItem.Visible;
            else if (sender == ToolbarRotatorItem)
                ShowRotatorPopover = !ToolbarRotatorItem.Visible;
            else if (sender == ToolbarViewDirectionItem)
                ShowViewDirectionPopover = !ToolbarViewDirectionItem.Visible;
        }

        private void InitUndo()
        {
            // Hands this view model to the shared VMUndo instance, which needs it before
            // NoteStructuresListChanged is called from Structures_CollectionChanged.
            VMUndo.Instance.Init(this);
        }

        #endregion Setup

        #region Events

        /// <summary>
        /// Menu headers and highlights are refreshed first, in both branches. The rest depends on
        /// RestoringState: a restore only publishes the selection and updates VMCluster, while a
        /// normal change also resets the view direction, the IsPrimarySelection flags and the plot.
        /// </summary>
        private void OnPrimarySelectionChanged()
        {
            UpdateVibrationalFrequenciesCommandHeader();
            UpdateRelaxStructureCommandHeader();
            UpdateAddHydrogensCommandHeader();
            UpdateLiveRotationHeader();
            GraphView.ClearHighlights();

            if (PrimarySelection is null)
            {
                // With no primary selection, nothing is left to draw, so the screen is cleared.
                // Highlights were already cleared above in every case.
                GraphView.ClearScreen();
            }

            // While state is being restored, ReplotAndUpdatePreview would return early anyway.
            // This branch publishes the selection and updates VMCluster, passing false, without
            // replotting.
            if (RestoringState)
            {
                ActiveSelectionEvent.Publish(PrimarySelection);

                if (PrimarySelection is not null)
                {
                    VMCluster.Update(PrimarySelection.Structure, false);
                }
            }
            else
            {
                if (PrimarySelection is not null)
                {
                    Logger.Instance.DebugFormat("ActiveSelection {0}", PrimarySelection.Name);
                    // A structure counts as primary only while it is also selected.
                    PrimarySelection.IsPrimarySelection = PrimarySelection.Selected;
                    GridVisible = CurrentStructure.PlotSpecs.ShowGrid;

                    // The view direction helper is replaced to match the structure kind.
                    // UpdateSelectionOrientation casts VMViewDirection to VMCrystalViewDirection
                    // whenever the primary selection is not a molecule, so this pairing must be
                    // kept.
                    if (PrimarySelection.IsMolecule)
                        VMViewDirection = new VMMoleculeViewDirection(GraphView);
                    else
                        VMViewDirection = new VMCrystalViewDirection(GraphView);

                    VMViewDirection.Structures = GetStructures().ToList();
                }

                // Clears the flag on every other structure. When PrimarySelection is null, the
                // array holds only null, so every structure is cleared.
                foreach (var x in Structures.Except(new[] { PrimarySelection }))
                {
                    x.IsPrimarySelection = false;
                }

                ActiveSelectionEvent.Publish(PrimarySelection);

                // Passes the model structure, or null when nothing is selected. Subscribers of
                // ActiveSelectionEvent above are notified before this redraw.
                ReplotAndUpdatePreview(PrimarySelection is not null ? PrimarySelection.Structure : null);
                (EditStructureCommand as DelegateCommandBase).RaiseCanExecuteChanged();

                // Do this *after* the structure has been plotted (ReplotAndUpdatePreview)
                NoteStructureChangedForLivePowderDiffraction(CurrentStructure);
            }
        }

        /// <summary>
        /// Builds one list of model structures and assigns the same instance to every sub view
        /// model. Each of them sees the current set after any add, remove or reset.
        /// </summary>
        private void Structures_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            var structures = Structures.Select(s => s.Structure).ToList();

            VMSelection.Structures = structures;
            VMBackground.Structures = structures;
            VMReflectance.Structures = structures;
            VMLighting.Structures = structures;
            VMDepthFading.Structures = structures;
            VMPerspective.Structures = structures;
            VMStereo.Structures = structures;
            VMAxes.Structures = structures;
            VMSurface.Structures = structures;
            VMLabels.Structures = structures;
            VMRadii.Structures = structures;
            VMLine.Structures = structures;
            VMPolyhedral.Structures = structures;
            VMUnitCell.Structures = structures;

            VMUndo.Instance.NoteStructuresListChanged();

            // The enabled state of these commands is re-evaluated after the list changes.
            VMUtils.RaiseCanExecuteChanged(AddAllTitlesCommand);
            VMUtils.RaiseCanExecuteChanged(AnimateCommand);
            VMUtils.RaiseCanExecuteChanged(ExportAnimationMovieCommand);
            VMUtils.RaiseCanExecuteChanged(ExportXYZAllCommand);
            VMUtils.RaiseCanExecuteChanged(ExportXYZVisibleCommand);

            // Only Remove, Reset and Add update GraphView. Any other action, such as Move or
            // Replace, leaves the plotted structures unchanged.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (VMStructure structure in e.OldItems)
                {
                    GraphView.RemoveStructure(structure.Structure);
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                GraphView.ClearStructures();
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                // New items are inserted at consecutive positions starting at NewStartingIndex.
                // For example, three structures added at index 2 go to positions 2, 3 and 4, which
                // keeps GraphView in the same order as Structures.
                int index = e.NewStartingIndex;
                foreach (VMStructure structure in e.NewItems)
                {
                    GraphView.AddStructure(structure.Structure, index++);
                }
            }

            // when removing structures this event seems to drop below the 20 threshold before all are removed so it never turns explorer mode off. So set it deferred
            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Background, 
                new Action(() => UseFastList = Structures.Count < 20)
                );
        }

        /// <summary>
        /// Unwraps the view model and calls the public overload. The argument must not be null,
        /// because its Structure is read directly.
        /// </summary>
        private void ReplotAndUpdatePreview(VMStructure structure)
        {
            ReplotAndUpdatePreview(structure.Structure);
        }

        /// <summary>
        /// Returns without drawing while a sync is in progress, while state is being restored, or
        /// while another plot is already running. IsPlotting prevents re-entry from handlers that
        /// run during Draw. onlyRedraw is passed through to GraphView.Draw.
        /// </summary>
        public void ReplotAndUpdatePreview(CMStructure structure = null, bool onlyRedraw = false)
        {
            if (IsSynchronizing)
            {
                Logger.Instance.Debug("cancelled redrawContent request because sync in progress");
                return;
            }

            if (RestoringState)
                return;

            if (IsPlotting)
                return;

            IsPlotting = true;

            // Polyhedra changes are handled right after drawing, on the same call. Atom rows and
            // info are refreshed later, at background priority.
            GraphView.Draw(onlyRedraw);
            GraphView.DrawAnnotations();
            HandlePolyhedraArrayChanged(PrimarySelection);

            // The selection at queue time is passed as the argument, and the callback runs only if
            // it is still the primary selection. If the user selects another structure first, the
            // rows of the old one are not rebuilt.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<VMStructure>(s =>
            {
                if (s == PrimarySelection)
                {
                    RebuildAtomRows(PrimarySelection);
                    UpdateInfo(PrimarySelection);
                }
            }), PrimarySelection);

            PreviewsEvent.Set();

            UpdateSelectionOrientation();      // microscope info prop is changed in this method

            IsPlotting = false;
        }

        /// <summary>
        /// Like HandlePolyhedraArrayChanged, UpdateInfo and UpdateSelectionOrientation, this checks
        /// a dirty flag on the model, does the refresh, then clears the flag. Without the reset,
        /// every redraw would repeat the work. Rebuilding the atoms also re-checks
        /// AutoGenerateHydrogenBondsCommand.
        /// </summary>
        private void RebuildAtomRows(VMStructure structure)
        {
            if (structure is not null && structure.Structure.AtomsHasChanged)
            {
                structure.Update();
                structure.Structure.AtomsHasChanged = false;
                VMUtils.RaiseCanExecuteChanged(AutoGenerateHydrogenBondsCommand);
            }
        }

        private void HandlePolyhedraArrayChanged(VMStructure structure)
        {
            if (structure is not null && structure.Structure.PolyhedraHasChanged)
            {
                structure.NotePolyhedraChanged();
                structure.Structure.PolyhedraHasChanged = false;
            }
        }

        private void UpdateInfo(VMStructure structure)
        {
            if (structure is not null && structure.Structure.InfoOverviewHasChanged)
            {
                structure.UpdateInfo(true);
                structure.Structure.InfoOverviewHasChanged = false;
            }
        }

        /// <summary>
        /// The Selection inspector is told about the new orientation later, at background priority,
        /// and only if it is visible. The callback checks PrimarySelection for null again, because
        /// the selection can change before it runs. The flag is cleared at once, before that
        /// deferred update runs.
        /// </summary>
        private void UpdateSelectionOrientation()
        {
            if (PrimarySelection is not null && PrimarySelection.Structure.OrientationHasChanged)
            {
                if (SelectionInspectorVisible)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        if (PrimarySelection is not null)
                            VMSelection.OrientationChanged(PrimarySelection.Structure);
                    }));
                }

                // Only the crystal view direction helper is updated here. This relies on
                // OnPrimarySelectionChanged having created a VMCrystalViewDirection for
                // non-molecules.
                if (!PrimarySelection.IsMolecule)
                {
                    (VMViewDirection as VMCrystalViewDirection).Update();
                }

                PrimarySelection.Structure.OrientationHasChanged = false;
            }
        }

        private void RebuildLegend()
        {
            LegendEvent.Publish(PrimarySelection);
        }

        #region OnUpdateSelection

        /// <summary>
        /// A three-way switch. true opens the Selection inspector on its own, after
        /// HideWholeInspector. null restores the remembered tab and drops SelectionInspector unless
        /// that tab is "Selection". false hides the Selection inspector. Every case then refreshes
        /// headers, command states and the tool strip's HasSelection.
        /// </summary>
        private void OnUpdateSelection(bool? o)
        {
            if (o == true)
            {
                if (!InspectorVisible)
                {
                    // The hint is shown only when the inspector was hidden before this call,
                    // because InspectorVisible is read before HideWholeInspector runs.
                    DisplayMessage.ShowSubtitle("Open the Selection Inspector to edit your selection", true);
                }

                HideWholeInspector();

                SelectionInspectorVisible = true;
                SelectionInspector = VMSelection;
            }
            else if (o == null)
            {
                SetInspectorTabChoice(SelectedInspectorTab);
                if (SelectedInspectorTab != "Selection")
                    SelectionInspector = null;
            }
            else if (o == false)
            {
                Logger.Instance.Debug("Hide Selection");
                SelectionInspectorVisible = false;
                SelectionInspector = null;
            }

            UpdateAddHydrogensCommandHeader();
            UpdateSpinCommandHeader();
            UpdateViewAlongSelectionCommandHeader();
            UpdateToggleAtomLabelsForSelectionCommandHeader();

            // These commands depend on what is selected, so their CanExecute is re-evaluated after
            // every selection update.
            VMUtils.RaiseCanExecuteChanged(DetachSelectionCommand);
            VMUtils.RaiseCanExecuteChanged(DuplicateSelectionCommand);
            VMUtils.RaiseCanExecuteChanged(BendSelectionCommand);
            VMUtils.RaiseCanExecuteChanged(AddCentroidAtomCommand);
            VMUtils.RaiseCanExecuteChanged(RingsThroughAtomCommand);
            VMUtils.RaiseCanExecuteChanged(CentroidCoordinatesCommand);
            VMUtils.RaiseCanExecuteChanged(LineThroughPointsCommand);
            VMUtils.RaiseCanExecuteChanged(PlaneThroughPointsCommand);
            VMUtils.RaiseCanExecuteChanged(DistanceFromPlaneCommand);
            VMUtils.RaiseCanExecuteChanged(DistanceBetweenPlanesCommand);
            VMUtils.RaiseCanExecuteChanged(RingCommand);

            VMUtils.RaiseCanExecuteChanged(MergeSelectionCommand);
            VMUtils.RaiseCanExecuteChanged(TrimRangeToSelectionCommand);
            VMUtils.RaiseCanExecuteChanged(DeleteSelectionCommand);
            VMUtils.RaiseCanExecuteChanged(CentreOnSelectionCommand);
            VMUtils.RaiseCanExecuteChanged(ViewAlongSelectionCommand);
            VMUtils.RaiseCanExecuteChanged(LabelsToTextboxesCommand);
            VMUtils.RaiseCanExecuteChanged(MolecularSurfaceCommand);
            VMUtils.RaiseCanExecuteChanged(CalculateSpaceFillingVolumeForSelectedMoleculeCommand);
            VMUtils.RaiseCanExecuteChanged(CalculateVanDerWaalsVolumeForSelectedMoleculeCommand);

            VMUtils.RaiseCanExecuteChanged(ViewAlongBondCommand);
            VMUtils.RaiseCanExecuteChanged(ViewAlongAtomsCommand);
            VMUtils.RaiseCanExecuteChanged(MakeBondVerticalCommand);
            VMUtils.RaiseCanExecuteChanged(MakeAtomsVerticalCommand);
            VMUtils.RaiseCanExecuteChanged(ToggleAtomLabelsForSelectionCommand);

            GraphView.ToolStrip.HasSelection = VMUtils.HasSelection(GetStructures());
        }

        /// <summary>
        /// The argument is ignored. Only plane-dependent commands are re-evaluated.
        /// </summary>
        private void OnUpdateLatticePlanesSelection(object o)
        {
            VMUtils.RaiseCanExecuteChanged(DistanceFromPlaneCommand);
            VMUtils.RaiseCanExecuteChanged(DistanceBetweenPlanesCommand);
            VMUtils.RaiseCanExecuteChanged(AngleBetweenPlanesCommand);
            VMUtils.RaiseCanExecuteChanged(ViewLatticePlaneHorizontallyCommand);
            VMUtils.RaiseCanExecuteChanged(SliceCommand);
            VMUtils.RaiseCanExecuteChanged(InsertSpaceCommand);
            VMUtils.RaiseCanExecuteChanged(MakeSlabCommand);
        }

        #endregion OnUpdateSelection

        /// <summary>
        /// A crystal as primary selection gives "Phonons Explorer...". A molecule, or no selection,
        /// gives "Vibrations Explorer...".
        /// </summary>
        private void UpdateVibrationalFrequenciesCommandHeader()
        {
            VibrationalFrequenciesCommandHeader = (PrimarySelection is not null &&
                                                    !PrimarySelection.IsMolecule) ? "Phonons Explorer..."
                                                                                  : "Vibrations Explorer...";
        }

        /// <summary>
        /// Shift is read at the moment of the call, so callers must run this again when the
        /// modifier state changes. With no primary selection the header keeps its previous text.
        /// "Stop Relaxing" overrides every other text while IsRelaxing is true. The method always
        /// returns true.
        /// </summary>
        public bool UpdateRelaxStructureCommandHeader()
        {
            bool shiftIsPressed = Keyboard.IsKeyDown(Key.LeftShift) ||
                                  Keyboard.IsKeyDown(Key.RightShift);

            if (PrimarySelection is not null)
            {
                if (shiftIsPressed)
                {
                    RelaxStructureCommandHeader = "Relax All Structures";
                }
                else
                {
                    if (PrimarySelection.IsMolecule)
                    {
                        RelaxStructureCommandHeader = "Relax Molecule";
                    }
                    else
                    {
                        RelaxStructureCommandHeader = "Relax Crystal";   //crystal
                    }
                }
            }

            if (PrimarySelection is not null)
            {
                if (PrimarySelection.IsRelaxing)
                    RelaxStructureCommandHeader = "Stop Relaxing";
            }

            return true;
        }

        private void UpdateAddHydrogensCommandHeader()
        {
            AddHydrogensCommandHeader = (PrimarySelection is not null && PrimarySelection.Structure.HasSelection) ? "Add Hydrogens To Selection"
                                                                                                                  : "Add Hydrogens";
        }

        private void UpdateTakeSnapshotCommandHeader()
        {
            // More than one selected structure gives the plural text. Zero or one gives the
            // singular.
            TakeSnapshotCommandHeader = SelectedStructures().Count() > 1 ? "Duplicate Structures"
                                                                         : "Duplicate Structure";
        }

        private void UpdateSpinCommandHeader()
        {
            SpinCommandHeader = (GraphView is not null && GraphView.IsAutoRotating) ? "Stop Spinning" : "Spin";
        }

        private void UpdateViewAlongSelectionCommandHeader()
        {
            // The cases are tried in order, so several selected atoms take precedence over a bond
            // or an atom vector. For example, two atoms and one bond give the atom texts. A single
            // atom falls through to the bond and vector checks.
            if (VMUtils.HasSelectedAtoms(GetStructures()) && VMUtils.NumSelectedAtoms(GetStructures()) > 1)
            {
                ViewAlongSelectionCommandHeader = "View Along Selected Atoms";
                ViewPerpendicularToSelectionCommandHeader = "View Perpendicular To Selected Atoms";
            }
            else if (VMUtils.NumSelectedBonds(GetStructures()) == 1)
            {
                ViewAlongSelectionCommandHeader = "View Along Selected Bond";
                ViewPerpendicularToSelectionCommandHeader = "View Perpendicular To Selected Bond";
            }
            else if (VMUtils.NumSelectedAtomVectors(GetStructures()) == 1)
            {
                ViewAlongSelectionCommandHeader = "View Along Selected Atom Vector";
                ViewPerpendicularToSelectionCommandHeader = "View Perpendicular To Selected Atom Vector";
            }
            else
            {
                ViewAlongSelectionCommandHeader = "View Along Selection";
                ViewPerpendicularToSelectionCommandHeader = "View Perpendicular To Selection";
            }
        }

        private void UpdateAnimateCommandHeader()
        {
            AnimateCommandHeader = (GraphView is not null && GraphView.IsAnimating) ? "Stop Playing" : "Play";
        }

        private void UpdateLabelCommandHeader()
        {
            LabelCommandHeader = (PrimarySelection is not null && PrimarySelection.Structure.AreAtomLabelsVisible()) ? "Hide Atom Labels"
                                                                                                                     : "Show Atom Labels";
        }

        private void UpdateLiveRotationHeader()
        {
            // Guid.Empty means there is no live rotation session. The "Disable" text also requires
            // a primary selection.
            LiveRotationHeader = (PrimarySelection is not null && LiveRotationSessionId != Guid.Empty) ? "Disable Live Rotation"
                                                                                                       : "Enable Live Rotation";
        }

        /// <summary>
        /// When the sidebar is shown and CheckWindowSize reports that the window is too small, the
        /// inspector is hidden to make room. The minimum window size is then recomputed from the
        /// new visibility.
        /// </summary>
        private void OnSidebarVisibleChanged()
        {
            OnViewItemChanged("Sidebar", SidebarVisible);

            if (SidebarVisible)
            {
                if (!CheckWindowSize())
                    InspectorVisible = false;
            }

            CalculateMinimumWindowSize();
        }

        private void OnInspectorVisibleChanged()
        {
            OnViewItemChanged("Inspector", InspectorVisible);

            // The reverse of OnSidebarVisibleChanged: with the sidebar showing and too little
            // room, the sidebar is hidden. If the sidebar is not visible, no check is made.
            if (SidebarVisible)
            {
                if (!CheckWindowSize())
                    SidebarVisible = false;
            }

            CalculateMinimumWindowSize();
        }

        private void OnLogVisibleChanged()
        {
            OnViewItemChanged("Log", LogVisible);
        }

        private void OnUseVerticalLayoutChanged()
        {
            UpdateLogHeight();
        }

        /// <summary>
        /// Stores the log size as a fraction of the middle view, using its width in vertical layout
        /// and its height otherwise. For example, a 150-pixel log in a 600-pixel-high view gives
        /// 0.25. UpdateLogHeight uses that fraction to rebuild the size after a resize, so 0.25 of
        /// 800 gives 200. Nothing is stored when the middle view has no height yet.
        /// </summary>
        public void OnLogHeightChanged()
        {
            double height = 0;

            if (UseVerticalLayout)
                height = LogHeight.Value >= MinLogWidth ? LogHeight.Value : MinLogWidth;
            else
                height = LogHeight.Value >= MinLogHeight ? LogHeight.Value : MinLogHeight;

            if (LogHeight.Value >= 0 && MiddleViewSize.Height > 0)
            {
                if (UseVerticalLayout)
                    LogRelativeHeight = LogHeight.Value / MiddleViewSize.Width;
                else
                    LogRelativeHeight = LogHeight.Value / MiddleViewSize.Height;
            }
        }

        /// <summary>
        /// The inverse of OnLogHeightChanged: it rebuilds LogHeight from LogRelativeHeight and the
        /// current middle view size. It is called when the layout orientation changes.
        /// </summary>
        public void UpdateLogHeight()
        {
            if (UseVerticalLayout)
                LogHeight = new GridLength(LogRelativeHeight * MiddleViewSize.Width);
            else
                LogHeight = new GridLength(LogRelativeHeight * MiddleViewSize.Height);
        }

        private void OnLogSearchTextChanged()
        {
            // The literal "Search" is treated like an empty box and cancels the search, so
            // placeholder text never becomes a query.
            if (LogSearchText != "Search" && !string.IsNullOrEmpty(LogSearchText))
                Appender.Search(LogSearchText);
            else
                Appender.CancelSearch();
        }

        private void OnGridVisibleChanged()
        {
            OnViewItemChanged("Grid", GridVisible);
            // The grid is part of the drawn scene, so it needs a full redraw instead of only a
            // menu text change.
            GraphView.Draw();
        }

        private void OnRulerVisibleChanged()
        {
            OnViewItemChanged("Ruler", RulerVisible);
            CalculateMinimumWindowSize();
        }

        private void OnLegendVisibleChanged()
        {
            // Hiding the legend also closes the Selection inspector. OnScaleBarVisibleChanged
            // below does the same for the scale bar.
            GraphView.Legend.ShowLegend = LegendVisible;

            if (!LegendVisible)
            {
                SelectionInspector = null;
                SelectionInspectorVisible = false;
            }
        }

        private void OnScaleBarVisibleChanged()
        {
            GraphView.ScaleBar.IsVisible = ScaleBarVisible;

            if (!ScaleBarVisible)
            {
                SelectionInspector = null;
                SelectionInspectorVisible = false;
            }
        }

        /// <summary>
        /// Finds the first View menu option whose text contains the pane name and sets it to "Hide
        /// X" when the pane is visible, or "Show X" when it is hidden. For the four utility panes,
        /// UtilitiesVisible becomes false and the Utilities item checked only when all of them are
        /// hidden. Any visible pane sets UtilitiesVisible true and leaves IsChecked unchanged.
        /// </summary>
        private void OnViewItemChanged(string text, bool value)
        {
            var item = ViewToolbarItem.ContextMenuItems.FirstOrDefault(i => i is CMToolbarMenuOption && (i as CMToolbarMenuOption).Text.Contains(text)) as CMToolbarMenuOption;

            if (item is not null)
                item.Text = value ? "Hide " + text : "Show " + text;

            if (text == "Inspector" || text == "Log" || text == "Sidebar" || text == "Ruler")
            {
                if (UtilitiesToolbarItem is not null)
                {
                    if (!LogVisible && !InspectorVisible && !SidebarVisible && !RulerVisible)
                    {
                        UtilitiesToolbarItem.IsChecked = true;
                        UtilitiesVisible = false;
                    }
                    else
                        UtilitiesVisible = true;
                }
            }
        }

        /// <summary>
        /// The inspector tabs are mutually exclusive. Showing one clears the others through the
        /// chained assignment, then sets the group flags: Info and Model clear
        /// StructureInspectorVisible, Atoms and Bonds set it, and only Model sets
        /// ExtrasInspectorVisible. SelectedInspectorTab is recomputed after the flags are set.
        /// Hiding a tab does nothing. Only the Info and Atoms handlers skip their work while
        /// Updating is true.
        /// </summary>
        private void OnInfoInspectorVisibleChanged()
        {
            if (Updating)
                return;

            if (InfoInspectorVisible)
            {
                RenderInspectorVisible = SelectionInspectorVisible = VolumeInspectorVisible = PlanesInspectorVisible = BondsInspectorVisible = ModelInspectorVisible = AtomsInspectorVisible = false;
                StructureInspectorVisible = false;
                ExtrasInspectorVisible = false;

                SelectedInspectorTab = GetInspectorTabChoice();
            }
        }

        /// <summary>
        /// Same pattern as the Info handler, but Atoms belongs to the structure group, so
        /// StructureInspectorVisible is set to true.
        /// </summary>
        private void OnAtomsInspectorVisibleChanged()
        {
            if (Updating)
                return;

            if (AtomsInspectorVisible)
            {
                RenderInspectorVisible = SelectionInspectorVisible = VolumeInspectorVisible = PlanesInspectorVisible = BondsInspectorVisible = ModelInspectorVisible = InfoInspectorVisible = false;
                StructureInspectorVisible = true;
                ExtrasInspectorVisible = false;

                SelectedInspectorTab = GetInspectorTabChoice();
            }
        }

        /// <summary>
        /// Unlike the Info and Atoms handlers, this has no Updating check, so it also runs during
        /// updates.
        /// </summary>
        private void OnBondsInspectorVisibleChanged()
        {
            if (BondsInspectorVisible)
            {
                RenderInspectorVisible = SelectionInspectorVisible = VolumeInspectorVisible = PlanesInspectorVisible = ModelInspectorVisible = InfoInspectorVisible = AtomsInspectorVisible = false;
                StructureInspectorVisible = true;
                ExtrasInspectorVisible = false;

                SelectedInspectorTab = GetInspectorTabChoice();
            }
        }

        /// <summary>
        /// Model is the only tab that sets ExtrasInspectorVisible. Like the Bonds handler, it has
        /// no Updating check.
        /// </summary>
        private void OnModelInspectorVisibleChanged()
        {
            if (ModelInspectorVisible)
            {
                RenderInspectorVisible = SelectionInspectorVisible = VolumeInspectorVisible = PlanesInspectorVisible = InfoInspectorVisible = BondsInspectorVisible = AtomsInspectorVisible = false;
                StructureInspectorVisible = false;
                ExtrasInspectorVisible = true;

                SelectedInspectorTab = GetInspectorTabChoice();
            }
        }

        #endregion Events
    }
}
