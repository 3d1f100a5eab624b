/*
 * Keeps an inspector view model in step with what is selected across a set of structures, and
 * turns edits made in the inspector back into changes on the model objects. Prism events trigger
 * UpdateSelectionInfo. It detaches the old editable selection objects, builds new ones with
 * AutoMapper from the first selected atom, bond, vector, text annotation and line annotation,
 * counts the selections, sets which panels are visible and re-queries the commands. Edits to those
 * selection objects come back through the PropertyChanged handlers, which copy the new value to
 * every matching selected model object and then ask for a replot through the event aggregator. The
 * selection counts, the structures holding the chosen atom and vector, and the UpdatingSelected
 * flag are shared between these paths. The flag stops handlers from writing values back into the
 * model while this class is refreshing them itself.
 */
using AutoMapper;
using AlreDor.CMGraphics;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using MelteVan;
using CMUtils;
using VelriRia;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// Each bindable property is backed by a private field, and its setter raises PropertyChanged
    /// only when the new value differs from the old one. Almost every setter is private, so only
    /// this class replaces the selection objects, panels and commands. AtomVectorDirection and
    /// Structures are the two with public setters.
    /// </summary>
    public class VMSelection : INotifyPropertyChanged
    {
        #region Backing fields
        /// <summary>
        /// Backing fields for the public properties below. Each field is changed only through its
        /// property setter, so change notifications stay tied to real changes.
        /// </summary>
        private string CMTitle;
        private IEnumerable<Block> CMSelectedAtomInfoLines;
        /// <summary>
        /// Holds the atom chosen to stand for the whole atom selection. Edits to it are copied to
        /// every selected atom, not just this one.
        /// </summary>
        private VMAtomSelection CMSelectedAtom;
        /// <summary>
        /// Written only by UpdateSelectionInfo, from the combined count of atoms, bonds, vectors
        /// and annotations.
        /// </summary>
        private bool CMHasSelection;
        private bool CMIsSingleAtomSelection;
        private IEnumerable<Block> CMSelectedBondInfoLines;
        /// <summary>
        /// Holds the first selected bond of the first visible structure that has one. It is the
        /// object the bond editor binds to.
        /// </summary>
        private VMBondSelection CMSelectedBond;
        private IEnumerable<Block> CMSelectedVectorInfoLines;
        private VMAtomVectorSelection CMSelectedAtomVector;
        private VMTextAnnotationSelection CMSelectedTextAnnotation;
        private VMLineAnnotationSelection CMSelectedLineAnnotation;
        /// <summary>
        /// Holds the direction preset last chosen by the user. Setting it through the property runs
        /// OnAtomVectorDirectionChanged.
        /// </summary>
        private VMAtomDirection CMAtomVectorDirection;
        /// <summary>
        /// Inspector panels. Their Visible and IsExpanded flags are rewritten on every
        /// UpdateSelectionInfo, and ExpandGroups also changes IsExpanded.
        /// </summary>
        private CMInspectorPanel CMAtomInfoPanel;
        private CMInspectorPanel CMAtomPropertiesPanel;
        private CMInspectorPanel CMBondInfoPanel;
        private CMInspectorPanel CMBondPropertiesPanel;
        private CMInspectorPanel CMVectorInfoPanel;
        private CMInspectorPanel CMVectorPropertiesPanel;
        private CMInspectorPanel CMLineAnnotationPropertiesPanel;
        private CMInspectorPanel CMTextAnnotationPropertiesPanel;
        private CMInspectorPanel CMAnnotationOptionPropertiesPanel;
        private ICommand CMShowInInspectorCommand;
        private ICommand CMPrintInfoForSelectedAtomsCommand;
        private ICommand CMPrintAtomsCommand;
        private ICommand CMPrintBondsCommand;
        private ICommand CMPrintPolyhedraCommand;
        private ICommand CMPrintAnglesCommand;
        private ICommand CMShowInAtomsInspectorCommand;
        private ICommand CMSelectNearestNeighboursCommand;
        private ICommand CMSelectNearestNeighboursAndBondsCommand;
        private ICommand CMSelectRingCommand;
        private ICommand CMSelectFragmentCommand;
        private ICommand CMSelectEntireMoleculeCommand;
        private ICommand CMSelectBondsBetweenSelectedAtomsCommand;
        private ICommand CMSelectSymmetryRelatedAtomsCommand;
        private ICommand CMGrowSelectionCommand;
        private ICommand CMRepairSelectedMoleculesCommand;
        private ICommand CMIsolateSelectionCommand;
        private ICommand CMIsolateSelectedMoleculeCommand;
        private ICommand CMIsolateSelectedFragmentCommand;
        private ICommand CMHideSelectionCommand;
        private ICommand CMPrintInfoForSelectedBondCommand;
        private ICommand CMShowInBondsInspectorCommand;
        private ICommand CMSelectSymmetryRelatedBondsCommand;
        private ICommand CMApplyPropertiesToRelatedAtomsCommand;
        private ICommand CMResetAtomPropertiesCommand;
        private ICommand CMApplyPropertiesToRelatedBondsCommand;
        private ICommand CMResetBondPropertiesCommand;
        private ICommand CMShowEditCoordinatesCommand;
        private ICommand CMShowMoveSelectionCommand;
        /// <summary>
        /// Both coordinate editors use the same type. One edits the absolute position of the
        /// selected atom, the other holds an offset that is applied to the whole selection.
        /// </summary>
        private VMEditCoordinates CMVMEditCoordinates;
        private VMEditCoordinates CMVMMoveSelection;
        private ICommand CMAddVectorCommand;
        private ICommand CMDeleteVectorsCommand;
        private ICommand CMBoldCommand;
        private ICommand CMItalicCommand;
        private ICommand CMUnderlineCommand;
        private ICommand CMSuperscriptCommand;
        private ICommand CMSubscriptCommand;
        private ICommand CMLeftAlignmentCommand;
        private ICommand CMCentreAlignmentCommand;
        private ICommand CMRightAlignmentCommand;
        private ICommand CMFullAlignmentCommand;
        private ICommand CMBringToFrontCommand;
        private ICommand CMSendToBackCommand;
        /// <summary>
        /// Filled once in the constructor from the sorted font list. The font family combo box
        /// binds to it.
        /// </summary>
        private IList<FontFamily> CMFonts;
        private List<FamilyTypeface> CMSelectedFontStyles;
        private ICommand CMExpandGroupsCommand;
        private ICommand CMCollapseGroupsCommand;
        /// <summary>
        /// The collection that every selection query and command loop in this class walks. Some of
        /// them filter it to visible structures first.
        /// </summary>
        private IEnumerable<CMStructure> CMStructures;
        #endregion

        #region Public properties
        /// <summary>
        /// The ordinal comparison means only an exact change of characters raises a notification.
        /// </summary>
        public string Title
        {
            get { return CMTitle; }
            private set
            {
                if (string.Equals(CMTitle, value, StringComparison.Ordinal)) return;
                CMTitle = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// For a sequence, Equals compares references unless the type overrides it. So assigning a
        /// newly built block list always raises a notification, even if its contents match the old
        /// one.
        /// </summary>
        public IEnumerable<Block> SelectedAtomInfoLines
        {
            get { return CMSelectedAtomInfoLines; }
            private set
            {
                if (Equals(SelectedAtomInfoLines, value)) return;
                CMSelectedAtomInfoLines = value;
                OnPropertyChanged(nameof(SelectedAtomInfoLines));
            }
        }

        public VMAtomSelection SelectedAtom
        {
            get { return CMSelectedAtom; }
            private set
            {
                if (Equals(CMSelectedAtom, value)) return;
                CMSelectedAtom = value;
                OnPropertyChanged(nameof(SelectedAtom));
            }
        }

        /// <summary>
        /// True when the combined count of selected atoms, bonds, vectors and annotations is above
        /// zero. Only UpdateSelectionInfo sets it.
        /// </summary>
        public bool HasSelection
        {
            get { return CMHasSelection; }
            private set
            {
                if (CMHasSelection == value) return;
                CMHasSelection = value;
                OnPropertyChanged(nameof(HasSelection));
            }
        }

        /// <summary>
        /// Despite its name, this is true whenever the combined count of all selected kinds is
        /// exactly one. A single selected bond or annotation sets it as well as a single atom.
        /// </summary>
        public bool IsSingleAtomSelection
        {
            get { return CMIsSingleAtomSelection; }
            private set
            {
                if (CMIsSingleAtomSelection == value) return;
                CMIsSingleAtomSelection = value;
                OnPropertyChanged(nameof(IsSingleAtomSelection));
            }
        }

        /// <summary>
        /// Holds the info blocks for the bond panel. UpdateInfoString fills it only when bonds are
        /// the only kind of atom, bond or vector selected.
        /// </summary>
        public IEnumerable<Block> SelectedBondInfoLines
        {
            get { return CMSelectedBondInfoLines; }
            private set
            {
                if (Equals(SelectedBondInfoLines, value)) return;
                CMSelectedBondInfoLines = value;
                OnPropertyChanged(nameof(SelectedBondInfoLines));
            }
        }

        /// <summary>
        /// Bond edits from the inspector arrive through VMSelectedBond_PropertyChanged, which is
        /// attached to whatever object is stored here.
        /// </summary>
        public VMBondSelection SelectedBond
        {
            get { return CMSelectedBond; }
            private set
            {
                if (Equals(CMSelectedBond, value)) return;
                CMSelectedBond = value;
                OnPropertyChanged(nameof(SelectedBond));
            }
        }

        /// <summary>
        /// Holds the info blocks for the vector panel. They are filled only when vectors are the
        /// only kind of atom, bond or vector selected.
        /// </summary>
        public IEnumerable<Block> SelectedVectorInfoLines
        {
            get { return CMSelectedVectorInfoLines; }
            private set
            {
                if (Equals(SelectedVectorInfoLines, value)) return;
                CMSelectedVectorInfoLines = value;
                OnPropertyChanged(nameof(SelectedVectorInfoLines));
            }
        }

        /// <summary>
        /// Holds the representative vector. OrientationChanged refreshes its Direction and Length
        /// from the model while UpdatingSelected is set.
        /// </summary>
        public VMAtomVectorSelection SelectedAtomVector
        {
            get { return CMSelectedAtomVector; }
            private set
            {
                if (Equals(CMSelectedAtomVector, value)) return;
                CMSelectedAtomVector = value;
                OnPropertyChanged(nameof(SelectedAtomVector));
            }
        }

        /// <summary>
        /// Holds the editable copy of the first selected text annotation. Its Annotation property
        /// points back to the model object so that formatting can reach the document.
        /// </summary>
        public VMTextAnnotationSelection SelectedTextAnnotation
        {
            get { return CMSelectedTextAnnotation; }
            private set
            {
                if (Equals(CMSelectedTextAnnotation, value)) return;
                CMSelectedTextAnnotation = value;
                OnPropertyChanged(nameof(SelectedTextAnnotation));
            }
        }

        /// <summary>
        /// Holds the editable copy of the first selected line annotation. Its endpoint fields
        /// mirror TipA and TipB of the model object.
        /// </summary>
        public VMLineAnnotationSelection SelectedLineAnnotation
        {
            get { return CMSelectedLineAnnotation; }
            private set
            {
                if (Equals(CMSelectedLineAnnotation, value)) return;
                CMSelectedLineAnnotation = value;
                OnPropertyChanged(nameof(SelectedLineAnnotation));
            }
        }

        /// <summary>
        /// Computed on every read, not stored. This property has no setter, so nothing notifies
        /// bindings on its own; the Structures setter and UpdateSelectionInfo raise its change
        /// event by name. It checks all structures, including hidden ones, skips structures with no
        /// vector list, and returns true at the first vector whose host atom is both selected and
        /// visible.
        /// </summary>
        public bool HasSelectedAtomWithVector
        {
            get
            {
                foreach (CMStructure structure in Structures)
                {
                    List<CMAtomVector> atomVectors = structure.AtomVectors;
                    if (atomVectors == null) continue;

                    foreach (CMAtomVector vector in atomVectors)
                    {
                        CMAtom atom = vector.HostAtom;
                        if (atom.Selected && atom.Visible)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// This is the public setter that the preset picker uses. The new direction is applied to
        /// the model through OnAtomVectorDirectionChanged before the change notification goes out,
        /// so listeners see a value the vectors already have. A null value is stored but changes no
        /// vectors.
        /// </summary>
        public VMAtomDirection AtomVectorDirection
        {
            get { return CMAtomVectorDirection; }
            set
            {
                if (Equals(CMAtomVectorDirection, value)) return;
                CMAtomVectorDirection = value;
                OnAtomVectorDirectionChanged();
                OnPropertyChanged(nameof(AtomVectorDirection));
            }
        }

        /// <summary>
        /// Shown only when an atom is selected and no bond or vector is. The properties panels, by
        /// contrast, can appear together.
        /// </summary>
        public CMInspectorPanel AtomInfoPanel
        {
            get { return CMAtomInfoPanel; }
            private set
            {
                if (Equals(CMAtomInfoPanel, value)) return;
                CMAtomInfoPanel = value;
                OnPropertyChanged(nameof(AtomInfoPanel));
            }
        }

        /// <summary>
        /// Shown whenever there is a representative atom, even if a bond or vector is also
        /// selected.
        /// </summary>
        public CMInspectorPanel AtomPropertiesPanel
        {
            get { return CMAtomPropertiesPanel; }
            private set
            {
                if (Equals(CMAtomPropertiesPanel, value)) return;
                CMAtomPropertiesPanel = value;
                OnPropertyChanged(nameof(AtomPropertiesPanel));
            }
        }

        public CMInspectorPanel BondInfoPanel
        {
            get { return CMBondInfoPanel; }
            private set
            {
                if (Equals(CMBondInfoPanel, value)) return;
                CMBondInfoPanel = value;
                OnPropertyChanged(nameof(BondInfoPanel));
            }
        }

        public CMInspectorPanel BondPropertiesPanel
        {
            get { return CMBondPropertiesPanel; }
            private set
            {
                if (Equals(CMBondPropertiesPanel, value)) return;
                CMBondPropertiesPanel = value;
                OnPropertyChanged(nameof(BondPropertiesPanel));
            }
        }

        public CMInspectorPanel VectorInfoPanel
        {
            get { return CMVectorInfoPanel; }
            private set
            {
                if (Equals(CMVectorInfoPanel, value)) return;
                CMVectorInfoPanel = value;
                OnPropertyChanged(nameof(VectorInfoPanel));
            }
        }

        public CMInspectorPanel VectorPropertiesPanel
        {
            get { return CMVectorPropertiesPanel; }
            private set
            {
                if (Equals(CMVectorPropertiesPanel, value)) return;
                CMVectorPropertiesPanel = value;
                OnPropertyChanged(nameof(VectorPropertiesPanel));
            }
        }

        public CMInspectorPanel LineAnnotationPropertiesPanel
        {
            get { return CMLineAnnotationPropertiesPanel; }
            private set
            {
                if (Equals(CMLineAnnotationPropertiesPanel, value)) return;
                CMLineAnnotationPropertiesPanel = value;
                OnPropertyChanged(nameof(LineAnnotationPropertiesPanel));
            }
        }

        public CMInspectorPanel TextAnnotationPropertiesPanel
        {
            get { return CMTextAnnotationPropertiesPanel; }
            private set
            {
                if (Equals(CMTextAnnotationPropertiesPanel, value)) return;
                CMTextAnnotationPropertiesPanel = value;
                OnPropertyChanged(nameof(TextAnnotationPropertiesPanel));
            }
        }

        /// <summary>
        /// Shown when either kind of annotation is selected, and holds settings shared by text and
        /// line annotations.
        /// </summary>
        public CMInspectorPanel AnnotationOptionPropertiesPanel
        {
            get { return CMAnnotationOptionPropertiesPanel; }
            private set
            {
                if (Equals(CMAnnotationOptionPropertiesPanel, value)) return;
                CMAnnotationOptionPropertiesPanel = value;
                OnPropertyChanged(nameof(AnnotationOptionPropertiesPanel));
            }
        }

        /// <summary>
        /// Backed by CMShowInInspectorCommand. Its action routes to the atom inspector if there is
        /// a representative atom, otherwise to the bond inspector.
        /// </summary>
        public ICommand ShowInAtomsOrBondsInspectorCommand
        {
            get { return CMShowInInspectorCommand; }
            private set
            {
                if (Equals(CMShowInInspectorCommand, value)) return;
                CMShowInInspectorCommand = value;
                OnPropertyChanged(nameof(ShowInAtomsOrBondsInspectorCommand));
            }
        }

        public ICommand PrintInfoForSelectedAtomsCommand
        {
            get { return CMPrintInfoForSelectedAtomsCommand; }
            private set
            {
                if (Equals(CMPrintInfoForSelectedAtomsCommand, value)) return;
                CMPrintInfoForSelectedAtomsCommand = value;
                OnPropertyChanged(nameof(PrintInfoForSelectedAtomsCommand));
            }
        }

        public ICommand PrintAtomsCommand
        {
            get { return CMPrintAtomsCommand; }
            private set
            {
                if (Equals(CMPrintAtomsCommand, value)) return;
                CMPrintAtomsCommand = value;
                OnPropertyChanged(nameof(PrintAtomsCommand));
            }
        }

        public ICommand PrintBondsCommand
        {
            get { return CMPrintBondsCommand; }
            private set
            {
                if (Equals(CMPrintBondsCommand, value)) return;
                CMPrintBondsCommand = value;
                OnPropertyChanged(nameof(PrintBondsCommand));
            }
        }

        public ICommand PrintPolyhedraCommand
        {
            get { return CMPrintPolyhedraCommand; }
            private set
            {
                if (Equals(CMPrintPolyhedraCommand, value)) return;
                CMPrintPolyhedraCommand = value;
                OnPropertyChanged(nameof(PrintPolyhedraCommand));
            }
        }

        public ICommand PrintAnglesCommand
        {
            get { return CMPrintAnglesCommand; }
            private set
            {
                if (Equals(CMPrintAnglesCommand, value)) return;
                CMPrintAnglesCommand = value;
                OnPropertyChanged(nameof(PrintAnglesCommand));
            }
        }

        public ICommand ShowAtomsInInspectorCommand
        {
            get { return CMShowInAtomsInspectorCommand; }
            private set
            {
                if (Equals(CMShowInAtomsInspectorCommand, value)) return;
                CMShowInAtomsInspectorCommand = value;
                OnPropertyChanged(nameof(ShowAtomsInInspectorCommand));
            }
        }

        public ICommand SelectNearestNeighboursCommand
        {
            get { return CMSelectNearestNeighboursCommand; }
            private set
            {
                if (Equals(CMSelectNearestNeighboursCommand, value)) return;
                CMSelectNearestNeighboursCommand = value;
                OnPropertyChanged(nameof(SelectNearestNeighboursCommand));
            }
        }

        public ICommand SelectNearestNeighboursAndBondsCommand
        {
            get { return CMSelectNearestNeighboursAndBondsCommand; }
            private set
            {
                if (Equals(CMSelectNearestNeighboursAndBondsCommand, value)) return;
                CMSelectNearestNeighboursAndBondsCommand = value;
                OnPropertyChanged(nameof(SelectNearestNeighboursAndBondsCommand));
            }
        }

        public ICommand SelectRingCommand
        {
            get { return CMSelectRingCommand; }
            private set
            {
                if (Equals(CMSelectRingCommand, value)) return;
                CMSelectRingCommand = value;
                OnPropertyChanged(nameof(SelectRingCommand));
            }
        }

        public ICommand SelectFragmentCommand
        {
            get { return CMSelectFragmentCommand; }
            private set
            {
                if (Equals(CMSelectFragmentCommand, value)) return;
                CMSelectFragmentCommand = value;
                OnPropertyChanged(nameof(SelectFragmentCommand));
            }
        }

        public ICommand SelectEntireMoleculeCommand
        {
            get { return CMSelectEntireMoleculeCommand; }
            private set
            {
                if (Equals(CMSelectEntireMoleculeCommand, value)) return;
                CMSelectEntireMoleculeCommand = value;
                OnPropertyChanged(nameof(SelectEntireMoleculeCommand));
            }
        }

        public ICommand SelectBondsBetweenSelectedAtomsCommand
        {
            get { return CMSelectBondsBetweenSelectedAtomsCommand; }
            private set
            {
                if (Equals(CMSelectBondsBetweenSelectedAtomsCommand, value)) return;
                CMSelectBondsBetweenSelectedAtomsCommand = value;
                OnPropertyChanged(nameof(SelectBondsBetweenSelectedAtomsCommand));
            }
        }

        public ICommand SelectSymmetryRelatedAtomsCommand
        {
            get { return CMSelectSymmetryRelatedAtomsCommand; }
            private set
            {
                if (Equals(CMSelectSymmetryRelatedAtomsCommand, value)) return;
                CMSelectSymmetryRelatedAtomsCommand = value;
                OnPropertyChanged(nameof(SelectSymmetryRelatedAtomsCommand));
            }
        }

        public ICommand GrowSelectionCommand
        {
            get { return CMGrowSelectionCommand; }
            private set
            {
                if (Equals(CMGrowSelectionCommand, value)) return;
                CMGrowSelectionCommand = value;
                OnPropertyChanged(nameof(GrowSelectionCommand));
            }
        }

        public ICommand RepairSelectedMoleculesCommand
        {
            get { return CMRepairSelectedMoleculesCommand; }
            private set
            {
                if (Equals(CMRepairSelectedMoleculesCommand, value)) return;
                CMRepairSelectedMoleculesCommand = value;
                OnPropertyChanged(nameof(RepairSelectedMoleculesCommand));
            }
        }

        public ICommand IsolateSelectionCommand
        {
            get { return CMIsolateSelectionCommand; }
            private set
            {
                if (Equals(CMIsolateSelectionCommand, value)) return;
                CMIsolateSelectionCommand = value;
                OnPropertyChanged(nameof(IsolateSelectionCommand));
            }
        }

        /// <summary>
        /// The property name is plural but its backing field is CMIsolateSelectedMoleculeCommand.
        /// Keep the two in step when renaming.
        /// </summary>
        public ICommand IsolateSelectedMoleculesCommand
        {
            get { return CMIsolateSelectedMoleculeCommand; }
            private set
            {
                if (Equals(CMIsolateSelectedMoleculeCommand, value)) return;
                CMIsolateSelectedMoleculeCommand = value;
                OnPropertyChanged(nameof(IsolateSelectedMoleculesCommand));
            }
        }

        public ICommand IsolateSelectedFragmentCommand
        {
            get { return CMIsolateSelectedFragmentCommand; }
            private set
            {
                if (Equals(CMIsolateSelectedFragmentCommand, value)) return;
                CMIsolateSelectedFragmentCommand = value;
                OnPropertyChanged(nameof(IsolateSelectedFragmentCommand));
            }
        }

        public ICommand HideSelectionCommand
        {
            get { return CMHideSelectionCommand; }
            private set
            {
                if (Equals(CMHideSelectionCommand, value)) return;
                CMHideSelectionCommand = value;
                OnPropertyChanged(nameof(HideSelectionCommand));
            }
        }

        public ICommand PrintInfoForSelectedBondCommand
        {
            get { return CMPrintInfoForSelectedBondCommand; }
            private set
            {
                if (Equals(CMPrintInfoForSelectedBondCommand, value)) return;
                CMPrintInfoForSelectedBondCommand = value;
                OnPropertyChanged(nameof(PrintInfoForSelectedBondCommand));
            }
        }

        public ICommand ShowBondsInInspectorCommand
        {
            get { return CMShowInBondsInspectorCommand; }
            private set
            {
                if (Equals(CMShowInBondsInspectorCommand, value)) return;
                CMShowInBondsInspectorCommand = value;
                OnPropertyChanged(nameof(ShowBondsInInspectorCommand));
            }
        }

        public ICommand SelectSymmetryRelatedBondsCommand
        {
            get { return CMSelectSymmetryRelatedBondsCommand; }
            private set
            {
                if (Equals(CMSelectSymmetryRelatedBondsCommand, value)) return;
                CMSelectSymmetryRelatedBondsCommand = value;
                OnPropertyChanged(nameof(SelectSymmetryRelatedBondsCommand));
            }
        }

        public ICommand ApplyPropertiesToRelatedAtomsCommand
        {
            get { return CMApplyPropertiesToRelatedAtomsCommand; }
            private set
            {
                if (Equals(CMApplyPropertiesToRelatedAtomsCommand, value)) return;
                CMApplyPropertiesToRelatedAtomsCommand = value;
                OnPropertyChanged(nameof(ApplyPropertiesToRelatedAtomsCommand));
            }
        }

        public ICommand ResetAtomPropertiesCommand
        {
            get { return CMResetAtomPropertiesCommand; }
            private set
            {
                if (Equals(CMResetAtomPropertiesCommand, value)) return;
                CMResetAtomPropertiesCommand = value;
                OnPropertyChanged(nameof(ResetAtomPropertiesCommand));
            }
        }

        public ICommand ApplyPropertiesToRelatedBondsCommand
        {
            get { return CMApplyPropertiesToRelatedBondsCommand; }
            private set
            {
                if (Equals(CMApplyPropertiesToRelatedBondsCommand, value)) return;
                CMApplyPropertiesToRelatedBondsCommand = value;
                OnPropertyChanged(nameof(ApplyPropertiesToRelatedBondsCommand));
            }
        }

        public ICommand ResetBondPropertiesCommand
        {
            get { return CMResetBondPropertiesCommand; }
            private set
            {
                if (Equals(CMResetBondPropertiesCommand, value)) return;
                CMResetBondPropertiesCommand = value;
                OnPropertyChanged(nameof(ResetBondPropertiesCommand));
            }
        }

        public ICommand ShowEditCoordinatesCommand
        {
            get { return CMShowEditCoordinatesCommand; }
            private set
            {
                if (Equals(CMShowEditCoordinatesCommand, value)) return;
                CMShowEditCoordinatesCommand = value;
                OnPropertyChanged(nameof(ShowEditCoordinatesCommand));
            }
        }

        public ICommand ShowMoveSelectionCommand
        {
            get { return CMShowMoveSelectionCommand; }
            private set
            {
                if (Equals(CMShowMoveSelectionCommand, value)) return;
                CMShowMoveSelectionCommand = value;
                OnPropertyChanged(nameof(ShowMoveSelectionCommand));
            }
        }

        /// <summary>
        /// Set when the edit-coordinates command runs, and reset to null by OrientationChanged. A
        /// null value closes the editor.
        /// </summary>
        public VMEditCoordinates VMEditCoordinates
        {
            get { return CMVMEditCoordinates; }
            private set
            {
                if (Equals(CMVMEditCoordinates, value)) return;
                CMVMEditCoordinates = value;
                OnPropertyChanged(nameof(VMEditCoordinates));
            }
        }

        /// <summary>
        /// Set when the move-selection command runs. OrientationChanged resets it to null, just
        /// like the coordinate editor.
        /// </summary>
        public VMEditCoordinates VMMoveSelection
        {
            get { return CMVMMoveSelection; }
            private set
            {
                if (Equals(CMVMMoveSelection, value)) return;
                CMVMMoveSelection = value;
                OnPropertyChanged(nameof(VMMoveSelection));
            }
        }

        public ICommand AddVectorCommand
        {
            get { return CMAddVectorCommand; }
            private set
            {
                if (Equals(CMAddVectorCommand, value)) return;
                CMAddVectorCommand = value;
                OnPropertyChanged(nameof(AddVectorCommand));
            }
        }

        public ICommand DeleteVectorsCommand
        {
            get { return CMDeleteVectorsCommand; }
            private set
            {
                if (Equals(CMDeleteVectorsCommand, value)) return;
                CMDeleteVectorsCommand = value;
                OnPropertyChanged(nameof(DeleteVectorsCommand));
            }
        }

        public ICommand BoldCommand
        {
            get { return CMBoldCommand; }
            private set
            {
                if (Equals(CMBoldCommand, value)) return;
                CMBoldCommand = value;
                OnPropertyChanged(nameof(BoldCommand));
            }
        }

        public ICommand ItalicCommand
        {
            get { return CMItalicCommand; }
            private set
            {
                if (Equals(CMItalicCommand, value)) return;
                CMItalicCommand = value;
                OnPropertyChanged(nameof(ItalicCommand));
            }
        }

        public ICommand UnderlineCommand
        {
            get { return CMUnderlineCommand; }
            private set
            {
                if (Equals(CMUnderlineCommand, value)) return;
                CMUnderlineCommand = value;
                OnPropertyChanged(nameof(UnderlineCommand));
            }
        }

        public ICommand SuperscriptCommand
        {
            get { return CMSuperscriptCommand; }
            private set
            {
                if (Equals(CMSuperscriptCommand, value)) return;
                CMSuperscriptCommand = value;
                OnPropertyChanged(nameof(SuperscriptCommand));
            }
        }

        public ICommand SubscriptCommand
        {
            get { return CMSubscriptCommand; }
            private set
            {
                if (Equals(CMSubscriptCommand, value)) return;
                CMSubscriptCommand = value;
                OnPropertyChanged(nameof(SubscriptCommand));
            }
        }

        public ICommand LeftAlignmentCommand
        {
            get { return CMLeftAlignmentCommand; }
            private set
            {
                if (Equals(CMLeftAlignmentCommand, value)) return;
                CMLeftAlignmentCommand = value;
                OnPropertyChanged(nameof(LeftAlignmentCommand));
            }
        }

        public ICommand CentreAlignmentCommand
        {
            get { return CMCentreAlignmentCommand; }
            private set
            {
                if (Equals(CMCentreAlignmentCommand, value)) return;
                CMCentreAlignmentCommand = value;
                OnPropertyChanged(nameof(CentreAlignmentCommand));
            }
        }

        public ICommand RightAlignmentCommand
        {
            get { return CMRightAlignmentCommand; }
            private set
            {
                if (Equals(CMRightAlignmentCommand, value)) return;
                CMRightAlignmentCommand = value;
                OnPropertyChanged(nameof(RightAlignmentCommand));
            }
        }

        public ICommand FullAlignmentCommand
        {
            get { return CMFullAlignmentCommand; }
            private set
            {
                if (Equals(CMFullAlignmentCommand, value)) return;
                CMFullAlignmentCommand = value;
                OnPropertyChanged(nameof(FullAlignmentCommand));
            }
        }

        public ICommand BringToFrontCommand
        {
            get { return CMBringToFrontCommand; }
            private set
            {
                if (Equals(CMBringToFrontCommand, value)) return;
                CMBringToFrontCommand = value;
                OnPropertyChanged(nameof(BringToFrontCommand));
            }
        }

        public ICommand SendToBackCommand
        {
            get { return CMSendToBackCommand; }
            private set
            {
                if (Equals(CMSendToBackCommand, value)) return;
                CMSendToBackCommand = value;
                OnPropertyChanged(nameof(SendToBackCommand));
            }
        }

        /// <summary>
        /// The setter compares list references, so assigning a new list with the same fonts still
        /// raises a notification.
        /// </summary>
        public IList<FontFamily> Fonts
        {
            get { return CMFonts; }
            private set
            {
                if (Equals(Fonts, value)) return;
                CMFonts = value;
                OnPropertyChanged(nameof(Fonts));
            }
        }

        /// <summary>
        /// Typefaces of the chosen font family for the style picker. The property name is spelled
        /// SelecteFontStyles, and XAML bindings must use that spelling.
        /// </summary>
        public List<FamilyTypeface> SelecteFontStyles
        {
            get { return CMSelectedFontStyles; }
            private set
            {
                if (Equals(SelecteFontStyles, value)) return;
                CMSelectedFontStyles = value;
                OnPropertyChanged(nameof(SelecteFontStyles));
            }
        }

        public ICommand ExpandGroupsCommand
        {
            get { return CMExpandGroupsCommand; }
            private set
            {
                if (Equals(CMExpandGroupsCommand, value)) return;
                CMExpandGroupsCommand = value;
                OnPropertyChanged(nameof(ExpandGroupsCommand));
            }
        }

        public ICommand CollapseGroupsCommand
        {
            get { return CMCollapseGroupsCommand; }
            private set
            {
                if (Equals(CMCollapseGroupsCommand, value)) return;
                CMCollapseGroupsCommand = value;
                OnPropertyChanged(nameof(CollapseGroupsCommand));
            }
        }

        /// <summary>
        /// The null-conditional call means raising a change with no subscribers does nothing rather
        /// than throwing.
        /// </summary>
        protected virtual void OnPropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Replacing the collection also raises HasSelectedAtomWithVector, because that property is
        /// computed from these structures. The comparison is by reference, so the same collection
        /// object with changed contents does not notify.
        /// </summary>
        public IEnumerable<CMStructure> Structures
        {
            get { return CMStructures; }
            set
            {
                if (Equals(Structures, value)) return;
                CMStructures = value;
                OnPropertyChanged(nameof(HasSelectedAtomWithVector));
                OnPropertyChanged(nameof(Structures));
            }
        }
        #endregion

        #region Private variables
        /// <summary>
        /// Re-entrancy guard. It is true while this class writes values into the vector or text
        /// annotation selection objects, so that their PropertyChanged handlers return early and do
        /// not push those values back into the model.
        /// </summary>
        private bool UpdatingSelected = false;
        /// <summary>
        /// Totals from the last UpdateSelectionInfo, summed over all visible structures.
        /// OrientationChanged, UpdateInfoString and some commands read them between refreshes, so
        /// they can lag behind the model until the next refresh.
        /// </summary>
        int NumSelectedAtoms = 0;
        int NumSelectedBonds = 0;
        int NumSelectedAtomVectors = 0;
        int NumSelectedTextAnnotations = 0;
        int NumSelectedLineAnnotations = 0;
        /// <summary>
        /// Structure that holds the representative atom. It is set by UpdateSelectionInfo and used
        /// for previews, coordinate editing and neighbour counts.
        /// </summary>
        CMStructure StructureForSelectedAtom = null;
        /// <summary>
        /// Structure that holds the representative vector. OrientationChanged uses it to decide
        /// whether an orientation change concerns the current selection.
        /// </summary>
        CMStructure StructureForSelectedAtomVector = null;
        private INavigationService NavigationService;
        private IDisplayMessage DisplayMessage;
        private IEventAggregator EventAggregator;
        private AutoCentreEvent AutoCentreEvent;
        private LegendEvent LegendEvent;
        private AtomChangeEvent AtomChangeEvent;
        private ShowAtomLabelsEvent ShowAtomLabelsEvent;
        private LiveDiffractionEvent LiveDiffractionEvent;
        private SelectionEvent SelectionEvent;
        /// <summary>
        /// Set only by ActiveSelectionEventHandler, so it stays null until that event arrives. The
        /// Structure property and several commands read through it.
        /// </summary>
        private VMStructure VMStructure;
        /// <summary>
        /// Assigned only outside design mode, and used to redraw annotations after annotation
        /// edits.
        /// </summary>
        private VMGraphView Graphics;
        /// <summary>
        /// Taken from the preview engine singleton, and passed to the atom and bond preview calls.
        /// </summary>
        private CMIGraphicsEngine GraphicsEngine;

        #endregion

        /// <summary>
        /// The structure of the active view model. Isolate molecule, isolate fragment, repair, the
        /// replot event and ClearBondSearch act on it alone, while most other commands loop over
        /// Structures.
        /// </summary>
        private CMStructure Structure
        {
            get { return VMStructure.Structure; }
        }

        /// <summary>
        /// Shared, static list of direction presets for the vector picker. Each pairs a display
        /// label with a vector whose integer components are given as written; for example, [111] is
        /// (1, 1, 1).
        /// </summary>
        public static IEnumerable<VMAtomDirection> AtomVectorDirectionPresets = new List<VMAtomDirection>()
        {
            new VMAtomDirection("x", new CMVector(1, 0, 0)),
            new VMAtomDirection("y", new CMVector(0, 1, 0)),
            new VMAtomDirection("z", new CMVector(0, 0, 1)),

            new VMAtomDirection("[110]", new CMVector(1, 1, 0)),
            new VMAtomDirection("[101]", new CMVector(1, 0, 1)),
            new VMAtomDirection("[011]", new CMVector(0, 1, 1)),
            new VMAtomDirection("[111]", new CMVector(1, 1, 1))
        };

        /// <summary>
        /// In design mode no services are resolved, so the event aggregator, message service and
        /// graphics stay null and only panels and commands are built. At runtime the subscriptions
        /// pass true for keepSubscriberReferenceAlive, so the aggregator holds strong references
        /// and this instance lives as long as the aggregator does.
        /// </summary>
        public VMSelection(VMGraphView graphics)
        {
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                // Services come from the Prism container locator, not from constructor parameters.
                NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
                DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
                EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
                // These event objects are cached so that later publishes don't look them up again.
                AutoCentreEvent = EventAggregator.GetEvent<AutoCentreEvent>();
                LegendEvent = EventAggregator.GetEvent<LegendEvent>();
                AtomChangeEvent = EventAggregator.GetEvent<AtomChangeEvent>();
                ShowAtomLabelsEvent = EventAggregator.GetEvent<ShowAtomLabelsEvent>();
                LiveDiffractionEvent = EventAggregator.GetEvent<LiveDiffractionEvent>();
                SelectionEvent = EventAggregator.GetEvent<SelectionEvent>();

                // Any selection change published elsewhere rebuilds the inspector on the UI
                // thread. The bool payload is ignored.
                EventAggregator.GetEvent<SelectionEvent>().Subscribe(SelectionEventHandler, ThreadOption.UIThread, true);
                // Orientation changes are queued on the dispatcher at Background priority.
                // OrientationChanged therefore runs after pending input and render work, not
                // inside the publisher's call.
                EventAggregator.GetEvent<SelectionInfoEvent>().Subscribe((CMStructure s) => Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => OrientationChanged(s))), ThreadOption.UIThread, true);
                // PublisherThread delivery runs the handler synchronously on whatever thread
                // publishes the active structure.
                EventAggregator.GetEvent<ActiveSelectionEvent>().Subscribe(ActiveSelectionEventHandler, ThreadOption.PublisherThread, true);

                Graphics = graphics;
                GraphicsEngine = CMPreviewGraphicsEngine.Instance;
            }

            // The setup below runs in design mode as well, so the designer sees titled panels and
            // commands.
            Title = "Selection";
            // Structures is still null here. Empty is called as an extension on that receiver, and
            // its result is the initial collection that the loops elsewhere walk before any
            // structures are assigned.
            Structures = Structures.Empty();
            // Each panel gets a title and an image key. UpdateSelectionInfo decides later whether
            // each one is visible and expanded.
            AtomInfoPanel = new VMInspectorPanelBase("Atom Info") { ImagePath = "GroupSelectionInfo" };
            AtomPropertiesPanel = new VMInspectorPanelBase("Atom Properties") { ImagePath = "GroupSelectionAtom" };
            BondInfoPanel = new VMInspectorPanelBase("Bond Info") { ImagePath = "GroupSelectionInfo" };
            BondPropertiesPanel = new VMInspectorPanelBase("Bond Properties") { ImagePath = "GroupSelectionBond" };
            VectorInfoPanel = new VMInspectorPanelBase("Vector Info") { ImagePath = "GroupSelectionInfo" };
            VectorPropertiesPanel = new VMInspectorPanelBase("Vector Properties") { ImagePath = "GroupSelectionVector" };
            LineAnnotationPropertiesPanel = new VMInspectorPanelBase("Line Properties") { ImagePath = "GroupSelectionLine" };
            TextAnnotationPropertiesPanel = new VMInspectorPanelBase("Text Properties") { ImagePath = "GroupSelectionText" };
            AnnotationOptionPropertiesPanel = new VMInspectorPanelBase("Annotation Layer") { ImagePath = "GroupSelectionLayer" };

            // Prefers the atom inspector when both an atom and a bond are selected. It is enabled
            // when either one exists.
            ShowInAtomsOrBondsInspectorCommand = new DelegateCommand(() => { if (SelectedAtom != null) OnShowInAtomsInspectorCommand(); else if (SelectedBond != null) { OnShowInBondsInspectorCommand(); } }, () => SelectedAtom != null || SelectedBond != null);
            // DelegateCommand does not re-query CanExecute by itself. These predicates read the
            // current representative objects, and UpdateSelectionInfo raises CanExecuteChanged
            // after each rebuild.
            PrintInfoForSelectedAtomsCommand = new DelegateCommand(OnPrintInfoForSelectedAtomsCommand, () => SelectedAtom != null);
            PrintAtomsCommand = new DelegateCommand(OnPrintAtomsCommand, () => SelectedAtom != null);
            PrintBondsCommand = new DelegateCommand(OnPrintBondsCommand, () => SelectedAtom != null);
            PrintPolyhedraCommand = new DelegateCommand(OnPrintPolyhedraCommand, () => SelectedAtom != null);
            PrintAnglesCommand = new DelegateCommand(OnPrintAnglesCommand, () => SelectedAtom != null);
            ShowAtomsInInspectorCommand = new DelegateCommand(OnShowInAtomsInspectorCommand, () => SelectedAtom != null);
            SelectNearestNeighboursCommand = new DelegateCommand(OnSelectNearestNeighboursCommand, () => SelectedAtom != null);
            SelectNearestNeighboursAndBondsCommand = new DelegateCommand(OnSelectNearestNeighboursAndBondsCommand, () => SelectedAtom != null);
            SelectRingCommand = new DelegateCommand(OnSelectRingCommand, () => SelectedAtom != null);
            SelectFragmentCommand = new DelegateCommand(OnSelectFragmentCommand, () => SelectedAtom != null);
            SelectEntireMoleculeCommand = new DelegateCommand(OnSelectEntireMoleculeCommand, () => SelectedAtom != null);
            SelectSymmetryRelatedAtomsCommand = new DelegateCommand(OnSelectSymmetryRelatedAtomsCommand, () => SelectedAtom != null);
            SelectBondsBetweenSelectedAtomsCommand = new DelegateCommand(OnSelectBondsBetweenSelectedAtomsCommand, () => SelectedAtom != null);
            // This group checks the model through VMUtils.HasSelectedAtoms instead of the
            // representative atom, so it follows live selection state.
            GrowSelectionCommand = new DelegateCommand(OnGrowSelectionCommand, () => VMUtils.HasSelectedAtoms(Structures));
            RepairSelectedMoleculesCommand = new DelegateCommand(OnRepairSelectedMoleculeCommand, () => VMUtils.HasSelectedAtoms(Structures));
            // Isolate and hide are also enabled when only voxels are selected, because their
            // handlers act on voxels as well as atoms.
            IsolateSelectionCommand = new DelegateCommand(OnIsolateSelectionCommand, () => VMUtils.HasSelectedAtoms(Structures) || VMUtils.HasSelectedVoxels(Structures));
            IsolateSelectedMoleculesCommand = new DelegateCommand(OnIsolateSelectedMoleculeCommand, () => VMUtils.HasSelectedAtoms(Structures));
            IsolateSelectedFragmentCommand = new DelegateCommand(OnIsolateSelectedFragmentCommand, () => VMUtils.HasSelectedAtoms(Structures));
            HideSelectionCommand = new DelegateCommand(OnHideSelectionCommand, () => VMUtils.HasSelectedAtoms(Structures) || VMUtils.HasSelectedVoxels(Structures));
            PrintInfoForSelectedBondCommand = new DelegateCommand(OnPrintInfoForSelectedBondCommand, () => SelectedBond != null);
            ShowBondsInInspectorCommand = new DelegateCommand(OnShowInBondsInspectorCommand, () => SelectedBond != null);
            SelectSymmetryRelatedBondsCommand = new DelegateCommand(OnSelectSymmetryRelatedBondsCommand, () => SelectedBond != null);
            ApplyPropertiesToRelatedAtomsCommand = new DelegateCommand(OnApplyPropertiesToRelatedAtomsCommand, () => SelectedAtom != null);
            ResetAtomPropertiesCommand = new DelegateCommand(OnResetAtomPropertiesCommand, () => SelectedAtom != null);

            // Both bond property commands need a representative bond.
            ResetBondPropertiesCommand = new DelegateCommand(OnResetBondPropertiesCommand, () => SelectedBond != null);
            ApplyPropertiesToRelatedBondsCommand = new DelegateCommand(OnApplyPropertiesToRelatedBondsCommand, () => SelectedBond != null);
            // These four have no CanExecute predicate, so the UI always shows them as enabled.
            ShowEditCoordinatesCommand = new DelegateCommand(OnShowEditCoordinatesCommand);
            ShowMoveSelectionCommand = new DelegateCommand(OnShowMoveSelectionCommand);
            AddVectorCommand = new DelegateCommand(OnAddVectorsCommand);
            DeleteVectorsCommand = new DelegateCommand(OnDeleteVectorsCommand);
            AtomVectorDirection = null;


            // The text formatting commands are always enabled. Each one goes through
            // OnTextFormatCommand, which does nothing when no text annotation is selected.
            BoldCommand = new DelegateCommand(OnBoldCommand);
            ItalicCommand = new DelegateCommand(OnItalicCommand);
            UnderlineCommand = new DelegateCommand(OnUnderlineCommand);
            SuperscriptCommand = new DelegateCommand(OnSuperscriptCommand);
            SubscriptCommand = new DelegateCommand(OnSubscriptCommand);
            LeftAlignmentCommand = new DelegateCommand(OnLeftAlignmentCommand);
            CentreAlignmentCommand = new DelegateCommand(OnCentreAlignmentCommand);
            RightAlignmentCommand = new DelegateCommand(OnRightAlignmentCommand);
            FullAlignmentCommand = new DelegateCommand(OnFullAlignmentCommand);
            // Reordering needs a selected text or line annotation. When both are selected, the
            // text annotation is the one moved.
            BringToFrontCommand = new DelegateCommand(OnBringToFrontCommand, () => SelectedTextAnnotation != null || SelectedLineAnnotation != null);
            SendToBackCommand = new DelegateCommand(OnSendToBackCommand, () => SelectedTextAnnotation != null || SelectedLineAnnotation != null);
            // The font list from VelriRia.OpenTypeFonts is materialised into a list, so that
            // bindings get an indexable collection.
            Fonts = VelriRia.OpenTypeFonts.GetSorteFonts().ToList();


            ExpandGroupsCommand = new DelegateCommand(OnExpandGroupsCommand);
            CollapseGroupsCommand = new DelegateCommand(OnCollapseGroupsCommand);
        }

        #region Private methods

        /// <summary>
        /// Rebuilds the whole inspector state from the model. It is called on selection events and
        /// after most commands, so the order of its steps matters: first detach old handlers, then
        /// clear and rebuild the representatives, then count, then update info and panels, then
        /// re-query the commands.
        /// </summary>
        public void UpdateSelectionInfo()
        {
            // All counters start from zero, because the loop below adds to them.
            NumSelectedAtoms = NumSelectedBonds = NumSelectedAtomVectors = NumSelectedTextAnnotations = NumSelectedLineAnnotations = 0;

            // Handlers are detached from the outgoing objects first, so a stale inspector object
            // can no longer push edits into the model after it is replaced.
            if (SelectedAtom != null) ((INotifyPropertyChanged)SelectedAtom).PropertyChanged -= VMSelectedAtom_PropertyChanged;
            if (SelectedBond != null) ((INotifyPropertyChanged)SelectedBond).PropertyChanged -= VMSelectedBond_PropertyChanged;
            if (SelectedAtomVector != null) ((INotifyPropertyChanged)SelectedAtomVector).PropertyChanged -= VMSelectedAtomVector_PropertyChanged;
            if (SelectedLineAnnotation != null) ((INotifyPropertyChanged)SelectedLineAnnotation).PropertyChanged -= VMSelectedLineAnnotation_PropertyChanged;
            if (SelectedTextAnnotation != null)
            {
                ((INotifyPropertyChanged)SelectedTextAnnotation).PropertyChanged -= VMSelectedTextAnnotation_PropertyChanged;
                // The text annotation's view selection handler is detached as well. Otherwise
                // selection changes in an old annotation's editor would keep rewriting the new
                // representative's toolbar state.
                SelectedTextAnnotation.Annotation.View.SelectionChanged -= TextAnnotation_SelectionChanged;
            }

            // Clearing these raises change notifications, so bindings briefly see no selection
            // before the new objects arrive.
            SelectedAtom = null;
            SelectedBond = null;
            SelectedAtomVector = null;
            SelectedTextAnnotation = null;
            SelectedLineAnnotation = null;
            StructureForSelectedAtom = null;
            StructureForSelectedAtomVector = null;

            // Only visible structures are considered. For bonds, vectors and annotations, the
            // first object in the first structure that has one becomes the representative, while
            // the counts add up over every structure. For example, two structures with 2 and 3
            // selected bonds give NumSelectedBonds 5, and the representative is the first bond of
            // the first structure.
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                int selectedBonds = structure.NumSelectedBonds;

                if (selectedBonds > 0 && SelectedBond == null)
                {
                    CMBond bond = structure.SelectedBonds.First();
                    // The static AutoMapper API copies matching members into a new view model. The
                    // back reference to the model bond is then set by hand so later edits can find
                    // it.
                    SelectedBond = Mapper.Map<VMBondSelection>(bond);
                    SelectedBond.Bond = bond;
                    // The preview is rendered at the fixed bond preview size, and a text
                    // description of the style is stored alongside it.
                    SelectedBond.Preview = structure.PreviewImageForBond(GraphicsEngine, SelectedBond.Bond, CMGraphicsEngine.kBondPreviewSize);
                    SelectedBond.PreviewDescription = CMBond.DescriptionForStyle(SelectedBond.Style);
                    ((INotifyPropertyChanged)SelectedBond).PropertyChanged += VMSelectedBond_PropertyChanged;
                }

                int selectedAtomVectors = structure.NumSelectedAtomVectors;

                if (selectedAtomVectors > 0 && SelectedAtomVector == null)
                {
                    CMAtomVector vector = structure.SelectedAtomVectors.First();
                    // The vector view model is mapped from the first selected vector, and its
                    // AtomVector points back to it.
                    SelectedAtomVector = Mapper.Map<VMAtomVectorSelection>(vector);
                    SelectedAtomVector.AtomVector = vector;
                    ((INotifyPropertyChanged)SelectedAtomVector).PropertyChanged += VMSelectedAtomVector_PropertyChanged;
                    // Remembered so that OrientationChanged can tell whether a rotated structure
                    // holds this vector.
                    StructureForSelectedAtomVector = structure;
                }

                int selectedTextAnnotations = structure.NumSelectedTextAnnotations;

                if (selectedTextAnnotations > 0 && SelectedTextAnnotation == null)
                {
                    CMAnnotationText annotation = structure.SelectedTextAnnotations.First();
                    SelectedTextAnnotation = Mapper.Map<VMTextAnnotationSelection>(annotation);
                    // The position and frame size are copied field by field from RelCen and
                    // FrameSize, because the view model exposes them as separate numbers.
                    SelectedTextAnnotation.XPosition = annotation.RelCen.X;
                    SelectedTextAnnotation.YPosition = annotation.RelCen.Y;
                    SelectedTextAnnotation.Width = annotation.FrameSize.Width;
                    SelectedTextAnnotation.Height = annotation.FrameSize.Height;
                    SelectedTextAnnotation.Annotation = annotation;
                    // Reads the formatting of the whole document into the toolbar state before the
                    // edit handler is attached. The UpdatingSelected guard inside also keeps these
                    // writes from being treated as edits.
                    UpdateTextAttributesFromSelection();
                    ((INotifyPropertyChanged)SelectedTextAnnotation).PropertyChanged += VMSelectedTextAnnotation_PropertyChanged;
                    // Selection changes inside the annotation's editor refresh the toolbar state
                    // through TextAnnotation_SelectionChanged.
                    annotation.View.SelectionChanged += TextAnnotation_SelectionChanged;
                }

                int selectedLineAnnotations = structure.NumSelectedLineAnnotations;

                if (selectedLineAnnotations > 0 && SelectedLineAnnotation == null)
                {
                    CMAnnotationLine annotation = structure.SelectedLineAnnotations.First();
                    SelectedLineAnnotation = Mapper.Map<VMLineAnnotationSelection>(annotation);
                    // The view model holds the endpoints as four numbers, taken from TipA and
                    // TipB.
                    SelectedLineAnnotation.XStartPosition = annotation.TipA.X;
                    SelectedLineAnnotation.YStartPosition = annotation.TipA.Y;
                    SelectedLineAnnotation.XEndPosition = annotation.TipB.X;
                    SelectedLineAnnotation.YEndPosition = annotation.TipB.Y;
                    SelectedLineAnnotation.Annotation = annotation;
                    ((INotifyPropertyChanged)SelectedLineAnnotation).PropertyChanged += VMSelectedLineAnnotation_PropertyChanged;
                }

                // Counts are added for every visible structure, including ones whose objects were
                // not chosen as representatives.
                NumSelectedBonds += selectedBonds;
                NumSelectedAtomVectors += selectedAtomVectors;
                NumSelectedTextAnnotations += selectedTextAnnotations;
                NumSelectedLineAnnotations += selectedLineAnnotations;
            }

            // Atoms are gathered separately through SelectedAtoms, which leaves out polyhedral
            // vertices. NumSelectedAtoms therefore counts only non-vertex atoms across the visible
            // structures.
            List<CMAtom> selectedAtoms = SelectedAtoms();
            NumSelectedAtoms = selectedAtoms.Count;

            if (NumSelectedAtoms > 0)
            {
                CMAtom atom = selectedAtoms.First();

                // With more than three atoms selected, the first selected polyhedron that has a
                // host atom provides the representative. Selecting a polyhedron therefore shows
                // its host atom instead of whichever atom happens to come first.
                if (NumSelectedAtoms > 3)
                {
                    IEnumerable<CMPolyhedron> selectedPolyhedra = SelectedPolyhedra();

                    foreach (CMPolyhedron selectedPolyhedron in selectedPolyhedra)
                    {
                        if (selectedPolyhedron.Selected && selectedPolyhedron.HostAtom != null)
                        {
                            atom = selectedPolyhedron.HostAtom;
                            break;
                        }
                    }
                }

                // The atom is mapped, then Descriptor, Label and Occupants are filled from the
                // atom-or-site helpers. An atom tied to a site shows the site's values.
                VMAtomSelection vmatom = Mapper.Map<VMAtomSelection>(atom);
                vmatom.Descriptor = atom;
                vmatom.Label = atom.LabelForAtomOrSite();
                vmatom.Occupants = atom.OccupantsForAtomOrSite();
                // Searches all structures, not only visible ones, for the one that holds the
                // chosen atom.
                StructureForSelectedAtom = StructureContainingAtom(vmatom.Descriptor);
                // The new atom is published to bindings before its preview is rendered. The edit
                // handler is attached only after the preview fields are set, so these setup writes
                // do not reach VMSelectedAtom_PropertyChanged.
                SelectedAtom = vmatom;
                vmatom.Preview = StructureForSelectedAtom.PreviewImageForAtom(GraphicsEngine, vmatom.Descriptor, CMGraphicsEngine.kAtomPreviewSize);
                vmatom.PreviewDescription = VMUtils.PreviewDescriptionForAtom(vmatom.Descriptor, StructureForSelectedAtom.ModelType);
                ((INotifyPropertyChanged)vmatom).PropertyChanged += VMSelectedAtom_PropertyChanged;
            }

            // The total decides both flags. For example, one atom and nothing else gives
            // HasSelection true and IsSingleAtomSelection true, and one bond alone gives the same
            // result.
            int numSelected = NumSelectedAtoms + NumSelectedBonds + NumSelectedAtomVectors + NumSelectedTextAnnotations + NumSelectedLineAnnotations;
            HasSelection = numSelected > 0;
            IsSingleAtomSelection = numSelected == 1;
            // All three info lists are cleared. UpdateInfoString refills at most one of them, and
            // only when something is selected.
            SelectedAtomInfoLines = null;
            SelectedBondInfoLines = null;
            SelectedVectorInfoLines = null;

            if (numSelected > 0)
            {
                UpdateInfoString();
            }

            // Info panels are mutually exclusive and appear only when exactly one kind among atom,
            // bond and vector is present; properties panels appear for each kind present. Every
            // shown panel is also expanded, so a rebuild re-expands panels the user had collapsed.
            AtomInfoPanel.Visible = AtomInfoPanel.IsExpanded = SelectedAtom != null && SelectedBond == null && SelectedAtomVector == null;
            BondInfoPanel.Visible = BondInfoPanel.IsExpanded = SelectedAtom == null && SelectedBond != null && SelectedAtomVector == null;
            VectorInfoPanel.Visible = VectorInfoPanel.IsExpanded = SelectedAtom == null && SelectedBond == null && SelectedAtomVector != null;
            AtomPropertiesPanel.Visible = AtomPropertiesPanel.IsExpanded = SelectedAtom != null;
            BondPropertiesPanel.Visible = BondPropertiesPanel.IsExpanded = SelectedBond != null;
            VectorPropertiesPanel.Visible = VectorPropertiesPanel.IsExpanded = SelectedAtomVector != null;
            LineAnnotationPropertiesPanel.Visible = LineAnnotationPropertiesPanel.IsExpanded = SelectedLineAnnotation != null;
            TextAnnotationPropertiesPanel.Visible = TextAnnotationPropertiesPanel.IsExpanded = SelectedTextAnnotation != null;
            AnnotationOptionPropertiesPanel.Visible = AnnotationOptionPropertiesPanel.IsExpanded = SelectedLineAnnotation != null || SelectedTextAnnotation != null;

            // The member name is taken from an expression, so a rename of the property keeps this
            // notification correct.
            OnPropertyChanged(StaticReflection.GetMemberName(this, v => v.HasSelectedAtomWithVector));

            if (SelectedAtom != null)
            {
                // Solid polyhedra are offered only when the atom has at least three primary bonded
                // neighbours. For example, 4 neighbours allow them and 2 do not.
                int numPrimaryBonds = StructureForSelectedAtom.NumPrimaryBondedNeighbours(SelectedAtom.Descriptor);
                SelectedAtom.CanDrawSolidPolyhedra = numPrimaryBonds >= 3;
            }

            // Pushes CanExecuteChanged to the commands listed here, so that buttons follow the new
            // representatives.
            VMUtils.RaiseCanExecuteChanged(PrintInfoForSelectedAtomsCommand);
            VMUtils.RaiseCanExecuteChanged(PrintAtomsCommand);
            VMUtils.RaiseCanExecuteChanged(PrintBondsCommand);
            VMUtils.RaiseCanExecuteChanged(PrintAnglesCommand);
            VMUtils.RaiseCanExecuteChanged(PrintPolyhedraCommand);
            VMUtils.RaiseCanExecuteChanged(ShowAtomsInInspectorCommand);
            VMUtils.RaiseCanExecuteChanged(SelectNearestNeighboursCommand);
            VMUtils.RaiseCanExecuteChanged(SelectEntireMoleculeCommand);
            VMUtils.RaiseCanExecuteChanged(SelectSymmetryRelatedAtomsCommand);
            VMUtils.RaiseCanExecuteChanged(SelectBondsBetweenSelectedAtomsCommand);
            VMUtils.RaiseCanExecuteChanged(GrowSelectionCommand);
            VMUtils.RaiseCanExecuteChanged(RepairSelectedMoleculesCommand);
            VMUtils.RaiseCanExecuteChanged(IsolateSelectionCommand);
            VMUtils.RaiseCanExecuteChanged(IsolateSelectedMoleculesCommand);
            VMUtils.RaiseCanExecuteChanged(HideSelectionCommand);
            VMUtils.RaiseCanExecuteChanged(PrintInfoForSelectedBondCommand);
            VMUtils.RaiseCanExecuteChanged(ShowBondsInInspectorCommand);
            VMUtils.RaiseCanExecuteChanged(SelectSymmetryRelatedBondsCommand);
            VMUtils.RaiseCanExecuteChanged(ApplyPropertiesToRelatedAtomsCommand);
            VMUtils.RaiseCanExecuteChanged(ResetAtomPropertiesCommand);
            VMUtils.RaiseCanExecuteChanged(ApplyPropertiesToRelatedBondsCommand);
            VMUtils.RaiseCanExecuteChanged(ResetBondPropertiesCommand);
            VMUtils.RaiseCanExecuteChanged(BringToFrontCommand);
            VMUtils.RaiseCanExecuteChanged(SendToBackCommand);
       }

        /// <summary>
        /// Runs on the dispatcher after SelectionInfoEvent, and acts only when the rotated
        /// structure holds the representative atom or vector. The info text is redone only when
        /// exactly one atom, bond or vector is selected, because only those info texts are expected
        /// to depend on orientation.
        /// </summary>
        public void OrientationChanged(CMStructure structure)
        {
            if (structure != null && (StructureForSelectedAtom != null && structure == StructureForSelectedAtom || StructureForSelectedAtomVector != null && structure == StructureForSelectedAtomVector))
            {
                // Annotations are left out of this sum. One atom plus one annotation therefore
                // still counts as a single selection here.
                if (NumSelectedAtoms + NumSelectedBonds + NumSelectedAtomVectors == 1)
                {
                    UpdateInfoString();
                }

                if (NumSelectedAtomVectors >= 1)
                {
                    // The vector's direction and length are read back from the model while the
                    // guard is set, so VMSelectedAtomVector_PropertyChanged ignores these writes
                    // instead of pushing them to every selected vector.
                    UpdatingSelected = true;
                    SelectedAtomVector.Direction = SelectedAtomVector.AtomVector.Direction;
                    SelectedAtomVector.Length = SelectedAtomVector.AtomVector.Length;
                    UpdatingSelected = false;
                }

                // Closes both coordinate editors. They hold copies of the orientation matrix taken
                // when they opened, and those copies no longer match after a rotation.
                VMEditCoordinates = null;
                VMMoveSelection = null;
            }
        }

        /// <summary>
        /// A null payload is ignored, so VMStructure keeps its last value. Otherwise the active
        /// structure is replaced and the inspector is rebuilt.
        /// </summary>
        private void ActiveSelectionEventHandler(VMStructure structure)
        {
            if (structure != null)
            {
                VMStructure = structure;
                UpdateSelectionInfo();
            }
        }

        /// <summary>
        /// The payload is ignored. Every selection event causes a full rebuild.
        /// </summary>
        private void SelectionEventHandler(bool? o)
        {
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Builds one log entry per visible structure that has selected non-vertex atoms. Each atom
        /// gets its atom info; bond info is added only if the atom has bonds, and angle info only
        /// if it has at least two, since an angle needs two bonds.
        /// </summary>
        private void OnPrintInfoForSelectedAtomsCommand()
        {
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                IEnumerable<CMAtom> atoms = structure.SelectedAtomsExcludingPolyhedralVertices;

                if (atoms == null || atoms.Count() == 0)
                {
                    continue;
                }

                // The structure name is inserted with the invariant culture, and the text starts
                // with a newline.
                string info = string.Format(CultureInfo.InvariantCulture, "\nSelected Atoms in \" {0}\":-", structure.Name);
                info += Environment.NewLine;

                foreach (CMAtom atom in atoms)
                {
                    info += structure.AtomInfoForAtom(atom);
                    info += Environment.NewLine;
                    List<CMBond> bonds = structure.BondsContainingAtom(atom);

                    if (bonds != null && bonds.Count > 0)
                    {
                        info += structure.BondInfoForAtom(atom);
                        info += Environment.NewLine;

                        if (bonds.Count > 1)
                        {
                            info += structure.VisibleAngleInfoForAtom(atom);
                            info += Environment.NewLine;
                        }
                    }
                }

                // Each structure's text is published separately to the log window.
                EventAggregator.GetEvent<WindowLogEvent>().Publish(info);
            }
        }

        /// <summary>
        /// Publishes whatever text each visible structure returns, including structures with
        /// nothing selected.
        /// </summary>
        private void OnPrintAtomsCommand()
        {
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                EventAggregator.GetEvent<WindowLogEvent>().Publish(structure.PrintAtomInfoForSelectedAtoms());
            }
        }

        private void OnPrintBondsCommand()
        {
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                EventAggregator.GetEvent<WindowLogEvent>().Publish(structure.PrintBondInfoForSelectedAtoms());
            }
        }

        private void OnPrintPolyhedraCommand()
        {
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                EventAggregator.GetEvent<WindowLogEvent>().Publish(structure.PrintPolyhedronInfoForSelectedAtoms());
            }
        }

        private void OnPrintAnglesCommand()
        {
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                EventAggregator.GetEvent<WindowLogEvent>().Publish(structure.PrintAngleInfoForSelectedAtoms());
            }
        }

        /// <summary>
        /// Sends the active structure together with the selected atoms from all visible structures
        /// to the atom inspector.
        /// </summary>
        private void OnShowInAtomsInspectorCommand()
        {
            EventAggregator.GetEvent<AtomHighlightEvent>().Publish(new AtomHighlightEventArgs(Structure, SelectedAtoms()));
        }

        /// <summary>
        /// The guard uses the count from the last rebuild, not the live model. The counts before
        /// and after are taken from each structure's SelectedAtoms. For example, 2 selected before
        /// and 6 after gives "Total of 6 atoms selected (selection extended by 4 atoms)".
        /// </summary>
        private void OnSelectNearestNeighboursCommand()
        {
            if (NumSelectedAtoms == 0)
            {
                DisplayMessage.ShowAlert("No atoms selected!", "Please select at least one atom (e.g., by using the arrow tool)");
                return;
            }

            int oldCount = 0;
            int newCount = 0;

            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                int nOld = structure.SelectedAtoms.Count();
                oldCount += nOld;
                structure.SelectNearestNeighbours();
                int nNew = structure.SelectedAtoms.Count();
                newCount += nNew;
            }

            // An unchanged count is reported as no bonded atoms, even if the structure changed
            // which atoms are selected.
            if (newCount > oldCount)
            {
                string text = string.Format(CultureInfo.InvariantCulture, "Total of {0} atoms selected (selection extended by {1} atoms)", newCount, newCount - oldCount);
                DisplayMessage.ShowSubtitle(text, true);
            }
            else
            {
                DisplayMessage.ShowSubtitle("No atoms bonded to existing selection", true);
            }

            // Rebuilds the inspector, then asks for a replot through the event aggregator.
            ShowSelectionInfo();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Extends the atom selection first; that call shows its own subtitle, rebuilds and
        /// replots. Bonds next to the selection are then added and reported the same way, so two
        /// subtitles appear one after the other.
        /// </summary>
        private void OnSelectNearestNeighboursAndBondsCommand()
        {
            if (NumSelectedAtoms == 0)
            {
                DisplayMessage.ShowAlert("No atoms selected!", "Please select at least one atom (e.g., by using the arrow tool)");
                return;
            }

            OnSelectNearestNeighboursCommand();

            int oldCount = 0;
            int newCount = 0;

            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                int nOld = structure.NumSelectedBonds;
                oldCount += nOld;
                structure.SelectNeighbouringBonds();
                int nNew = structure.NumSelectedBonds;
                newCount += nNew;
            }

            if (newCount > oldCount)
            {
                string text = string.Format(CultureInfo.InvariantCulture, "Total of {0} bonds selected (selection extended by {1} bonds)", newCount, newCount - oldCount);
                DisplayMessage.ShowSubtitle(text, true);
            }
            else
            {
                DisplayMessage.ShowSubtitle("No bonds to existing selection", true);
            }

            ShowSelectionInfo();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Works on the first selected atom of each visible structure that has one. An atom with
        /// fewer than two visible primary neighbours cannot close a ring; it gets an alert and the
        /// structure is skipped. If the neighbour list is null, that check is skipped and the ring
        /// search still runs.
        /// </summary>
        private void OnSelectRingCommand()
        {
            int numAtomsSelected = 0;
            int numAtomsCount = 0;

            foreach (CMStructure structure in Structures.Where(s => s.Visible && s.SelectedAtoms.Count() > 0))
            {
                var atom = structure.SelectedAtoms.First();
                var neighbours = structure.PrimaryBondedNeighbours(atom);
                int primaryatoms = 0;

                if (neighbours != null)
                {
                    foreach (CMAtom neighbour in neighbours)
                    {
                        if (neighbour.Visible)
                            primaryatoms += 1;
                    }

                    if (primaryatoms < 2)
                    {
                        DisplayMessage.ShowAlert("Cannot select ring!", "Target atom must have at least 2 visible bonds.");
                        continue;
                    }
                }

                // A positive return value counts as a ring found. It is added to numAtomsSelected,
                // and the structure is counted in numAtomsCount.
                int ret = structure.SelectSmallestRingThroughAtom(atom);

                if (ret > 0)
                {
                    numAtomsSelected += ret;
                    numAtomsCount += 1;
                }

                structure.ReplotAndUpdatePreview();
            }

            if (numAtomsSelected > 0)
            {
                // Placeholder {0} gets the number of structures where a ring was found, and {1}
                // gets the sum of the returned values.
                DisplayMessage.ShowSubtitle(string.Format(CultureInfo.InvariantCulture, "{0} of {1} rings selected (see log for details)", numAtomsCount, numAtomsSelected), true);
            }

            ShowSelectionInfo();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Fragment selection passes false, so hidden atoms stay unselected. The entire molecule
        /// command below passes true.
        /// </summary>
        private void OnSelectFragmentCommand()
        {
            SelectMolecule(false);
        }

        private void OnSelectEntireMoleculeCommand()
        {
            SelectMolecule(true);
        }

        /// <summary>
        /// Public so that other code can extend the selection to bonded atoms. includeHidden is
        /// passed through to each visible structure. Unlike the nearest-neighbour guard, this guard
        /// checks the live model through VMUtils.
        /// </summary>
        public void SelectMolecule(bool includeHidden)
        {
            if (!VMUtils.HasSelectedAtoms(Structures))
            {
                DisplayMessage.ShowAlert("No atoms selected!", "Please select at least one atom (e.g., by using the arrow tool)");
                return;
            }

            int oldCount = 0;
            int newCount = 0;

            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                int nOld = structure.SelectedAtoms.Count();
                oldCount += nOld;
                structure.SelectMolecule(includeHidden);
                int nNew = structure.SelectedAtoms.Count();
                newCount += nNew;
            }

            if (newCount > oldCount)
            {
                string text = string.Format(CultureInfo.InvariantCulture, "Total of {0} atoms selected (selection extended by {1} atoms)", newCount, newCount - oldCount);
                DisplayMessage.ShowSubtitle(text, true);
            }
            else
            {
                DisplayMessage.ShowSubtitle("No atoms bonded to existing selection", true);
            }

            ShowSelectionInfo();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// The Where clause ensures the cast in the foreach succeeds. Structures that are not
        /// crystals are left alone.
        /// </summary>
        private void OnSelectSymmetryRelatedAtomsCommand()
        {
            foreach (CMCrystal crystal in Structures.VisibleStructures().Where(s => s is CMCrystal))
            {
                crystal.SelectSymmetryRelatedAtoms();
            }

            ShowSelectionInfo();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Hides every unselected atom and voxel in the visible structures. Atom rows, legend and
        /// info are then refreshed, and SelectionEvent(false) is published. This class is
        /// subscribed to that event, so the publish itself leads to UpdateSelectionInfo on the UI
        /// thread.
        /// </summary>
        private void OnIsolateSelectionCommand()
        {
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                structure.HideUnselectedAtoms();
                structure.HideUnselectedVoxels();
            }

            VMStructure.UpdateVisibilitiesForAtomRows();
            RebuildLegend();
            VMStructure.UpdateInfo(true);
            ReplotAndUpdatePreview();
            SelectionEvent.Publish(false);
        }

        /// <summary>
        /// Acts only on the active structure and needs bonds to tell molecules apart. When
        /// HideOtherMolecules reports nothing hidden, an alert is shown, but rows, legend and
        /// inspector are still refreshed.
        /// </summary>
        private void OnIsolateSelectedMoleculeCommand()
        {
            if (Structure == null)
                return;

            if (Structure.Bonds == null || Structure.Bonds.Count == 0)
            {
                ShowNoBondingAlert();
                return;
            }

            if (!Structure.HideOtherMolecules())
            {
                DisplayMessage.ShowAlert("No other molecules to hide!", "All visible atoms are interconnected");
            }

            VMStructure.UpdateVisibilitiesForAtomRows();
            RebuildLegend();
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Works like isolate molecule, but hides other fragments of the active structure.
        /// </summary>
        private void OnIsolateSelectedFragmentCommand()
        {
            if (Structure == null)
                return;

            if (Structure.Bonds == null || Structure.Bonds.Count == 0)
            {
                ShowNoBondingAlert();
                return;
            }

            if (!Structure.HideOtherFragments())
            {
                DisplayMessage.ShowAlert("No other fragments to hide!", "All visible atoms are interconnected");
            }

            VMStructure.UpdateVisibilitiesForAtomRows();
            RebuildLegend();
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Hides the selected atoms and voxels in each visible structure. The legend is rebuilt
        /// before the atom rows are refreshed.
        /// </summary>
        private void OnHideSelectionCommand()
        {
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                structure.HideSelectedAtoms();
                structure.HideSelectedVoxels();
            }

            RebuildLegend();
            VMStructure.UpdateVisibilitiesForAtomRows();
            UpdateSelectionInfo();
            ReplotAndUpdatePreview();
            VMStructure.UpdateInfo(true);
        }

        /// <summary>
        /// Atoms tied to a site take back the site's color, radius and styles; atoms without a site
        /// fall back to ResetColorAndRadius. The rebuild that follows re-maps the representative,
        /// so the editors show the reset values.
        /// </summary>
        private void OnResetAtomPropertiesCommand()
        {
            IEnumerable<CMAtom> atoms = SelectedAtoms();

            foreach (CMAtom atom in atoms)
            {
                CMSite site = atom.Site;

                if (site != null)
                {
                    atom.Color = site.Color;
                    atom.Radius = site.Radius;
                    atom.SphereStyle = site.SphereStyle;
                    atom.EllipsoidStyle = site.EllipsoidStyle;
                    atom.PolyStyle = site.PolyStyle;
                }
                else
                {
                    atom.ResetColorAndRadius();
                }
            }

            UpdateSelectionInfo();
            UpdateAtomRows();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// The atoms are sorted by site so that atoms sharing a site sit next to each other, and
        /// the lastSite check handles each site once. For example, A1 on S1, A2 on S2 and A3 on S1
        /// sort to A1, A3, A2, so S1 and S2 are each written once. Every site takes its values from
        /// the representative atom, not from the atom being visited.
        /// </summary>
        private void OnApplyPropertiesToRelatedAtomsCommand()
        {
            CMAtom[] atoms = SelectedAtoms().ToArray();
            Array.Sort(atoms, CMAtom.CompareBySite);
            CMSite lastSite = null;

            foreach (CMAtom atom in atoms)
            {
                CMSite site = atom.Site;

                if (site == null)
                {
                    continue;
                }

                if (site == lastSite)
                {
                    continue;
                }

                lastSite = site;
                site.Color = SelectedAtom.Color;
                site.Radius = SelectedAtom.Radius;
                site.SphereStyle = SelectedAtom.SphereStyle;
                site.EllipsoidStyle = SelectedAtom.EllipsoidStyle;
                site.PolyStyle = SelectedAtom.PolyStyle;
                site.Label = SelectedAtom.Descriptor.LabelForAtomOrSite();
                site.ShowLabel = SelectedAtom.ShowLabel;

                // Whether the style counts as solid is decided from the visited atom's own current
                // PolyStyle, before the loop below spreads values.
                bool solidPoly = CMPolyhedron.IsSolidStyle(atom.PolyStyle);

                // Only crystals map sites to atoms. For other structures only the site itself is
                // updated.
                CMCrystal crystal = StructureContainingAtom(atom) as CMCrystal;

                if (crystal == null)
                {
                    continue;
                }

                List<CMAtom> atomsForSite = crystal.AtomsForSite(site);

                foreach (CMAtom crystalatom in atomsForSite)
                {
                    crystalatom.Color = site.Color;
                    crystalatom.Radius = site.Radius;
                    crystalatom.SphereStyle = site.SphereStyle;
                    crystalatom.EllipsoidStyle = site.EllipsoidStyle;
                    // The atom's own label is cleared, while ShowLabel follows the site.
                    crystalatom.Label = null;
                    crystalatom.ShowLabel = site.ShowLabel;

                    int numPrimaryBonds = crystal.NumPrimaryBondedNeighbours(crystalatom);

                    // A solid polyhedral style is not pushed onto atoms with fewer than three
                    // primary neighbours. Their PolyStyle and polyhedron are left unchanged.
                    if (solidPoly && numPrimaryBonds < 3)
                    {
                        // leave these unchanged - not polyhedral
                        continue;
                    }

                    crystalatom.PolyStyle = site.PolyStyle;
                    CMPolyhedron polyhedron = crystal.PolyhedronWithHostAtom(crystalatom);

                    if (polyhedron != null)
                        polyhedron.Style = site.PolyStyle;
                }
            }

            UpdateSelectionInfo();
            UpdateAtomRows();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// If any selected structure has symmetry, the user is asked to drop it to P 1. Whether or
        /// not they agree, the method returns without opening the editor, so the command has to be
        /// run again.
        /// </summary>
        private void OnShowEditCoordinatesCommand()
        {
            if (VMUtils.SelectedStructuresHaveSymmetry(Structures))
            {
                if (DisplayMessage.Show("Discard Symmetry?", "This command requires that the symmetry be reduced to 'P 1'"))
                {
                    if (VMUtils.DiscardSymmetryForSelectedStructures(Structures))
                    {
                        ReplotAndUpdatePreview();
                        UpdateSelectionInfo();
                    }
                }
                return;
            }

            bool useScreen = true;

            // The previous editor's coordinate mode is kept, and its handler is detached before it
            // is replaced.
            if (VMEditCoordinates != null)
            {
                useScreen = VMEditCoordinates.UseScreenCoordinates;
                VMEditCoordinates.PropertyChanged -= VMEditCoordinates_PropertyChanged;
            }

            var editCoords = new VMEditCoordinates();

            editCoords.IsMolecule = StructureForSelectedAtom.IsMolecule;
            editCoords.UseScreenCoordinates = useScreen;
            CMMatrix mat = StructureForSelectedAtom.OriMat;
            CMMatrix inverseMat = new CMMatrix();

            // The editor gets a clone of the orientation matrix, its inverse and a copy of the
            // plot centre. It keeps that snapshot until OrientationChanged discards it.
            CMMatrixMath.Invert(mat, out inverseMat);
            editCoords.OriMat = mat.Clone();
            editCoords.InvOriMat = inverseMat;
            editCoords.PlotCentre = StructureForSelectedAtom.PlotCentre.Clone();

            // In screen mode the shown values are Cartesian coordinates relative to the plot
            // centre. For example, atom (5, 2, 1) with centre (4, 2, 0) shows (1, 0, 1). Otherwise
            // fractional coordinates are shown.
            if (editCoords.UseScreenCoordinates)
            {
                CMVector coord = CMVectorMath.SubtractVector(SelectedAtom.Descriptor.OrthoCoordinates, editCoords.PlotCentre);
                editCoords.X = coord.X;
                editCoords.Y = coord.Y;
                editCoords.Z = coord.Z;
            }
            else
            {
                editCoords.X = SelectedAtom.Descriptor.FracCoordinates.X;
                editCoords.Y = SelectedAtom.Descriptor.FracCoordinates.Y;
                editCoords.Z = SelectedAtom.Descriptor.FracCoordinates.Z;
            }

            VMEditCoordinates = editCoords;
            VMEditCoordinates.PropertyChanged += VMEditCoordinates_PropertyChanged;
        }

        /// <summary>
        /// The editor signals a commit by raising "EditCoordinates". The difference between its
        /// Cartesian target and the atom's current position is applied to the whole selection of
        /// that structure, so other selected atoms move by the same amount. For example, an atom at
        /// (1, 1, 1) with a target of (1.5, 1, 1) moves everything by (0.5, 0, 0).
        /// </summary>
        private void VMEditCoordinates_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "EditCoordinates")
            {
                CMVector orthoCoordinates = VMEditCoordinates.OrthoCoordinates;
                CMVector delta = CMVectorMath.SubtractVector(orthoCoordinates, SelectedAtom.Descriptor.OrthoCoordinates);

                StructureForSelectedAtom.MoveSelection(delta);
                LiveDiffractionEvent.Publish(StructureForSelectedAtom);

                ReplotAndUpdatePreview();
                UpdateInfoString();
            }
        }

        /// <summary>
        /// Same symmetry guard as the coordinate editor. The move editor always starts in
        /// fractional mode with an offset of 0.1 along X.
        /// </summary>
        private void OnShowMoveSelectionCommand()
        {
            if (VMUtils.SelectedStructuresHaveSymmetry(Structures))
            {
                if (DisplayMessage.Show("Discard Symmetry?", "This command requires that the symmetry be reduced to 'P 1'"))
                {
                    if (VMUtils.DiscardSymmetryForSelectedStructures(Structures))
                    {
                        ReplotAndUpdatePreview();
                        UpdateSelectionInfo();
                    }
                }
                return;
            }

            if (VMMoveSelection != null)
                VMMoveSelection.PropertyChanged -= VMMoveSelection_PropertyChanged;

            var copyCoords = new VMEditCoordinates();

            copyCoords.UseScreenCoordinates = false;
            copyCoords.IsMolecule = StructureForSelectedAtom.IsMolecule;

            // With more than one structure selected, fractional offsets are turned off.
            // SelectedStructures counts hidden structures too.
            if (SelectedStructures().Count() > 1)
            {
                copyCoords.AllowFracDelta = false;
            }

            CMMatrix mat = StructureForSelectedAtom.OriMat;
            CMMatrix inverseMat = new CMMatrix();

            CMMatrixMath.Invert(mat, out inverseMat);
            copyCoords.OriMat = mat.Clone();
            copyCoords.InvOriMat = inverseMat;
            double delta = 0.1;

            if (copyCoords.UseScreenCoordinates)
            {
                delta = 1.0;
            }

            CMVector copyDelta = new CMVector(delta, 0, 0);
            copyCoords.DeltaX = copyDelta.X;
            copyCoords.DeltaY = copyDelta.Y;
            copyCoords.DeltaZ = copyDelta.Z;

            VMMoveSelection = copyCoords;
            VMMoveSelection.PropertyChanged += VMMoveSelection_PropertyChanged;
        }

        /// <summary>
        /// The editor signals a commit by raising "ApplyOffset". The Cartesian delta is applied to
        /// every structure with a selection, and a live diffraction update is published for each
        /// one.
        /// </summary>
        private void VMMoveSelection_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ApplyOffset")
            {
                CMVector delta = VMMoveSelection.OrthoDelta;

                foreach (CMStructure structure in Structures)
                {
                    if (structure.HasSelection)
                    {
                        structure.MoveSelection(delta);
                        LiveDiffractionEvent.Publish(structure);
                    }
                }

                ReplotAndUpdatePreview();
                UpdateInfoString();
            }
        }

        /// <summary>
        /// Existing vector selections are cleared first, so afterwards only the new vectors are
        /// selected. Each selected atom in a structure with a selection gets a new selected vector,
        /// positioned using the structure's orientation matrix and its inverse. The atom is then
        /// deselected, so the selection moves from atoms to vectors.
        /// </summary>
        private void OnAddVectorsCommand()
        {
            IEnumerable<CMAtomVector> vectors = SelectedAtomVectors();

            foreach (CMAtomVector vector in vectors)
            {
                vector.Selected = false;
            }

            IEnumerable<CMStructure> structures = SelectedStructures();

            foreach (CMStructure structure in structures)
            {
                CMMatrix mat = structure.OriMat;
                CMMatrix inverseMat;

                CMMatrixMath.Invert(mat, out inverseMat);

                IEnumerable<CMAtom> atoms = structure.SelectedAtoms;
                List<CMAtomVector> oldVectors = structure.AtomVectors;
                List<CMAtomVector> newVectors = new List<CMAtomVector>();

                // When the structure already has a list, the new vectors are appended to that same
                // list object.
                if (oldVectors != null)
                    newVectors = oldVectors;

                foreach (CMAtom atom in atoms)
                {
                    var newVector = new CMAtomVector();
                    newVector.HostAtom = atom;
                    newVector.Selected = true;
                    newVector.UpdateCoordinatesWithOrientationMatrix(mat, inverseMat);
                    newVectors.Add(newVector);
                    atom.Selected = false;
                }

                // The list is assigned back only when it is non-empty.
                if (newVectors.Count > 0)
                {
                    structure.AtomVectors = newVectors;
                }
            }

            ReplotAndUpdatePreview();
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Deletes the vectors whose host atom is selected; whether the vector itself is selected
        /// plays no part. Except uses default equality on the vector objects. When nothing is left,
        /// the list becomes the result of the Empty extension.
        /// </summary>
        private void OnDeleteVectorsCommand()
        {
            IEnumerable<CMStructure> structures = SelectedStructures();

            foreach (CMStructure structure in structures)
            {
                var oldVectors = structure.AtomVectors;
                var newVectors = new List<CMAtomVector>(oldVectors);
                var toBeDeleted = new List<CMAtomVector>();

                foreach (var vector in oldVectors)
                {
                    if (vector.HostAtom.Selected)
                    {
                        toBeDeleted.Add(vector);
                    }
                }

                newVectors = newVectors.Except(toBeDeleted).ToList();

                if (newVectors.Count > 0)
                    structure.AtomVectors = newVectors;
                else
                    structure.AtomVectors = structure.AtomVectors.Empty();
            }
            ReplotAndUpdatePreview();
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Acts only on the active structure. It returns silently when no atom is selected, and
        /// shows the no-bonding alert when the structure has no bonds.
        /// </summary>
        private void OnRepairSelectedMoleculeCommand()
        {
            if (!Structure.SelectedAtoms.Any())
                return;

            if (Structure.Bonds == null || Structure.Bonds.Count == 0)
            {
                ShowNoBondingAlert();
                return;
            }

            // A false result is reported as a framework that cannot be split into molecules. The
            // structure is still replotted and rescaled.
            bool ok = Structure.RepairSelectedMolecule();

            if (!ok)
            {
                DisplayMessage.ShowAlert("Unable to repair selected molecule", "This appears to be a fully-interconnected framework, not a molecular crystal");
            }

            ReplotAndUpdatePreview();
            AutoScale();
            RebuildLegend();
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Each visible structure grows its own selection and replots. The view is then
        /// auto-centred, and the legend and inspector are refreshed.
        /// </summary>
        private void OnGrowSelectionCommand()
        {
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                structure.GrowSelection();
                structure.ReplotAndUpdatePreview();
            }

            AutoScale();
            RebuildLegend();
            UpdateSelectionInfo();
            VMStructure.UpdateInfo(true);
        }

        /// <summary>
        /// Bonds with a specification take back its colors, primary flag, style and label setting;
        /// the colors are cloned so bond and specification don't share color objects. Bonds without
        /// a specification are left alone.
        /// </summary>
        private void OnResetBondPropertiesCommand()
        {
            IEnumerable<CMBond> selectedBonds = SelectedBonds();

            foreach (CMBond bond in selectedBonds)
            {
                CMBondSpecification spec = bond.Spec;
                if (spec != null)
                {
                    bond.Color1 = spec.Color1.Clone();
                    bond.Color2 = spec.Color2.Clone();
                    bond.IsPrimaryBond = spec.IsPrimaryBond;
                    bond.Style = spec.Style;
                    bond.ShowLabel = spec.ShowLabel;
                }
            }

            UpdateSelectionInfo();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Sorting by specification groups bonds that share one, so each specification is written
        /// once. Each specification takes its values from the first of its bonds in sorted order,
        /// not from the representative bond. Every bond in the same structure with that
        /// specification then gets cloned copies of those values.
        /// </summary>
        private void OnApplyPropertiesToRelatedBondsCommand()
        {
            CMBond[] bonds = SelectedBonds().ToArray();
            Array.Sort(bonds, CMBond.CompareByBondSpecification);
            CMBondSpecification lastSpec = null;

            foreach (CMBond bond in bonds)
            {
                CMBondSpecification spec = bond.Spec;
                if (spec == null)
                {
                    continue;
                }
                if (spec == lastSpec)
                {
                    continue;
                }

                lastSpec = spec;
                spec.Color1 = bond.Color1.Clone();
                spec.Color2 = bond.Color2.Clone();
                spec.IsPrimaryBond = bond.IsPrimaryBond;
                spec.Style = bond.Style;
                spec.ShowLabel = bond.ShowLabel;
                CMStructure structure = StructureContainingBond(bond);
                if (structure == null)
                {
                    continue;
                }

                foreach (var b in structure.Bonds)
                {
                    CMBondSpecification parentspec = b.Spec;
                    if (parentspec == spec)
                    {
                        b.Color1 = bond.Color1.Clone();
                        b.Color2 = bond.Color2.Clone();
                        b.IsPrimaryBond = bond.IsPrimaryBond;
                        b.Style = bond.Style;
                        b.ShowLabel = bond.ShowLabel;
                    }
                }
            }

            UpdateSelectionInfo();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Relies on the CanExecute check, which ensures a representative bond exists when this
        /// runs from the command.
        /// </summary>
        private void OnShowInBondsInspectorCommand()
        {
            EventAggregator.GetEvent<BondHighlightEvent>().Publish(SelectedBond.Bond);
        }

        private void OnPrintInfoForSelectedBondCommand()
        {
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                EventAggregator.GetEvent<WindowLogEvent>().Publish(structure.PrintInfoForSelectedBonds());
            }
        }

        /// <summary>
        /// Only crystal structures expand bond selections by symmetry.
        /// </summary>
        private void OnSelectSymmetryRelatedBondsCommand()
        {
            foreach (CMCrystal crystal in Structures.VisibleStructures().Where(s => s is CMCrystal))
            {
                crystal.SelectSymmetryRelatedBonds();
            }

            ShowSelectionInfo();
            ReplotAndUpdatePreview();
        }

        private void OnSelectBondsBetweenSelectedAtomsCommand()
        {
            // The variable named shiftDown is actually true when neither Shift key is held. In
            // that case existing bond selections are cleared first; holding Shift keeps them and
            // adds the bonds between selected atoms.
            bool shiftDown = !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift);

            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                if (shiftDown)
                    structure.DeselectAllBonds();
                structure.SelectBondsBetweenSelectedAtoms();
                structure.ReplotAndUpdatePreview();
            }

            ShowSelectionInfo();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Copies the chosen preset into the representative vector, then applies that direction to
        /// all selected vectors.
        /// </summary>
        private void OnAtomVectorDirectionChanged()
        {
            if (AtomVectorDirection != null)
            {
                SelectedAtomVector.Direction = AtomVectorDirection.Direction;
                ChangeAtomVectorDirection();
            }
        }

        /// <summary>
        /// The orientation matrix comes from the structure holding the representative vector, and
        /// it is used for the selected vectors of every selected structure. All of them get the
        /// same direction.
        /// </summary>
        private void ChangeAtomVectorDirection()
        {
            CMStructure structure = StructureContainingAtomVector(SelectedAtomVector.AtomVector);

            if (structure == null || SelectedAtomVector == null)
                return;

            CMVector dir = SelectedAtomVector.Direction;
            IEnumerable<CMStructure> structures = SelectedStructures();

            foreach (CMStructure theStructure in structures)
            {
                IEnumerable<CMAtomVector> vectors = theStructure.SelectedAtomVectors;
                if (vectors == null)
                    continue;

                CMMatrix mat = structure.OriMat;
                CMMatrix inverseMat = new CMMatrix();
                CMMatrixMath.Invert(mat, out inverseMat);

                foreach (CMAtomVector vector in vectors)
                {
                    vector.Direction = dir;
                    vector.UpdateCoordinatesWithOrientationMatrix(mat, inverseMat);
                }
            }

            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// While the annotation is being edited, the user's non-empty selection is returned; an
        /// empty selection gives null, and callers then apply nothing. When not editing, the range
        /// is the whole document. With no text annotation the result is null.
        /// </summary>
        private TextRange GetTextRange()
        {
            if (SelectedTextAnnotation != null)
            {
                if (SelectedTextAnnotation.Annotation.IsEditing)
                {
                    TextSelection selection = SelectedTextAnnotation.Selection;

                    if (selection != null && !selection.IsEmpty)
                    {
                        return selection;
                    }
                }
                else
                {
                    FlowDocument document = SelectedTextAnnotation.Annotation.View.Document;
                    return new TextRange(document.ContentStart, document.ContentEnd);
                }
            }

            return null;
        }

        /// <summary>
        /// Always the whole document of the given annotation. It is used to copy formatting to
        /// annotations other than the one being edited.
        /// </summary>
        private TextRange GetTextRange(CMAnnotationText annotation)
        {
            FlowDocument document = annotation.View.Document;
            return new TextRange(document.ContentStart, document.ContentEnd);
        }

        /// <summary>
        /// The sender is cast to RichTextBox. The selection is stored on the representative so
        /// later formatting commands act on it, and the toolbar state is then read from that
        /// selection.
        /// </summary>
        private void TextAnnotation_SelectionChanged(object sender, RoutedEventArgs e)
        {
            TextSelection selection = (sender as System.Windows.Controls.RichTextBox).Selection;

            if (SelectedTextAnnotation != null)
            {
                SelectedTextAnnotation.Selection = selection;
                UpdateTextAttributesFromSelection(selection);
            }
        }

        /// <summary>
        /// Reads formatting from the range into the representative's toolbar properties, with the
        /// guard set so VMSelectedTextAnnotation_PropertyChanged ignores these writes.
        /// TextRange.GetPropertyValue returns UnsetValue when the value differs across the range,
        /// so a partly bold range shows Bold as off.
        /// </summary>
        private void UpdateTextAttributesFromSelection(TextRange selection = null)
        {
            if (UpdatingSelected)
                return;

            UpdatingSelected = true;
            // With no range given, the whole document of the representative annotation is read.
            var range = selection ?? new TextRange(SelectedTextAnnotation.Annotation.View.Document.ContentStart, SelectedTextAnnotation.Annotation.View.Document.ContentEnd);
            object temp = range.GetPropertyValue(TextElement.FontWeightProperty);
            SelectedTextAnnotation.IsBold = (temp != System.Windows.DependencyProperty.UnsetValue) && temp.Equals(FontWeights.Bold);

            temp = range.GetPropertyValue(TextElement.FontStyleProperty);
            SelectedTextAnnotation.IsItalic = (temp != System.Windows.DependencyProperty.UnsetValue) && temp.Equals(FontStyles.Italic);

            temp = range.GetPropertyValue(Inline.TextDecorationsProperty);
            SelectedTextAnnotation.IsUnderline = (temp != System.Windows.DependencyProperty.UnsetValue) && temp.Equals(TextDecorations.Underline);

            // Superscript and subscript both read the Variants property, so at most one of them is
            // shown as on.
            temp = range.GetPropertyValue(Typography.VariantsProperty);
            SelectedTextAnnotation.IsSuperscript = (temp != System.Windows.DependencyProperty.UnsetValue) && temp.Equals(FontVariants.Superscript);

            temp = range.GetPropertyValue(Typography.VariantsProperty);
            SelectedTextAnnotation.IsSubscript = (temp != System.Windows.DependencyProperty.UnsetValue) && temp.Equals(FontVariants.Subscript);

            // When the size is mixed, the annotation's base font size is shown instead.
            temp = range.GetPropertyValue(TextElement.FontSizeProperty);

            if (temp != System.Windows.DependencyProperty.UnsetValue)
            {
                SelectedTextAnnotation.FontSize = Convert.ToDouble(temp);
            }
            else
            {
                SelectedTextAnnotation.FontSize = SelectedTextAnnotation.Annotation.Font.Size;
            }

            // The family is kept only if an installed font of the same name exists in the
            // System.Drawing font collection. Mixed or unknown families show "Segoe UI". The
            // collection is created again on each call.
            temp = range.GetPropertyValue(TextElement.FontFamilyProperty);
            var fonts = new InstalledFontCollection();
            bool actuallyInstalled = (temp != System.Windows.DependencyProperty.UnsetValue) && fonts.Families.Any(f => f.Name == (temp as FontFamily).Source);

            if (!actuallyInstalled)
                temp = new FontFamily("Segoe UI");

            SelectedTextAnnotation.FontFamily = temp as FontFamily;

            if (SelectedTextAnnotation.FontFamily != null)
            {
                var typefaces = SelectedTextAnnotation.FontFamily.FamilyTypefaces;
                // The shown typeface is the first one whose weight and style match the range. A
                // mixed weight or style matches none, which leaves null.
                SelectedTextAnnotation.FontTypeface = typefaces.Where(f => f.Weight.Equals(range.GetPropertyValue(TextElement.FontWeightProperty))).Where(f => f.Style.Equals(range.GetPropertyValue(TextElement.FontStyleProperty))).FirstOrDefault();
            }

            // When the colour is mixed, the previous FontColor is kept. Otherwise the brush
            // colour's scRGB floating-point channels are converted into a CMColor.
            temp = range.GetPropertyValue(TextElement.ForegroundProperty);

            if (temp != System.Windows.DependencyProperty.UnsetValue)
            {
                var color = (temp as SolidColorBrush).Color;
                SelectedTextAnnotation.FontColor = new CMColor(color.ScR, color.ScG, color.ScB, color.ScA);
            }

            // Mixed or unset alignment counts as left. A uniform alignment is also written back to
            // the annotation model.
            temp = range.GetPropertyValue(Block.TextAlignmentProperty);
            SelectedTextAnnotation.IsLeftAlignment = (temp == System.Windows.DependencyProperty.UnsetValue) || temp.Equals(TextAlignment.Left);
            SelectedTextAnnotation.IsCentreAlignment = (temp != System.Windows.DependencyProperty.UnsetValue) && temp.Equals(TextAlignment.Center);
            SelectedTextAnnotation.IsRightAlignment = (temp != System.Windows.DependencyProperty.UnsetValue) && temp.Equals(TextAlignment.Right);
            SelectedTextAnnotation.IsFullAlignment = (temp != System.Windows.DependencyProperty.UnsetValue) && temp.Equals(TextAlignment.Justify);

            if (temp != System.Windows.DependencyProperty.UnsetValue)
                SelectedTextAnnotation.Annotation.TextAlignment = (TextAlignment)temp;

            // The frame size is refreshed as well, since formatting can change it.
            SelectedTextAnnotation.Width = SelectedTextAnnotation.Annotation.FrameSize.Width;
            SelectedTextAnnotation.Height = SelectedTextAnnotation.Annotation.FrameSize.Height;

            UpdatingSelected = false;
        }

        /// <summary>
        /// Toggles bold on the current range, then reads back the resulting state for the toolbar.
        /// </summary>
        private void OnBoldCommand()
        {
            OnTextFormatCommand(TextElement.FontWeightProperty, FontWeights.Bold, FontWeights.Normal);
            UpdateTextAttributesFromSelection();
        }

        private void OnItalicCommand()
        {
            OnTextFormatCommand(TextElement.FontStyleProperty, FontStyles.Italic, FontStyles.Normal);
            UpdateTextAttributesFromSelection();
        }

        private void OnUnderlineCommand()
        {
            // Resetting underline applies null, which removes all text decorations from the range.
            OnTextFormatCommand(Inline.TextDecorationsProperty, TextDecorations.Underline, null);
            UpdateTextAttributesFromSelection();
        }

        private void OnSuperscriptCommand()
        {
            // Superscript and subscript share one property, so applying one replaces the other,
            // and resetting either returns to Normal.
            OnTextFormatCommand(Typography.VariantsProperty, FontVariants.Superscript, FontVariants.Normal);
            UpdateTextAttributesFromSelection();
        }

        private void OnSubscriptCommand()
        {
            OnTextFormatCommand(Typography.VariantsProperty, FontVariants.Subscript, FontVariants.Normal);
            UpdateTextAttributesFromSelection();
        }

        private void OnLeftAlignmentCommand()
        {
            // Both the value and the reset value are Left, so clicking Left never toggles it off.
            OnTextFormatCommand(Block.TextAlignmentProperty, TextAlignment.Left, TextAlignment.Left);
            UpdateTextAttributesFromSelection();
        }

        private void OnCentreAlignmentCommand()
        {
            // Clicking an alignment that is already applied toggles the text back to Left.
            OnTextFormatCommand(Block.TextAlignmentProperty, TextAlignment.Center, TextAlignment.Left);
            UpdateTextAttributesFromSelection();
        }

        private void OnRightAlignmentCommand()
        {
            OnTextFormatCommand(Block.TextAlignmentProperty, TextAlignment.Right, TextAlignment.Left);
            UpdateTextAttributesFromSelection();
        }

        private void OnFullAlignmentCommand()
        {
            OnTextFormatCommand(Block.TextAlignmentProperty, TextAlignment.Justify, TextAlignment.Left);
            UpdateTextAttributesFromSelection();
        }

        /// <summary>
        /// Toggle logic. If the whole range already has the value, the reset value is applied; a
        /// mixed range counts as not set, so the first click applies the value. For example, a
        /// half-bold selection returns UnsetValue and becomes all bold, and a second click sets it
        /// to Normal. The return value says whether a reset happened, and focus goes back to the
        /// annotation's view.
        /// </summary>
        private bool OnTextFormatCommand(DependencyProperty property, object value, object resetValue)
        {
            if (SelectedTextAnnotation != null)
            {
                if (SelectedTextAnnotation.Annotation.IsEditing)
                {
                    TextSelection selection = SelectedTextAnnotation.Selection;

                    // While editing, an empty selection leaves the text untouched and the method
                    // returns false.
                    if (selection != null && !selection.IsEmpty)
                    {
                        object temp = selection.GetPropertyValue(property);
                        bool resetting = (temp != System.Windows.DependencyProperty.UnsetValue && temp.Equals(value));
                        selection.ApplyPropertyValue(property, resetting ? resetValue : value);
                        SelectedTextAnnotation.Annotation.View.Focus();
                        return resetting;
                    }
                }
                else
                {
                    // When not editing, the whole document is formatted.
                    var document = SelectedTextAnnotation.Annotation.View.Document;
                    var range = new TextRange(document.ContentStart, document.ContentEnd);

                    object temp = range.GetPropertyValue(property);
                    bool resetting = (temp != System.Windows.DependencyProperty.UnsetValue && temp.Equals(value));
                    range.ApplyPropertyValue(property, resetting ? resetValue : value);
                    SelectedTextAnnotation.Annotation.View.Focus();
                    return resetting;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves the annotation to the end of its structure's list. BringToFront inserts it at
        /// index 0 instead. The order the list is drawn in is decided by DrawAnnotations. A
        /// structure with one annotation is left unchanged.
        /// </summary>
        private void OnSendToBackCommand()
        {
            CMAnnotation annotation = null;

            if (SelectedTextAnnotation != null)
                annotation = SelectedTextAnnotation.Annotation;
            else if (SelectedLineAnnotation != null)
                annotation = SelectedLineAnnotation.Annotation;
            else
                return;

            // The owning structure is found by searching all structures for the annotation.
            CMStructure s = StructureForAnnotation(annotation);

            if (s != null && s.Annotations.Count > 1)
            {
                s.Annotations.Remove(annotation);
                s.Annotations.Add(annotation);
                Graphics.DrawAnnotations();
            }
        }

        private void OnBringToFrontCommand()
        {
            CMAnnotation annotation = null;

            if (SelectedTextAnnotation != null)
                annotation = SelectedTextAnnotation.Annotation;
            else if (SelectedLineAnnotation != null)
                annotation = SelectedLineAnnotation.Annotation;
            else
                return;

            CMStructure s = StructureForAnnotation(annotation);

            if (s != null && s.Annotations.Count > 1)
            {
                s.Annotations.Remove(annotation);
                s.Annotations.Insert(0, annotation);
                Graphics.DrawAnnotations();
            }
        }

        private void OnExpandGroupsCommand()
        {
            ExpandGroups(true);
        }

        private void OnCollapseGroupsCommand()
        {
            ExpandGroups(false);
        }

        /// <summary>
        /// Only the expansion state changes. Panels hidden by UpdateSelectionInfo stay hidden.
        /// </summary>
        private void ExpandGroups(bool expand)
        {
            AtomInfoPanel.IsExpanded = expand;
            AtomPropertiesPanel.IsExpanded = expand;
            BondInfoPanel.IsExpanded = expand;
            BondPropertiesPanel.IsExpanded = expand;
            VectorInfoPanel.IsExpanded = expand;
            VectorPropertiesPanel.IsExpanded = expand;
            LineAnnotationPropertiesPanel.IsExpanded = expand;
            TextAnnotationPropertiesPanel.IsExpanded = expand;
            AnnotationOptionPropertiesPanel.IsExpanded = expand;
        }

        /// <summary>
        /// Replots the active structure directly and also publishes the replot event.
        /// </summary>
        private void UpdateGraphics()
        {
            Structure.ReplotAndUpdatePreview();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Tells the atom rows of the active view model to refresh.
        /// </summary>
        private void UpdateAtomRows()
        {
            AtomChangeEvent.Publish(VMStructure);
        }

        /// <summary>
        /// Chooses a branch by comparing the property name with names taken from expressions. Each
        /// branch copies the edited value to every selected non-vertex atom of the visible
        /// structures, not only the representative.
        /// </summary>
        private void VMSelectedAtom_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var edited_atom = sender as VMAtomSelection;

            if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_atom, s => s.Occupants))
            {
                // Changing occupants needs P 1. If the user declines, the edit is dropped without
                // touching the model. If they accept, the structures are replotted, structure info
                // is published for each, and the change then goes ahead.
                if (VMUtils.SelectedStructuresHaveSymmetry(Structures))
                {
                    if (DisplayMessage.Show("Discard Symmetry?", "This command requires that the symmetry be reduced to 'P 1'"))
                    {
                        if (VMUtils.DiscardSymmetryForSelectedStructures(Structures))
                        {
                            ReplotAndUpdatePreview();

                            var pub = EventAggregator.GetEvent<StructureInfoEvent>();
                            foreach (var structure in Structures)
                            {
                                pub.Publish(structure);
                            }
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                // Sites are gathered without duplicates so each is updated once. Atoms without a
                // site get the occupants and a colour and radius reset directly.
                var sites = new List<CMSite>();

                foreach (CMAtom atom in SelectedAtoms())
                {
                    if (atom.Site != null)
                    {
                        if (!sites.Contains(atom.Site))
                        {
                            sites.Add(atom.Site);
                        }
                    }
                    else
                    {
                        atom.SetOccupantsForAtomOrSite(edited_atom.Occupants);
                        atom.ResetColorAndRadius();
                    }
                }

                // Each site takes the new occupants and resets its colour and radius. The atoms of
                // that site in its crystal then copy the radius and a clone of the colour.
                foreach (CMSite site in sites)
                {
                    site.Occupants = edited_atom.Occupants;
                    site.ResetColorAndRadius();

                    // Searches crystal structures for the one whose atoms or sites contain this
                    // site.
                    CMCrystal crystal = CrystalForSite(site);
                    List<CMAtom> atoms = crystal.AtomsForSite(site);
                    double radius = site.Radius;
                    CMColor color = site.Color;

                    foreach (CMAtom atom in atoms)
                    {
                        atom.Color = color.Clone();
                        atom.Radius = radius;
                    }
                }

                // Structure info is refreshed, and live diffraction is updated when the active
                // structure has a selection. The final rebuild replaces the representative, which
                // also detaches this handler from the object that raised this edit.
                VMStructure.UpdateInfo(true);
                if (VMStructure.Structure.HasSelection)
                {
                    LiveDiffractionEvent.Publish(VMStructure.Structure);
                }
                UpdateSelectionInfo();
                UpdateAtomRows();
                UpdateGraphics();
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_atom, s => s.ShowLabel))
            {
                // Label visibility is copied to each selected atom and announced through
                // ShowAtomLabelsEvent before the replot.
                foreach (CMAtom atom in SelectedAtoms())
                {
                    atom.ShowLabel = edited_atom.ShowLabel;
                }

                ShowAtomLabelsEvent.Publish(null);
                ReplotAndUpdatePreview();
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_atom, s => s.Label))
            {
                // A full rebuild follows, because the label appears in the info text.
                foreach (CMAtom atom in SelectedAtoms())
                {
                    atom.Label = edited_atom.Label;
                }

                UpdateSelectionInfo();
                UpdateAtomRows();
                UpdateGraphics();
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_atom, s => s.Radius))
            {
                // Radius changes need only the atom rows and a redraw.
                foreach (CMAtom atom in SelectedAtoms())
                {
                    atom.Radius = edited_atom.Radius;
                }

                UpdateAtomRows();
                UpdateGraphics();
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_atom, s => s.Color))
            {
                // Colour, sphere, ellipsoid and polyhedron edits also re-render the
                // representative's preview, since that preview shows them.
                foreach (CMAtom atom in SelectedAtoms())
                {
                    atom.Color = edited_atom.Color;
                }

                UpdateAtomRows();
                UpdateGraphics();
                SelectedAtom.Preview = StructureForSelectedAtom.PreviewImageForAtom(GraphicsEngine, SelectedAtom.Descriptor, CMGraphicsEngine.kAtomPreviewSize);
                SelectedAtom.PreviewDescription = VMUtils.PreviewDescriptionForAtom(SelectedAtom.Descriptor, StructureForSelectedAtom.ModelType);
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_atom, s => s.SphereStyle))
            {
                foreach (CMAtom atom in SelectedAtoms())
                {
                    atom.SphereStyle = edited_atom.SphereStyle;
                }

                UpdateAtomRows();
                UpdateGraphics();
                SelectedAtom.Preview = StructureForSelectedAtom.PreviewImageForAtom(GraphicsEngine, SelectedAtom.Descriptor, CMGraphicsEngine.kAtomPreviewSize);
                SelectedAtom.PreviewDescription = VMUtils.PreviewDescriptionForAtom(SelectedAtom.Descriptor, StructureForSelectedAtom.ModelType);
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_atom, s => s.EllipsoidStyle) || e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_atom, s => s.PlotEllipsoidAsSphere))
            {
                foreach (CMAtom atom in SelectedAtoms())
                {
                    atom.EllipsoidStyle = edited_atom.EllipsoidStyle;
                    atom.PlotEllipsoidAsSphere = edited_atom.PlotEllipsoidAsSphere;
                }

                UpdateAtomRows();
                UpdateGraphics();
                SelectedAtom.Preview = StructureForSelectedAtom.PreviewImageForAtom(GraphicsEngine, SelectedAtom.Descriptor, CMGraphicsEngine.kAtomPreviewSize);
                SelectedAtom.PreviewDescription = VMUtils.PreviewDescriptionForAtom(SelectedAtom.Descriptor, StructureForSelectedAtom.ModelType);
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_atom, s => s.PolyStyle))
            {
                // Whether the new style is solid decides below which atoms may take it.
                bool solidPoly = CMPolyhedron.IsSolidStyle(edited_atom.PolyStyle);
                 // remove selected atoms if they are vertices of a selected polyhedron
                HashSet<CMAtom> selatoms = new HashSet<CMAtom>(SelectedAtoms());
                var atomstoremove = new List<CMAtom>();
                // First, every selected atom that is a primary neighbour of a selected atom with a
                // solid style is dropped. Vertices of an existing solid polyhedron therefore don't
                // get their own polyhedron style. For example, a solid host with six selected
                // neighbours leaves only the host.
                foreach (var atom1 in selatoms)
                {
                    if (CMPolyhedron.IsSolidStyle(atom1.PolyStyle))
                    {
                        var primaryneighbours = StructureForSelectedAtom.PrimaryBondedNeighbours(atom1);

                        if (primaryneighbours == null)
                            continue;

                        foreach (var atom2 in primaryneighbours)
                        {
                            if (!atomstoremove.Contains(atom2) && selatoms.Contains(atom2))
                            {
                                atomstoremove.Add(atom2);
                            }
                        }
                    }
                }
                var selatoms1 = selatoms.Except(atomstoremove).ToList();

                foreach (CMAtom atom in selatoms1)
                {
                    // Neighbour counts and polyhedra are looked up in the representative atom's
                    // structure for every atom in the list.
                    int numPrimaryBonds = StructureForSelectedAtom.NumPrimaryBondedNeighbours(atom);

                    // A solid style is not applied to atoms with fewer than three primary
                    // neighbours.
                    if (solidPoly && numPrimaryBonds < 3)
                    {
                        // leave these unchanged - not polyhedral
                        continue;
                    }

                    atom.PolyStyle = edited_atom.PolyStyle;
                    CMPolyhedron polyhedron = StructureForSelectedAtom.PolyhedronWithHostAtom(atom);

                    if (polyhedron != null)
                    {
                        polyhedron.Style = edited_atom.PolyStyle;
                    }
                    else
                    {
                        // A selected atom with no polyhedron keeps its new PolyStyle, and a
                        // warning is logged.
                        Logger.Instance.WarnFormat(CultureInfo.InvariantCulture, "Failed to find polyhedron for selected atom: {0}", atom.LabelForAtomOrSite());
                    }
                }

                UpdateAtomRows();
                UpdateGraphics();
                SelectedAtom.Preview = StructureForSelectedAtom.PreviewImageForAtom(GraphicsEngine, SelectedAtom.Descriptor, CMGraphicsEngine.kAtomPreviewSize);
                SelectedAtom.PreviewDescription = VMUtils.PreviewDescriptionForAtom(SelectedAtom.Descriptor, StructureForSelectedAtom.ModelType);
            }
        }

        /// <summary>
        /// Bond edits are copied to every selected bond of the visible structures. The colour
        /// checks are separate ifs, and the last else-if chain is attached to the Style check, but
        /// each event carries one name, so only one branch runs.
        /// </summary>
        private void VMSelectedBond_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var edited_bond = sender as VMBondSelection;

            if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_bond, s => s.Color1))
            {
                foreach (CMBond bond in SelectedBonds())
                {
                    bond.Color1 = edited_bond.Color1;
                }

                UpdateGraphics();
                // The preview is re-rendered in the structure that holds the representative bond.
                SelectedBond.Preview = StructureContainingBond(SelectedBond).PreviewImageForBond(GraphicsEngine, SelectedBond.Bond, CMGraphicsEngine.kBondPreviewSize);
                SelectedBond.PreviewDescription = CMBond.DescriptionForStyle(SelectedBond.Style);
            }

            if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_bond, s => s.Color2))
            {
                foreach (CMBond bond in SelectedBonds())
                {
                    bond.Color2 = edited_bond.Color2;
                }

                UpdateGraphics();
                SelectedBond.Preview = StructureContainingBond(SelectedBond).PreviewImageForBond(GraphicsEngine, SelectedBond.Bond, CMGraphicsEngine.kBondPreviewSize);
                SelectedBond.PreviewDescription = CMBond.DescriptionForStyle(SelectedBond.Style);
            }

            if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_bond, s => s.Style))
            {
                foreach (CMBond bond in SelectedBonds())
                {
                    bond.Style = edited_bond.Style;
                }

                UpdateGraphics();
                SelectedBond.Preview = StructureContainingBond(SelectedBond).PreviewImageForBond(GraphicsEngine, SelectedBond.Bond, CMGraphicsEngine.kBondPreviewSize);
                SelectedBond.PreviewDescription = CMBond.DescriptionForStyle(SelectedBond.Style);
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_bond, s => s.ShowLabel))
            {
                foreach (CMBond bond in SelectedBonds())
                {
                    bond.ShowLabel = edited_bond.ShowLabel;
                }

                UpdateGraphics();
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_bond, s => s.IsPrimaryBond))
            {
                foreach (CMBond bond in SelectedBonds())
                {
                    bond.IsPrimaryBond = edited_bond.IsPrimaryBond;
                }

                // Changing the primary flag makes the active structure clear its bond search
                // before the redraw.
                Structure.ClearBondSearch();
                UpdateGraphics();
            }
        }

        /// <summary>
        /// Returns at once while the guard is set, so OrientationChanged can refresh the vector
        /// without writing back. Style and colour are copied to all selected vectors; length is
        /// re-applied with the orientation matrix.
        /// </summary>
        private void VMSelectedAtomVector_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (UpdatingSelected)
                return;

            var edited_vector = sender as VMAtomVectorSelection;

            if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_vector, s => s.Style))
            {
                foreach (CMAtomVector vector in SelectedAtomVectors())
                {
                    vector.Style = edited_vector.Style;
                }

                ReplotAndUpdatePreview();
            }

            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_vector, s => s.Length))
            {
                // The length is set on the selected vectors of every selected structure. The
                // orientation matrix comes from the structure holding the representative vector,
                // as in ChangeAtomVectorDirection.
                CMStructure structure = StructureContainingAtomVector(SelectedAtomVector.AtomVector);

                if (structure == null || edited_vector == null)
                    return;

                double length = SelectedAtomVector.Length;
                IEnumerable<CMStructure> structures = SelectedStructures();

                foreach (CMStructure theStructure in structures)
                {
                    IEnumerable<CMAtomVector> vectors = theStructure.SelectedAtomVectors;
                    if (vectors == null)
                        continue;

                    CMMatrix mat = structure.OriMat;
                    CMMatrix inverseMat = new CMMatrix();
                    CMMatrixMath.Invert(mat, out inverseMat);

                    foreach (CMAtomVector vector in vectors)
                    {
                        vector.Length = length;
                        vector.UpdateCoordinatesWithOrientationMatrix(mat, inverseMat);
                    }
                }

                ReplotAndUpdatePreview();
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_vector, s => s.Color))
            {
                foreach (CMAtomVector vector in SelectedAtomVectors())
                {
                    vector.Color = SelectedAtomVector.Color;
                }

                ReplotAndUpdatePreview();
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_vector, s => s.U) || e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_vector, s => s.V) || e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_vector, s => s.W))
            {
                // Edits to U, V or W re-apply SelectedAtomVector.Direction to all selected
                // vectors.
                ChangeAtomVectorDirection();
            }
        }

        /// <summary>
        /// Has no UpdatingSelected guard. An endpoint edit changes only the matching coordinate on
        /// each selected line. For example, setting XStartPosition to 0.3 on lines starting at
        /// (0.1, 0.2) and (0.5, 0.6) gives (0.3, 0.2) and (0.3, 0.6).
        /// </summary>
        private void VMSelectedLineAnnotation_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var edited_annotation = sender as VMLineAnnotationSelection;

            if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.XStartPosition) || e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.YStartPosition) ||
                e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.XEndPosition) || e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.YEndPosition))
            {
                foreach (CMAnnotationLine annotation in SelectedLineAnnotations())
                {
                    if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.XStartPosition))
                        annotation.TipA = new System.Windows.Point(edited_annotation.XStartPosition, annotation.TipA.Y);
                    else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.YStartPosition))
                        annotation.TipA = new System.Windows.Point(annotation.TipA.X, edited_annotation.YStartPosition);
                    else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.XEndPosition))
                        annotation.TipB = new System.Windows.Point(edited_annotation.XEndPosition, annotation.TipB.Y);
                    else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.YEndPosition))
                        annotation.TipB = new System.Windows.Point(annotation.TipB.X, edited_annotation.YEndPosition);
                }
            }
            else
            {
                // Any other property maps the whole view model onto each selected line through
                // AutoMapper, so every mapped field is overwritten, not just the edited one.
                foreach (CMAnnotationLine annotation in SelectedLineAnnotations())
                {
                    Mapper.Map(edited_annotation, annotation);
                }
            }

            // Annotations are redrawn after every edit.
            Graphics.DrawAnnotations();
        }

        /// <summary>
        /// Returns while the guard is set, so reading formatting into the toolbar does not apply
        /// it. Frame and fill properties are copied by reflection. Font edits are applied to the
        /// current range of the edited annotation and to the whole document of every other selected
        /// text annotation. Position and size edits change only the matching coordinate.
        /// </summary>
        private void VMSelectedTextAnnotation_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (UpdatingSelected)
                return;

            var edited_annotation = sender as VMTextAnnotationSelection;

            if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.DrawFrame) || e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.FillColor) || e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.FillFrame) || e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.FrameThickness) || e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.StrokeColor))
            {
                // Common properties (just copy them across)
                foreach (CMAnnotationText annotation in SelectedTextAnnotations())
                {
                    // A failed copy is logged at debug level and the loop moves on, so one
                    // annotation that cannot take the property doesn't stop the rest.
                    try
                    {
                        CMUtils.StaticReflection.CopyProperty(annotation, edited_annotation, e.PropertyName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Debug(ex.ToString());
                    }
                }
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.FontFamily))
            {
                TextRange range = GetTextRange();

                // A null range, for example while editing with an empty selection, means no
                // annotation gets the font change.
                if (range != null)
                {
                    foreach (CMAnnotationText annotation in SelectedTextAnnotations())
                    {
                        if (annotation == edited_annotation.Annotation)
                        {
                            range.ApplyPropertyValue(TextElement.FontFamilyProperty, edited_annotation.FontFamily);

                            // set reasonable defaults for new font family
                            FamilyTypeface typeface = edited_annotation.FontFamily.FamilyTypefaces.FirstOrDefault(t => t.Style == FontStyles.Normal && t.Stretch == FontStretches.Normal && t.Weight == FontWeights.Normal);

                            if (typeface == null)
                            {
                                typeface = edited_annotation.FontFamily.FamilyTypefaces.First();
                            }

                            SelectedTextAnnotation.FontTypeface = typeface;

                            SelectedTextAnnotation.Annotation.View.Focus();
                        }
                        else
                        {
                            GetTextRange(annotation).ApplyPropertyValue(TextElement.FontFamilyProperty, edited_annotation.FontFamily);
                        }
                    }
                }
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.FontTypeface))
            {
                TextRange range = GetTextRange();

                if (range != null)
                {
                    // A null typeface, such as one left by a mixed range, applies nothing.
                    if (edited_annotation.FontTypeface != null)
                    {
                        foreach (CMAnnotationText annotation in SelectedTextAnnotations())
                        {
                            if (annotation == edited_annotation.Annotation)
                            {
                                range.ApplyPropertyValue(TextElement.FontStyleProperty, edited_annotation.FontTypeface.Style);
                                range.ApplyPropertyValue(TextElement.FontWeightProperty, edited_annotation.FontTypeface.Weight);
                                SelectedTextAnnotation.Annotation.View.Focus();
                            }
                            else
                            {
                                GetTextRange(annotation).ApplyPropertyValue(TextElement.FontStyleProperty, edited_annotation.FontTypeface.Style);
                                GetTextRange(annotation).ApplyPropertyValue(TextElement.FontWeightProperty, edited_annotation.FontTypeface.Weight);
                            }
                        }
                    }
                }
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.FontSize))
            {
                TextRange range = GetTextRange();

                if (range != null)
                {
                    foreach (CMAnnotationText annotation in SelectedTextAnnotations())
                    {
                        if (annotation == edited_annotation.Annotation)
                        {
                            range.ApplyPropertyValue(TextElement.FontSizeProperty, edited_annotation.FontSize);
                            SelectedTextAnnotation.Annotation.View.Focus();
                        }
                        else
                        {
                            GetTextRange(annotation).ApplyPropertyValue(TextElement.FontSizeProperty, edited_annotation.FontSize);
                        }
                    }
                }
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.FontColor))
            {
                TextRange range = GetTextRange();

                if (range != null)
                {
                    foreach (CMAnnotationText annotation in SelectedTextAnnotations())
                    {
                        if (annotation == edited_annotation.Annotation)
                        {
                            // The colour is applied as a new solid brush built from the CMColor.
                            range.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(edited_annotation.FontColor.ToColor()));
                            SelectedTextAnnotation.Annotation.View.Focus();
                        }
                        else
                        {
                            GetTextRange(annotation).ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(edited_annotation.FontColor.ToColor()));
                        }
                    }
                }
            }
            else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.XPosition) || e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.YPosition) || e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.Width) || e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.Height))
            {
                foreach (CMAnnotationText annotation in SelectedTextAnnotations())
                {
                    // Only the edited coordinate changes. The other part of RelCen or FrameSize
                    // keeps each annotation's own value.
                    if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.XPosition))
                        annotation.RelCen = new System.Windows.Point(edited_annotation.XPosition, annotation.RelCen.Y);
                    else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.YPosition))
                        annotation.RelCen = new System.Windows.Point(annotation.RelCen.X, edited_annotation.YPosition);
                    else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.Width))
                        annotation.FrameSize = new Size(edited_annotation.Width, annotation.FrameSize.Height);
                    else if (e.PropertyName == CMUtils.StaticReflection.GetMemberName(edited_annotation, s => s.Height))
                        annotation.FrameSize = new Size(annotation.FrameSize.Width, edited_annotation.Height);
                }
            }

            // Redraws even when the property name matched no branch.
            Graphics.DrawAnnotations();
        }

        /// <summary>
        /// Fills one info list only when exactly one kind among atom, bond and vector is present;
        /// mixed selections leave all three cleared. When several atoms are all in the
        /// representative's structure, that structure's detailed info is used; otherwise a summary
        /// with a count is used. For example, 3 selected atoms and a structure count of 3 give
        /// detailed info, while 2 atoms in one structure and 1 in another give the summary "atoms",
        /// 3.
        /// </summary>
        private void UpdateInfoString()
        {
            IEnumerable<Block> blocks = null;

            if (SelectedAtom != null && SelectedBond == null && SelectedAtomVector == null)
            {
                List<CMAtom> atoms = SelectedAtoms();

                if (atoms.Count > 1)
                {
                    if (atoms.Count == StructureForSelectedAtom.NumSelectedAtoms)
                    {
                        blocks = StructureForSelectedAtom.InfoForSelectedAtoms();
                    }
                    else
                    {
                        blocks = StructureForSelectedAtom.InfoForMultiSelected("atoms", NumSelectedAtoms);
                    }
                }
                else
                {
                    blocks = StructureForSelectedAtom.InfoForAtom(SelectedAtom.Descriptor);
                }
            }
            else if (SelectedBond != null && SelectedAtom == null && SelectedAtomVector == null)
            {
                // For several bonds, the summary comes from the structure holding the
                // representative bond.
                CMStructure structure = StructureContainingBond(SelectedBond);

                if (NumSelectedBonds > 1)
                {
                    blocks = structure.InfoForMultiSelected("bonds", NumSelectedBonds);
                }
                else
                {
                    // Single-bond info needs the owning structure; if none is found, no blocks are
                    // produced.
                    if (structure != null)
                    {
                        blocks = structure.InfoForBond(SelectedBond.Bond);
                    }
                }
            }
            else if (SelectedBond == null && SelectedAtom == null && SelectedAtomVector != null)
            {
                CMStructure structure = StructureContainingAtomVector(SelectedAtomVector.AtomVector);

                if (NumSelectedAtomVectors > 1)
                {
                    blocks = structure.InfoForMultiSelected("vectors", NumSelectedAtomVectors);
                }
                else
                {
                    if (structure != null)
                    {
                        blocks = structure.InfoForAtomVector(SelectedAtomVector.AtomVector);
                    }
                }
            }

            // The blocks are routed to the list that matches the kind present, using the same
            // three-way test as above.
            if (blocks != null)
            {
                if (SelectedAtom != null && SelectedBond == null && SelectedAtomVector == null)
                {
                    SelectedAtomInfoLines = blocks;
                }
                else if (SelectedAtom == null && SelectedBond != null && SelectedAtomVector == null)
                {
                    SelectedBondInfoLines = blocks;
                }
                else if (SelectedAtom == null && SelectedBond == null && SelectedAtomVector != null)
                {
                    SelectedVectorInfoLines = blocks;
                }
            }
        }

        /// <summary>
        /// Returns the first crystal whose atoms or sites include the site, or null if none does.
        /// </summary>
        private CMCrystal CrystalForSite(CMSite site)
        {
            foreach (CMStructure structure in Structures.Where(s => s is CMCrystal))
            {
                if (structure.AtomsOrSites().Contains(site))
                {
                    return structure as CMCrystal;
                }
            }

            return null;
        }

        /// <summary>
        /// These lookups search every structure, hidden ones included, in order and return the
        /// first match or null.
        /// </summary>
        private CMStructure StructureContainingAtom(CMAtom atom)
        {
            foreach (CMStructure structure in Structures)
            {
                if (structure.Atoms.Contains(atom))
                    return structure;
            }

            return null;
        }

        /// <summary>
        /// This overload takes the view model and looks for the model bond it refers to.
        /// </summary>
        private CMStructure StructureContainingBond(VMBondSelection theBond)
        {
            foreach (CMStructure structure in Structures)
            {
                if (structure.Bonds.Contains(theBond.Bond))
                {
                    return structure;
                }
            }

            return null;
        }

        private CMStructure StructureContainingBond(CMBond bond)
        {
            foreach (CMStructure structure in Structures)
            {
                if (structure.Bonds.Contains(bond))
                {
                    return structure;
                }
            }

            return null;
        }

        private CMStructure StructureContainingAtomVector(CMAtomVector theVector)
        {
            foreach (CMStructure structure in Structures)
            {
                if (structure.AtomVectors.Contains(theVector))
                {
                    return structure;
                }
            }

            return null;
        }

        private CMStructure StructureForAnnotation(CMAnnotation annotation)
        {
            foreach (CMStructure structure in Structures)
            {
                if (structure.Annotations.Contains(annotation))
                {
                    return structure;
                }
            }

            return null;
        }

        /// <summary>
        /// A new list is built on each call, concatenating the non-vertex selected atoms of the
        /// visible structures. Callers can change it freely, but it does not follow later selection
        /// changes.
        /// </summary>
        private List<CMAtom> SelectedAtoms()
        {
            var atoms = new List<CMAtom>();
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                IEnumerable<CMAtom> theseatoms = structure.SelectedAtomsExcludingPolyhedralVertices;

                if (theseatoms != null)
                    atoms.AddRange(theseatoms);
            }
            return atoms;
        }

        /// <summary>
        /// Bonds come from visible structures only. A structure that returns null is skipped.
        /// </summary>
        private IEnumerable<CMBond> SelectedBonds()
        {
            var bonds = new List<CMBond>();
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                IEnumerable<CMBond> theseBonds = structure.SelectedBonds;

                if (theseBonds != null)
                {
                    bonds.AddRange(theseBonds);
                }
            }
            return bonds;
        }

        private IEnumerable<CMAtomVector> SelectedAtomVectors()
        {
            var vectors = new List<CMAtomVector>();
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                IEnumerable<CMAtomVector> theseVectors = structure.SelectedAtomVectors;

                if (theseVectors != null)
                {
                    vectors.AddRange(theseVectors);
                }
            }
            return vectors;
        }

        /// <summary>
        /// Used by UpdateSelectionInfo to find a polyhedron whose host atom can stand for a large
        /// atom selection.
        /// </summary>
        private IEnumerable<CMPolyhedron> SelectedPolyhedra()
        {
            var polyhedra = new List<CMPolyhedron>();
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                IEnumerable<CMPolyhedron> thesePolyhedra = structure.SelectedPolyhedra;

                if (thesePolyhedra != null)
                {
                    polyhedra.AddRange(thesePolyhedra);
                }
            }
            return polyhedra;
        }


        /// <summary>
        /// Gathers selected text annotations from the visible structures in structure order. Empty
        /// or null results are skipped.
        /// </summary>
        private IEnumerable<CMAnnotationText> SelectedTextAnnotations()
        {
            var selectedAnnotations = new List<CMAnnotationText>();
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                IEnumerable<CMAnnotationText> annotations = structure.SelectedTextAnnotations;

                if (annotations != null && annotations.Count() > 0)
                {
                    selectedAnnotations.AddRange(annotations);
                }
            }
            return selectedAnnotations;
        }

        private IEnumerable<CMAnnotationLine> SelectedLineAnnotations()
        {
            var selectedAnnotations = new List<CMAnnotationLine>();
            foreach (CMStructure structure in Structures.VisibleStructures())
            {
                IEnumerable<CMAnnotationLine> annotations = structure.SelectedLineAnnotations;

                if (annotations != null && annotations.Count() > 0)
                {
                    selectedAnnotations.AddRange(annotations);
                }
            }
            return selectedAnnotations;
        }

        /// <summary>
        /// A lazy query over all structures, including hidden ones. It is evaluated again on each
        /// enumeration, so it reflects selection changes made between uses.
        /// </summary>
        private IEnumerable<CMStructure> SelectedStructures()
        {
            return Structures.Where(s => s.HasSelection);
        }

        /// <summary>
        /// Named for the command handlers; it simply rebuilds the inspector state.
        /// </summary>
        private void ShowSelectionInfo()
        {
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Publishes a replot request for the active structure, with this instance as the sender
        /// and the flag set to false.
        /// </summary>
        private void ReplotAndUpdatePreview()
        {
            EventAggregator.GetEvent<ReplotStructureEvent>().Publish(new ReplotStructureEventArgs(Structure, this, false));
        }

        private void ShowNoBondingAlert()
        {
            DisplayMessage.ShowNoBondingAlert();
        }

        /// <summary>
        /// Publishes AutoCentreEvent with true, which asks for the view to be re-centred.
        /// </summary>
        private void AutoScale()
        {
            AutoCentreEvent.Publish(true);
        }

        /// <summary>
        /// Publishes LegendEvent with a null payload to ask for the legend to be rebuilt.
        /// </summary>
        private void RebuildLegend()
        {
            LegendEvent.Publish(null);
        }
        #endregion
    }
}
