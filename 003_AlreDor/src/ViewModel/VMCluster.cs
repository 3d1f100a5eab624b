/*
 * Keeps the cluster sheet's inputs (a radius band plus either a site label or the current
 * selection) in step with a CMStructure, and has the structure rebuild its cluster when they
 * change. Update loads labels and selection state with Updating raised, so the Label and
 * AroundSelection setters skip their rebuilds, then rebuilds once. The radius, label and selection
 * setters, the reset command and Update lead to ClusterChanged, which picks selection or label
 * mode and publishes an auto-centre event after each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Ioc;
using CMUtils;
using AlreDor.Model;
using AlreDor.Services;
using Prism.Events;

namespace AlreDor.ViewModel
{
    public class VMCluster : VMInspectorPanelBase
    {
        private IEnumerable<string> siteLabels;
        private double minRadius;
        private double maxRadius;
        private bool aroundSelection;
        private ICommand resetClusterCommand;
        private bool structureHasSelection;
        private string label;

        public IEnumerable<string> SiteLabels
        {
            get => siteLabels;
            private set {
                if (Equals(siteLabels, value))
                    return;
                siteLabels = value;
                OnPropertyChanged(nameof(SiteLabels));
            }
        }
        public double MinRadius
        {
            get => minRadius;
            set {
                if (minRadius == value)
                    return;
                minRadius = value;
                OnMinRadiusChanged();
                OnPropertyChanged(nameof(MinRadius));
            }
        }
        public double MaxRadius
        {
            get => maxRadius;
            set {
                if (maxRadius == value)
                    return;
                maxRadius = value;
                OnMaxRadiusChanged();
                OnPropertyChanged(nameof(MaxRadius));
            }
        }
        
        public bool AroundSelection
        {
            get => aroundSelection;
            set {
                if (aroundSelection == value)
                    return;
                aroundSelection = value;
                OnAroundSelectionChanged();
                OnPropertyChanged(nameof(AroundSelection));
            }
        }
        public ICommand ResetClusterCommand
        {
            get => resetClusterCommand;
            private set {
                if (Equals(resetClusterCommand, value))
                    return;
                resetClusterCommand = value;
                OnPropertyChanged(nameof(ResetClusterCommand));
            }
        }
        
        public bool StructureHasSelection
        {
            get => structureHasSelection;
            private set {
                if (structureHasSelection == value)
                    return;
                structureHasSelection = value;
                OnPropertyChanged(nameof(StructureHasSelection));
            }
        }
        
        public string Label
        {
            get => label;
            set {
                // Ordinal comparison, so two nulls count as equal and a difference in case counts
                // as a change.
                if (string.Equals(label, value, StringComparison.Ordinal))
                    return;
                label = value;
                OnLabelChanged();
                OnPropertyChanged(nameof(Label));
            }
        }
        
        private VMGraphView Graphics;
        private readonly IDisplayMessage DisplayMessage;

        private AutoCentreEvent AutoCentreEvent;
        /// <summary>
        /// Raised only inside Update; while set, Label and AroundSelection changes do not rebuild
        /// the cluster.
        /// </summary>
        private bool Updating = false;
        
        public VMCluster(VMGraphView graphics = null) : base("Cluster")
        {
            Graphics = graphics;
            DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
            AutoCentreEvent = EventAggregator.GetEvent<AutoCentreEvent>();
            AroundSelection = false;
            // MaxRadius = 6 goes through the setter and calls ClusterChanged, which returns at
            // once while Structure is null.
            MinRadius = 0;
            MaxRadius = 6;
            ResetClusterCommand = new DelegateCommand(OnResetClusterCommand);
        }

        /// <summary>
        /// A null structure is ignored and the previous one kept. Label falls back to the first
        /// site label, or null if there are none, then to the first selected atom's label. With
        /// updateCluster false no cluster is defined.
        /// </summary>
        public void Update(CMStructure structure, bool updateCluster = true)
        {
            if (structure == null)
                return;
            
            Updating = true;
            Structure = structure;
            SiteLabels = Structure.SiteLabels();
            Label = SiteLabels.FirstOrDefault();
            StructureHasSelection = Structure.HasSelection;
            AroundSelection = Structure.HasSelectedAtoms;
            if (AroundSelection)
            {
                var atom = Structure.SelectedAtoms.FirstOrDefault();
                if (atom != null)
                    Label = atom.LabelForAtomOrSite();
            }
            // Cleared before the rebuild so that setters reached from ClusterChanged, such as
            // AroundSelection being forced off, run their own rebuilds.
            Updating = false;
            if (updateCluster)
                ClusterChanged();
        }

        private void OnMinRadiusChanged()
        {
            ClusterChanged();
        }

        private void OnMaxRadiusChanged()
        {
            ClusterChanged();
        }

        private void OnAroundSelectionChanged()
        {
            if (Updating)
                return;
            ClusterChanged();
        }

        private void OnLabelChanged()
        {
            if (Updating)
                return;
            
            ClusterChanged();
        }

        private void OnResetClusterCommand()
        {
            // Each assignment that changes a radius rebuilds through its setter; the closing call
            // rebuilds even when both were already 0 and 6.
            MinRadius = 0;
            MaxRadius = 6;
            ClusterChanged();
        }

        private void ClusterChanged()
        {
            if (Structure == null)
                return;
            // Without any selection, selection mode is forced off; if it was on, that setter runs
            // a nested rebuild in label mode before this call continues.
            if (!Structure.HasSelection)
            {
                AroundSelection = false;
            }

            if (AroundSelection)
            {
                if (Structure.HasSelection)
                {
                    // The radii are passed as they stand; the clamp below applies only in label
                    // mode.
                    Structure.DefineClusterAroundSelectionFrom(MinRadius, MaxRadius);
                    AutoScale();
                }
                else
                {
                    DisplayMessage.ShowAlert("No selection", "Please make a selection first!");
                    AroundSelection = false;
                }
            }
            else
            {
                // With no label, for example a structure with no site labels, nothing is defined
                // or re-centred.
                if (!string.IsNullOrEmpty(Label))
                {
                    if (MaxRadius < MinRadius)
                    {
                        // Example: MinRadius 3, MaxRadius set to 2. MinRadius becomes 2 and its
                        // setter rebuilds with 2 to 2; this call then beeps and defines that
                        // cluster again.
                        MinRadius = MaxRadius;
                        Console.Beep();
                    }
                    Structure.DefineClusterAroundAtomOrSiteWithLabel(Label, MinRadius, MaxRadius);
                    AutoScale();
                }
            }
        }

        private void AutoScale()
        {
            // Publishes true on the AutoCentreEvent fetched from the event aggregator in the
            // constructor.
            AutoCentreEvent.Publish(true);
        }
    }
}
