/*
 * Runs the main window's calculation commands: syncing structures to the primary selection,
 * building interpolated structures between neighbours, and a set of crystal and molecule analyses.
 * Most analysis commands follow one pattern. A dialog gets one parameter set carrying the crystal
 * and writes its answers into a second set. The parsed answers are packed into a Tuple and handed
 * to a BackgroundWorker. DoWork runs the crystal calculation off the UI thread through a
 * ProgressManager, ProgressChanged advances the MessageSender bar, and RunWorkerCompleted
 * registers any new dataset, replots and hides the message. Simpler commands publish a text report
 * through WindowLogEvent or open the log.
 */
using AutoMapper;
using AlreDor.Model;
using AlreDor.Services;
using CMDragDrop.Wpf;
using CMUtils;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace AlreDor.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        /// <summary>
        /// Background body of structure sync. It saves an undo document before any structure
        /// changes, then calls Synchronize on every other unlocked structure against
        /// PrimarySelection with the atoms, bonding and distance settings.
        /// </summary>
        private void SynchronizationThread_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            // Speedy mode only skips the status text; the undo save below happens in both modes.
            if (!IsSpeedySync)
            {
                // UI objects may only be touched on the dispatcher thread, so the message is
                // marshalled with Invoke, which blocks this worker until it has run.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageSender.Show(string.Format("Saving undo states for {0} structures...", Structures.Count));
                }, DispatcherPriority.Normal);
            }
            VMUndo.Instance.SaveUndoDocument();

            // Locked structures and the primary selection itself are left out, and ToList fixes
            // the set for the parallel loop. E.g. 5 structures with 1 locked and 1 primary gives 3
            // to sync.
            var mStructuresToBeSynced = Structures.Where(s => !s.IsLocked && (s != PrimarySelection)).ToList();
            
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The last argument sets the progress total, which ProgressChanged advances once
                // per structure. Cancel only sets CancellationPending: iterations already running
                // finish, and only those not yet started are skipped.
                MessageSender.Show("Synchronizing structures...", new DelegateCommand(() => worker.CancelAsync()), mStructuresToBeSynced.Count);
            }, DispatcherPriority.Normal);
            
            LastSynchronizingStructure = 0;

            // Structures are synced concurrently, so iterations end in no fixed order;
            // ReportProgress passes the loop index, which the handler ignores.
            Parallel.For(0, mStructuresToBeSynced.Count, (iStructure) =>
            {
               
                if (!worker.CancellationPending)
                {
                    var structure = mStructuresToBeSynced[iStructure];

                    worker.ReportProgress(iStructure);
                    structure.Structure.Synchronize(PrimarySelection.Structure, SynchronizeAtoms, SynchronizeBonding, SyncDistance);
                    // Bond rebuilding is sent to the UI thread because it changes view-model
                    // state; it is skipped when bonding sync is off.
                    if (SynchronizeBonding) Application.Current.Dispatcher.Invoke(() => structure.UpdateBonds());
                }
            });
        }

        /// <summary>
        /// Raised on the UI thread once the loop has ended or been cancelled. It clears
        /// IsSynchronizing, refreshes previews, records the list change for undo and replots
        /// everything.
        /// </summary>
        private void SynchronizationThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            MessageSender.Hide();
            IsSynchronizing = false;
            UpdatePreviews();
            VMUndo.Instance.NoteStructuresListChanged();
            ReplotAndUpdatePreview(null, false);
        }

        /// <summary>
        /// Each synced structure moves the bar one step.
        /// </summary>
        private void SynchronizationThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            MessageSender.IncrementProgress();
        }



        /// <summary>
        /// Inserts NumInterpolations generated structures between each neighbouring pair. With
        /// exactly two visible structures only those two are used and replaced; otherwise every
        /// structure is used in list order and the whole list is replaced. Fewer than two
        /// structures does nothing.
        /// </summary>
        private void OnInterpolateStructuresCommand()
        {
            if (Structures.Count < 2) return;

            // What structures should we interpolate between?
            List<CMStructure> SortedStructures = null;
            bool OnlyShowingSomeStructures = false;
            IEnumerable<CMStructure> VisibleStructs = VMUtils.VisibleStructures(GetStructures());
            // Any other visible count, such as one or three, falls back to all structures.
            if ((VisibleStructs!=null) && (VisibleStructs.Count()==2))
            {
                //
                // If we're looking at specific structures that are visible, use those
                //
                OnlyShowingSomeStructures = true;
                SortedStructures = VisibleStructs.ToList();
            } else {
                //
                // Otherwise, use all structures
                //
                SortedStructures = GetStructures().ToList();
            }

            // Prompt for number of interpolations
            NavigationParameters InputParams = new NavigationParameters();
            // Convention used throughout: OutputParams carries values into the dialog, and
            // InputParams receives its answers.
            NavigationParameters OutputParams = new NavigationParameters();
            OutputParams.Add("NumSourceStructures", SortedStructures.Count);
            bool? result = NavigationService.ShowInterpolateStructures(OutputParams, InputParams);
            if (result == true)
            {
                int NumInterpolations = Convert.ToInt32(InputParams["NumInterpolations"]);
                int NumStructuresToAdd = Convert.ToInt32(InputParams["NumStructuresToAdd"]);
                // Confirmation is only asked when there is more than one interpolation per pair
                // and the added count exceeds 100.
                if ((NumInterpolations > 1) && (NumStructuresToAdd > 100))
                {
                    //
                    // Ask for confirmation if adding a lot of structures
                    //
                    if (!DisplayMessage.Show(string.Format(CultureInfo.InvariantCulture, "Are you sure you want to add {0} structures?", NumStructuresToAdd), "Adding too many structures will make file sizes larger and may impair performance. Try using fewer interpolations?", "Continue", "Cancel"))
                    {
                        // Declining reopens the dialog by calling this command again, so smaller
                        // numbers can be chosen. The return stops this outer call from going on
                        // with the rejected values.
                        OnInterpolateStructuresCommand();
                        return;
                    }
                }

                //
                // Interpolate
                //
                List<CMStructure> Interpolated = new List<CMStructure>();
                // For n sources and k interpolations the list ends with n + (n-1)*k entries. Each
                // pair adds its first member plus k new ones, and the last source is appended
                // after the loop. E.g. 3 sources with 2 interpolations gives 3 + 2*2 = 7.
                for (int i=0;i< SortedStructures.Count - 1; i++)
                {
                    CMStructure Structure1 = SortedStructures[i];
                    CMStructure Structure2 = SortedStructures[i + 1];
                    Interpolated.Add(Structure1);
                    for (int j=1;j<=NumInterpolations; j++)
                    {
                        // Param is spaced evenly and strictly between 0 and 1. With 3
                        // interpolations Param is 0.25, 0.5, 0.75, and the weight passed on,
                        // Param2, is 0.75, 0.5, 0.25.
                        double Param = (1.0 * j) / (NumInterpolations + 1.0);
                        double Param2 = (1 - Param);
                        CMStructure InterpolatedStructure = null;
                        // Whether a molecule or a crystal is built is decided by the first
                        // structure of the pair.
                        if (Structure1.IsMolecule)
                        {
                            InterpolatedStructure = FactoryService.NewMolecule(Structure1, Structure2, Param2);
                        }
                        else
                        {
                            InterpolatedStructure = FactoryService.NewCrystal(Structure1, Structure2, Param2);
                        }
                        // The first failed pair ends the whole command before the document list is
                        // touched, so nothing from this run is kept.
                        if (InterpolatedStructure == null)
                        {
                            string Alert = string.Format(CultureInfo.InvariantCulture, "ZalsaTor was unable to interpolate between structures \" {0}\" and \"{1}\". Please ensure that all structures have the same number of atoms (in the unit cell) with matching occupancies.", Structure1.Name, Structure2.Name);
                            DisplayMessage.ShowAlert("Interpolation failed!", Alert);
                            return;
                        }
                        Interpolated.Add(InterpolatedStructure);
                    }
                }
                Interpolated.Add(SortedStructures.Last());
                RestoringState = true; // To make undo work properly
                if (OnlyShowingSomeStructures)
                {
                    //
                    // Insert new structures *after* first visible structure
                    //
                    List<CMStructure> NewList = new List<CMStructure>();
                    var AddedInterpolations = false;
                    // All visible structures are replaced. The interpolated list goes where the
                    // first visible one stood, later visible ones are dropped, and hidden ones
                    // stay in order. E.g. [A hidden, B visible, C hidden, D visible] becomes [A,
                    // B, new..., D, C].
                    foreach (CMStructure structure in GetStructures())
                    {
                        if (structure.Visible)
                        {
                            if (!AddedInterpolations)
                            {
                                foreach (CMStructure addit in Interpolated)
                                {
                                    NewList.Add(addit);
                                }
                                AddedInterpolations = true;
                            }
                        }
                        else
                        {
                            NewList.Add(structure);
                        }
                    }
                    // Every current structure is deselected before replacing, so only the
                    // structure chosen below ends up selected.
                    foreach (VMStructure structure in Structures)
                    {
                        structure.Selected = false;
                    }
                    ReplaceStructures(NewList);
                }
                else
                {
                    //
                    // Replace all structures with new stuff
                    //
                    foreach (VMStructure structure in Structures)
                    {
                        structure.Selected = false;
                    }
                    ReplaceStructures(Interpolated);
                }
                // The first entry of the new list becomes selected and primary. In the
                // visible-only case it is the first interpolated structure only when no hidden
                // structure comes before it.
                VMStructure JustCreated = Structures.First();
                JustCreated.Selected = true;
                PrimarySelection = JustCreated;
                GraphView.Draw();
                GraphView.DrawAnnotations();
            }
            // Reached whether or not the dialog was accepted.
            RestoringState = false;
        }

        //-----------------------------------------------------------------------------
        //
        // Analysis commands
        //
        #region Analysis commands

         private void OnAngleCommand()
        {
            // Opens the angle calculator on CurrentStructure; the output set is not read
            // afterwards.
            NavigationParameters output = new NavigationParameters();
            NavigationParameters input = new NavigationParameters();
            input.Add("Structure", CurrentStructure);
            NavigationService.ShowAngleCalculator(input, output);
        }

        /// <summary>
        /// Same pattern as the angle calculator, for d-spacings.
        /// </summary>
        private void OnDSpacingCalculatorCommand()
        {
            NavigationParameters output = new NavigationParameters();
            NavigationParameters input = new NavigationParameters();
            input.Add("Structure", CurrentStructure);
            NavigationService.ShowDSpacingCalculator(input, output);
        }

        private void OnPorosityCommand()
        {
            // Formats the porosity report of the primary selection and posts it to the log through
            // the event aggregator.
            string strPores = PrimarySelection.Structure.PrintPorosity();
            EventAggregator.GetEvent<WindowLogEvent>().Publish(strPores);
        }

        private void OnPlanarPackingFactorsCommand()
        {
            // Uses CurrentCrystal rather than PrimarySelection, and posts the text to the log.
            string PackingFactors = CurrentCrystal.PrintPlanarPackingFactors();
            EventAggregator.GetEvent<WindowLogEvent>().Publish(PackingFactors);
        }

        private void OnCalculateVanDerWaalsVolumeForSelectedMoleculeCommand()
        {
            CalculateVolumeForSelectedMoleculeUsingVanDerWaalsRadii(true);
        }

        private void OnCalculateSpaceFillingVolumeForSelectedMoleculeCommand()
        {
            CalculateVolumeForSelectedMoleculeUsingVanDerWaalsRadii(false);
        }

        /// <summary>
        /// Shared by the two volume commands: the van der Waals command passes true and the
        /// space-filling command passes false.
        /// </summary>
        private void CalculateVolumeForSelectedMoleculeUsingVanDerWaalsRadii(bool useVanDerWaalsRadii)
        {
            //
            // Find selected atoms
            //
            if (VMUtils.HasSelection(VMUtils.VisibleStructures(GetStructures())))
            {
                LogVisible = true;
                foreach (CMStructure structure in VMUtils.VisibleStructures(GetStructures()))
                {
                    // Only visible structures with a selection are measured, and each is measured
                    // on its own.
                    if (structure.HasSelection)
                    {
                        //
                        // Select only contiguous visible fragment
                        //
                        structure.SelectFragment();
                        //
                        // Calculate enclosed volume of selected atoms
                        //
                        structure.CalculateVolumeOfSelectedAtoms(useVanDerWaalsRadii, null);
                    }
                }
            } else
            {
                // Shown when no visible structure has a selection; nothing is computed.
                DisplayMessage.ShowAlert("No atoms selected", "Please select at least one atom in the molecule you wish to measure");
            }
        }

        private void OnFindCavitiesCommand()
        {
            // Asks for a minimum cavity radius, whether hidden atoms count as voids and whether to
            // draw the result, then runs the search on a background worker.
            if (CurrentCrystal == null) return;
            // Ask for minimum radius, and visualize or not
            var input = new NavigationParameters();
            var output = new NavigationParameters();
            output.Add("Crystal", CurrentCrystal);
            var result = NavigationService.ShowVisualizeCavities(output, input);
            if (result == true)
            {
                //
                // Parse input as radius
                //
                double MinCavityRadius = Convert.ToDouble(input["MinCavityRadius"]);
                bool Visualize = Convert.ToBoolean(input["Visualize"]);
                bool TreatHiddenAtomsAsVoids = Convert.ToBoolean(input["TreatHiddenAtomsAsVoids"]);
                //
                // Run the algorithm on background thread...
                //
                BackgroundWorker cavitiesThread = new BackgroundWorker();
                cavitiesThread.WorkerReportsProgress = true;
                cavitiesThread.WorkerSupportsCancellation = true;
                cavitiesThread.DoWork += CavitiesThread_DoWork;
                cavitiesThread.RunWorkerCompleted += CavitiesThread_RunWorkerCompleted;
                cavitiesThread.ProgressChanged += CavitiesThread_ProgressChanged;

                // The cancel button calls CancelAsync on this worker.
                MessageSender.Show("Searching for cavities...", new DelegateCommand(() => cavitiesThread.CancelAsync()), double.MaxValue);

                // Tuple order is radius, hidden-atoms-as-voids, visualize. DoWork passes Item1 to
                // Item3 to FindCavities in this order, so both places must change together.
                cavitiesThread.RunWorkerAsync(new Tuple<double, bool, bool>(MinCavityRadius, TreatHiddenAtomsAsVoids,Visualize));
            }
        }

        private void CavitiesThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. The ProgressManager wraps the worker, its event args and
            // MessageSender, so FindCavities reports progress and cancellation through it.
            var progressManager = new ProgressManager(sender as BackgroundWorker, e, MessageSender);
            var args = e.Argument as Tuple<double, bool, bool>;
            CurrentCrystal.FindCavities(args.Item1, args.Item2, args.Item3, progressManager);
        }

        private void CavitiesThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // After cancellation no result is read; only a subtitle is shown. Otherwise an empty
            // site list raises an alert quoting the minimum radius, and found sites are drawn only
            // when Visualize was chosen.
            if (!e.Cancelled)
            {
                MessageSender.Hide();
                var result = e.Result as FindCavitiesResult;
                if (result.CavitySites.Count == 0)
                {
                    // {0:G} prints the radius in general format, e.g. 1.5 as "1.5".
                    DisplayMessage.ShowAlert(
                        string.Format(CultureInfo.InvariantCulture, "No cavities found larger than {0:G} Å", result.MinRadius),
                        "Try changing the minimum radius or hide some sites in the crystal"
                        );
                }
                else
                {
                    if (result.Visualize)
                        CurrentCrystal.VisualizeCavities(result.CavitySites);
                }
            }
            else
            {
                MessageSender.Hide();
                DisplayMessage.ShowSubtitle("Search cancelled", true);
            }
            // Both branches replot the crystal and refresh the preview.
            CurrentCrystal.ReplotAndUpdatePreview();
            ReplotAndUpdatePreview(CurrentCrystal);
        }

        private void CavitiesThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Show is called again with the reported percentage before the increment, which
            // replaces the preparing text.
            MessageSender.Show("Searching for cavities...", null, e.ProgressPercentage);
            MessageSender.IncrementProgress();
        }

        private void OnAtomDensityMapCommand()
        {
            // Asks for voxel size and hidden-atom handling, then computes an atom density map on a
            // background worker.
            if (CurrentCrystal == null) return;
            // Ask for voxel size
            var input = new NavigationParameters();
            var output = new NavigationParameters();
            output.Add("Crystal", CurrentCrystal);
            var result = NavigationService.ShowVisualizeAtomDensity(output, input);
            if (result == true)
            {
                //
                // Parse input
                //
                double VoxelSize = Convert.ToDouble(input["VoxelSize"]);
                bool TreatHiddenAtomsAsVoids = Convert.ToBoolean(input["TreatHiddenAtomsAsVoids"]);
                
                //
                // Run the algorithm on background thread...
                //
                BackgroundWorker atomDensityThread = new BackgroundWorker();
                atomDensityThread.WorkerReportsProgress = true;
                atomDensityThread.WorkerSupportsCancellation = true;
                atomDensityThread.DoWork += AtomDensityThread_DoWork;
                atomDensityThread.RunWorkerCompleted += AtomDensityThread_RunWorkerCompleted;
                atomDensityThread.ProgressChanged += AtomDensityThread_ProgressChanged;

                MessageSender.Show("Preparing to generate atom density map...", new DelegateCommand(() => atomDensityThread.CancelAsync()), double.MaxValue);

                atomDensityThread.RunWorkerAsync(new Tuple<double,bool>(VoxelSize, TreatHiddenAtomsAsVoids));
            }
        }

        private void AtomDensityThread_DoWork(object sender, DoWorkEventArgs e)
        {
            var progressManager = new ProgressManager(sender as BackgroundWorker, e, MessageSender);
            var args = e.Argument as Tuple<double,bool>;
            CurrentCrystal.VisualizeAtomDensity(args.Item1, args.Item2, progressManager);
        }

        private void AtomDensityThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Registers the crystal's newest dataset, Datasets.Last(), with the volumetric data
            // view before replotting.
            VMVolumetricData.AddDataset(CurrentCrystal.Datasets.Last(), false);
            CurrentCrystal.ReplotAndUpdatePreview();
            ReplotAndUpdatePreview(CurrentCrystal, false);
            MessageSender.Hide();
        }

        private void AtomDensityThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            MessageSender.Show("Generating atom density map...", null, e.ProgressPercentage);
            MessageSender.IncrementProgress();
        }

        private void OnMolecularSurfaceCommand()
        {
            // Requires a crystal and a selection in a visible structure. The selection is first
            // extended to whole molecules, then the shared volume flow runs with the molecular
            // surface dialog.
            if ((CurrentCrystal != null) && VMUtils.HasSelection(VMUtils.VisibleStructures(GetStructures())))
            {
                VMSelection.SelectMolecule(false);
                VisualizeVolume((input, output) => NavigationService.ShowVisualizeMolecularSurface(input, output));
            }
        }

        private void OnFilledSpaceCommand()
        {
            // Shared volume flow with the filled-space dialog.
            VisualizeVolume((input, output) => NavigationService.ShowVisualizeFilledSpace(input, output));
        }

        private void OnVoidSpaceCommand()
        {
            // Shared volume flow with the void-space dialog.
            VisualizeVolume((input, output) => NavigationService.ShowVisualizeVoidSpace(input, output));
        }

        private void VisualizeVolume(Func<NavigationParameters, NavigationParameters, bool?> navigationFunc)
        {
            if (CurrentCrystal == null) return;

            // Ask for voxel size
            var input = new NavigationParameters();
            var output = new NavigationParameters();
            output.Add("Crystal", CurrentCrystal);
            // The set carrying the crystal goes in first and the answer set second. So in the
            // callers' lambdas, the parameter named input holds the crystal set.
            var result = navigationFunc(output, input);
            if (result == true)
            {
                bool ShowVoids = Convert.ToBoolean(input["ShowVoids"]);
                double VoxelSize = Convert.ToDouble(input["VoxelSize"]);
                bool TreatHiddenAtomsAsVoids = Convert.ToBoolean(input["TreatHiddenAtomsAsVoids"]);
                bool SelectedAtomsOnly = Convert.ToBoolean(input["SelectedAtomsOnly"]);
                // SurfaceType must arrive as a CMSurfaceType; .Value throws
                // InvalidOperationException when the entry is null or of another type.
                CMSurfaceType SurfaceType = (input["SurfaceType"] as CMSurfaceType?).Value;
                bool MakePeriodic = Convert.ToBoolean(input["MakePeriodic"]);
                bool ApproximateRadii = false;
                double VanderWaalsScale = 0.0;
                // Maps the surface type to two settings. Space filling uses no radius
                // approximation and scale 0, van der Waals approximates radii with scale 0, and
                // solvent excluded approximates radii and passes the probe radius as the scale.
                // Any other value returns without starting a worker.
                switch (SurfaceType)
                {
                    case CMSurfaceType.kSurfaceTypeSpaceFilling:
                        ApproximateRadii = false;
                        VanderWaalsScale = 0.0;
                        break;

                    case CMSurfaceType.kSurfaceTypeVanDerWaals:
                        ApproximateRadii = true;
                        VanderWaalsScale = 0.0;
                        break;

                    case CMSurfaceType.kSurfaceTypeSolventExcluded:
                        ApproximateRadii = true;
                        VanderWaalsScale = Convert.ToDouble(input["ProbeRadius"]);
                        break;

                    default:
                        return;
                }
                //
                // Run the algorithm on background thread...
                //
                BackgroundWorker surfaceThread = new BackgroundWorker();
                surfaceThread.WorkerReportsProgress = true;
                surfaceThread.WorkerSupportsCancellation = true;
                surfaceThread.DoWork += SurfaceThread_DoWork;
                surfaceThread.RunWorkerCompleted += SurfaceThread_RunWorkerCompleted;
                surfaceThread.ProgressChanged += SurfaceThread_ProgressChanged;

                MessageSender.Show("Preparing to generate solvent-excluded surface...", new DelegateCommand(() => surfaceThread.CancelAsync()), double.MaxValue);

                // Item1 is the inverse of ShowVoids. DoWork forwards Item1 to Item7 to
                // VisualizeFilledSpace by position, so this order must match that call.
                surfaceThread.RunWorkerAsync(new Tuple<bool,double, bool, bool, double, bool, bool>(!ShowVoids, VanderWaalsScale, SelectedAtomsOnly, TreatHiddenAtomsAsVoids, VoxelSize, ApproximateRadii,MakePeriodic));
            }
        }

        private void SurfaceThread_DoWork(object sender, DoWorkEventArgs e)
        {
            var progressManager = new ProgressManager(sender as BackgroundWorker, e, MessageSender);
            var args = e.Argument as Tuple<bool, double, bool, bool, double, bool, bool>;
            CurrentCrystal.VisualizeFilledSpace(args.Item1,args.Item2,args.Item3,args.Item4,args.Item5,args.Item6,args.Item7,progressManager);
        }

        private void SurfaceThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only an uncancelled run adds the newest dataset; the replot and hide happen either
            // way.
            if (!e.Cancelled)
                VMVolumetricData.AddDataset(CurrentCrystal.Datasets.Last(), false);
            CurrentCrystal.ReplotAndUpdatePreview();
            ReplotAndUpdatePreview(CurrentCrystal, false);
            MessageSender.Hide();
        }

        private void SurfaceThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The progress text uses the solvent-excluded wording for every surface type.
            MessageSender.Show("Generating solvent-excluded surface...", null, e.ProgressPercentage);
            MessageSender.IncrementProgress();
        }

        private void OnDistanceMapCommand()
        {
            // Asks for voxel size, hidden-atom handling and whether to use van der Waals radii,
            // then builds a distance map in the background.
            if (CurrentCrystal == null) return;

            // Ask for voxel size
            var input = new NavigationParameters();
            var output = new NavigationParameters();
            output.Add("Crystal", CurrentCrystal);
            var result = NavigationService.ShowVisualizeDistance(output, input);
            if (result == true)
            {
                double VoxelSize = Convert.ToDouble(input["VoxelSize"]);
                bool TreatHiddenAtomsAsVoids = Convert.ToBoolean(input["TreatHiddenAtomsAsVoids"]);
                bool UseVanderWaalsRadii = Convert.ToBoolean(input["UseVanderWaalsRadii"]);
                //
                // Run the algorithm on background thread...
                //
                BackgroundWorker distanceThread = new BackgroundWorker();
                distanceThread.WorkerReportsProgress = true;
                distanceThread.WorkerSupportsCancellation = true;
                distanceThread.DoWork += DistanceThread_DoWork;
                distanceThread.RunWorkerCompleted += DistanceThread_RunWorkerCompleted;
                distanceThread.ProgressChanged += DistanceThread_ProgressChanged;

                MessageSender.Show("Preparing to generate distance map...", new DelegateCommand(() => distanceThread.CancelAsync()), double.MaxValue);

                distanceThread.RunWorkerAsync(new Tuple<double, bool, bool>(VoxelSize, TreatHiddenAtomsAsVoids, UseVanderWaalsRadii));
            }
        }

        private void DistanceThread_DoWork(object sender, DoWorkEventArgs e)
        {
            var progressManager = new ProgressManager(sender as BackgroundWorker, e, MessageSender);
            var args = e.Argument as Tuple<double, bool, bool>;
            CurrentCrystal.VisualizeDistances(args.Item1, args.Item2, args.Item3, progressManager);
        }

        private void DistanceThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Same completion pattern as the surface worker: add the dataset only when not
            // cancelled, then replot and hide.
            if (!e.Cancelled)
                VMVolumetricData.AddDataset(CurrentCrystal.Datasets.Last(), false);
            CurrentCrystal.ReplotAndUpdatePreview();
            ReplotAndUpdatePreview(CurrentCrystal, false);
            MessageSender.Hide();
        }

        private void DistanceThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            MessageSender.Show("Generating distance map...", null, e.ProgressPercentage);
            MessageSender.IncrementProgress();
        }

        private void OnElectronDensityMapCommand()
        {
            // Asks for voxel size, resolution and symmetry use, then computes the unit-cell
            // electron density in the background.
            if (CurrentCrystal == null) return;
            // Ask for voxel size
            var input = new NavigationParameters();
            var output = new NavigationParameters();
            output.Add("Crystal", CurrentCrystal);
            var result = NavigationService.ShowElectronDensityMap(output, input);
            if (result == true)
            {
                //
                // Parse input
                //
                double VoxelSize = Convert.ToDouble(input["VoxelSize"]);
                double Resolution = Convert.ToDouble(input["Resolution"]);
                bool UseSymmetry = Convert.ToBoolean(input["UseSymmetry"]);
                //
                // Run the algorithm on background thread...
                //
                BackgroundWorker electronDensityThread = new BackgroundWorker();
                electronDensityThread.WorkerReportsProgress = true;
                electronDensityThread.WorkerSupportsCancellation = true;
                electronDensityThread.DoWork += ElectronDensityThread_DoWork;
                electronDensityThread.RunWorkerCompleted += ElectronDensityThread_RunWorkerCompleted;
                electronDensityThread.ProgressChanged += ElectronDensityThread_ProgressChanged;

                MessageSender.Show("Preparing to generate electron density map...", new DelegateCommand(() => electronDensityThread.CancelAsync()), double.MaxValue);

                electronDensityThread.RunWorkerAsync(new Tuple<double,double,bool>(VoxelSize,Resolution,UseSymmetry));
            }
        }

        private void ElectronDensityThread_DoWork(object sender, DoWorkEventArgs e)
        {
            var progressManager = new ProgressManager(sender as BackgroundWorker, e, MessageSender);
            var args = e.Argument as Tuple<double,double,bool>;
            List<string> AtomsMissingScatteringFactors;
            // Matches the crystal's elements against the loaded ScatteringFactors table. Missing
            // symbols raise an alert, but the calculation below still runs with the matched
            // factors.
            var ScatteringFactorsForCrystal = CurrentCrystal.IndexScatteringFactors(ScatteringFactors, out AtomsMissingScatteringFactors);
            if (AtomsMissingScatteringFactors!=null)
            {
                string Msg = "No atomic scattering factor data for element symbol";
                // Two symbols give "...element symbols: 'Fe', 'O'"; a single symbol keeps the
                // singular word.
                if (AtomsMissingScatteringFactors.Count > 1)
                {
                    Msg += "s";
                }
                Msg += ": ";
                foreach (string AtomSymbol in AtomsMissingScatteringFactors)
                {
                    Msg += string.Format(CultureInfo.InvariantCulture, "'{0}'", AtomSymbol);
                    // A comma follows every symbol except the last, found by its position in the
                    // list.
                    if (AtomsMissingScatteringFactors.IndexOf(AtomSymbol) < (AtomsMissingScatteringFactors.Count - 1))
                    {
                        Msg += ", ";
                    }
                }
                DisplayMessage.ShowAlert("Error matching atomic scattering factors!", Msg);
            }
            CurrentCrystal.ElectronDensityInUnitCell(args.Item1, args.Item2, args.Item3, ScatteringFactorsForCrystal, progressManager);
        }

        private void ElectronDensityThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // On success the result supplies the voxel count and DMin for the subtitle, e.g. DMin
            // 0.5 shown as "0.500", and the voxel buffer is turned into a visualization. On
            // cancellation only a subtitle is shown.
            if (!e.Cancelled)
            {
                var result = e.Result as ElectronDensityResult;
                string Subtitle = string.Format(CultureInfo.InvariantCulture, "Generated electron density across {0} points with resolution {1:F3} Å (see Log for details)", result.NumVoxelsXYZ, result.DMin);
                DisplayMessage.ShowSubtitle(Subtitle, true);
                MessageSender.Show("Visualizing results...", null, 0);
                CurrentCrystal.VisualizeElectronDensityWithVoxels(result.VoxelsPtr,result.NumVoxels);
                MessageSender.Show("Plotting data...", null, 0);
            }
            else
            {
                DisplayMessage.ShowSubtitle("Calculation cancelled", true);
            }
            // Both branches refresh the lattice plane and volumetric data views before replotting
            // and hiding the message.
            VMLatticePlanes.Update();
            VMVolumetricData.Update();
            CurrentCrystal.ReplotAndUpdatePreview();
            ReplotAndUpdatePreview(CurrentCrystal, false);
            MessageSender.Hide();
        }

        private void ElectronDensityThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            MessageSender.Show("Generating electron density map...", null, e.ProgressPercentage);
            MessageSender.IncrementProgress();
        }

        private void OnPrintVisibleCoordinatesCommand()
        {
            // Prints the primary selection's visible coordinates, then opens the log.
            PrimarySelection.Structure.PrintVisibleCoordinates();
            LogVisible = true;
        }

        private void OnPrintVisibleBondsCommand()
        {
            PrimarySelection.Structure.PrintVisibleBonds();
            LogVisible = true;
        }

        private void OnPrintVisibleAnglesCommand()
        {
            PrimarySelection.Structure.PrintVisibleAngles();
            LogVisible = true;
        }

        private void OnPrintDistancesAndAnglesCommand()
        {
           // Unlike the Print commands above, these build a string and publish it via
           // WindowLogEvent without setting LogVisible.
           var strDistance= PrimarySelection.Structure.DistancesAndAnglesString();
            EventAggregator.GetEvent<WindowLogEvent>().Publish(strDistance);
        }

        private void OnPrintVisibleCoordinationCommand()
        {
            var str = PrimarySelection.Structure.VisibleCoordinationString();
            EventAggregator.GetEvent<WindowLogEvent>().Publish(str);
        }

        private void OnPrintCrystalCoordinationCommand()
        {
            var str = PrimarySelection.Structure.CrystalCoordinationString();
            EventAggregator.GetEvent<WindowLogEvent>().Publish(str);
        }

        private void OnPrintPolyhedralDistortionIndicesCommand()
        {
            var str = PrimarySelection.Structure.PolyhedralDistortionIndicesString();
            EventAggregator.GetEvent<WindowLogEvent>().Publish(str);
        }

        private void OnPrintVisibleMoleculesCommand()
        {
           // The primary selection is cast to CMCrystal. A false return shows the no-molecule
           // alert; otherwise the log is opened.
           if(!(PrimarySelection.Structure as CMCrystal).PrintVisibleMolecules())
            {
                DisplayMessage.ShowNoMoleculeAlert();
            }
            else LogVisible = true;
        }

        #endregion
    }
}
