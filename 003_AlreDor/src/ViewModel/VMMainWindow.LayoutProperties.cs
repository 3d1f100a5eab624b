/*
 * Holds the main window's bindable state: menu commands, document status, window geometry, panel
 * and inspector visibility, and the child view models for each inspector panel. Nearly every
 * property follows one pattern: compare the incoming value with the backing field, return early if
 * equal, store it, run any change hook, then raise PropertyChanged. Because each hook runs after
 * the field is stored and before the notification, it already sees the new value, and bound
 * controls update only after it has run. The inspector tab index has no field of its own; it is
 * computed from three visibility flags, and those flags' setters raise its notification.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using AlreDor.CMGraphics;
using AlreDor.Model;
using CMDragDrop.Wpf;

namespace AlreDor.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        // Main Menu commands
        public ICommand MinimizeCommand
        {
            get { return minimizeCommand; }
            private set
            {
                // object.Equals is true when both sides are the same reference or both are null,
                // and otherwise defers to the value's own Equals, so assigning the same command
                // again raises nothing. The setter is private, so only this class can replace the
                // command.
                if (object.Equals(minimizeCommand, value)) return;
                minimizeCommand = value;
                OnPropertyChanged(nameof(MinimizeCommand));
            }
        }

        /// <summary>
        /// Built like MinimizeCommand: a private setter, a skip on equal values, then a
        /// notification, so the bound tile menu item picks up a new command object.
        /// </summary>
        public ICommand TileWindowsCommand
        {
            get { return tileWindowsCommand; }
            private set
            {
                if (object.Equals(tileWindowsCommand, value)) return;
                tileWindowsCommand = value;
                OnPropertyChanged(nameof(TileWindowsCommand));
            }
        }

        /// <summary>
        /// Same pattern as the other menu commands; a replacement command is reported so the bound
        /// stack menu item picks it up.
        /// </summary>
        public ICommand StackWindowsCommand
        {
            get { return stackWindowsCommand; }
            private set
            {
                if (object.Equals(stackWindowsCommand, value)) return;
                stackWindowsCommand = value;
                OnPropertyChanged(nameof(StackWindowsCommand));
            }
        }

        /// <summary>
        /// Same private-setter pattern; re-assigning the same command object raises no
        /// notification.
        /// </summary>
        public ICommand PlotSizeCommand
        {
            get { return plotSizeCommand; }
            private set
            {
                if (object.Equals(plotSizeCommand, value)) return;
                plotSizeCommand = value;
                OnPropertyChanged(nameof(PlotSizeCommand));
            }
        }

        /// <summary>
        /// Bond-view commands follow the same pattern, so binding to them works the same way as the
        /// window commands.
        /// </summary>
        public ICommand ViewAlongBondCommand
        {
            get { return viewAlongBondCommand; }
            private set
            {
                if (object.Equals(viewAlongBondCommand, value)) return;
                viewAlongBondCommand = value;
                OnPropertyChanged(nameof(ViewAlongBondCommand));
            }
        }

        public ICommand MakeBondVerticalCommand
        {
            get { return makeBondVerticalCommand; }
            private set
            {
                if (object.Equals(makeBondVerticalCommand, value)) return;
                makeBondVerticalCommand = value;
                OnPropertyChanged(nameof(MakeBondVerticalCommand));
            }
        }

        /// <summary>
        /// The atom-view commands mirror the bond-view pair above and are replaced and reported in
        /// the same way.
        /// </summary>
        public ICommand ViewAlongAtomsCommand
        {
            get { return viewAlongAtomsCommand; }
            private set
            {
                if (object.Equals(viewAlongAtomsCommand, value)) return;
                viewAlongAtomsCommand = value;
                OnPropertyChanged(nameof(ViewAlongAtomsCommand));
            }
        }

        public ICommand MakeAtomsVerticalCommand
        {
            get { return makeAtomsVerticalCommand; }
            private set
            {
                if (object.Equals(makeAtomsVerticalCommand, value)) return;
                makeAtomsVerticalCommand = value;
                OnPropertyChanged(nameof(MakeAtomsVerticalCommand));
            }
        }

        /// <summary>
        /// Read from AppData, which the licence check sets; the window raises it again when AppData
        /// reports a change.
        /// </summary>
        public bool IsDemoVersion => AppData.IsDemoVersion;

        // Status variables
        public bool Saved 
        {
            get { return saved; }
            set
            {
                // A plain bool comparison, so setting Saved to its current value raises nothing;
                // unlike DocumentPath, no hook runs here.
                if (saved == (value)) return;
                saved = value;
                OnPropertyChanged(nameof(Saved));
            }
        }

        public bool SaveAs
        {
            get { return saveAs; }
            set
            {
                // SaveAs uses the same guard as Saved and has no hook, so changing it only
                // notifies bindings.
                if (saveAs == (value)) return;
                saveAs = value;
                OnPropertyChanged(nameof(SaveAs));
            }
        }

        public string DocumentName
        {
            get { return documentName; }
            set
            {
                // Ordinal comparison is case-sensitive, so renaming "Report" to "report" counts as
                // a change and notifies. Two nulls compare equal, but null and an empty string do
                // not.
                if (string.Equals(documentName, value, StringComparison.Ordinal)) return;
                documentName = value;
                OnPropertyChanged(nameof(DocumentName));
            }
        }

        public string DocumentTitle
        {
            get { return documentTitle; }
            set
            {
                // The title uses the same ordinal rule as DocumentName, and the two are stored
                // independently; setting one does not update the other.
                if (string.Equals(documentTitle, value, StringComparison.Ordinal)) return;
                documentTitle = value;
                OnPropertyChanged(nameof(DocumentTitle));
            }
        }

        public string DocumentPath
        {
            get { return documentPath; }
            set
            {
                // Uses the same ordinal, case-sensitive comparison as the name and title.
                if (string.Equals(documentPath, value, StringComparison.Ordinal)) return;
                documentPath = value;
                // The path hook runs only when the path really changed and sees the new value,
                // because the field is assigned first.
                OnDocumentPathChanged();
                OnPropertyChanged(nameof(DocumentPath));
            }
        }

        // Window state
        public double Left
        {
            get { return left; }
            set
            {
                // Uses double equality. NaN never equals itself, so assigning NaN stores it and
                // notifies on every call, even when the field already holds NaN.
                if (left == (value)) return;
                left = value;
                OnPropertyChanged(nameof(Left));
            }
        }

        public double Top
        {
            get { return top; }
            set
            {
                // Same double comparison as Left, including the NaN case; no hook runs for
                // position changes.
                if (top == (value)) return;
                top = value;
                OnPropertyChanged(nameof(Top));
            }
        }

        public double Width
        {
            get { return width; }
            set
            {
                // Width and Height are stored as given; nothing here checks them against MinWidth
                // or MinHeight.
                if (width == (value)) return;
                width = value;
                OnPropertyChanged(nameof(Width));
            }
        }

        public double Height
        {
            get { return height; }
            set
            {
                if (height == (value)) return;
                height = value;
                OnPropertyChanged(nameof(Height));
            }
        }

        public double MinWidth
        {
            get { return minWidth; }
            set
            {
                // No clamping or ordering is enforced between the minimum and current sizes in
                // these setters.
                if (minWidth == (value)) return;
                minWidth = value;
                OnPropertyChanged(nameof(MinWidth));
            }
        }

        public double MinHeight
        {
            get { return minHeight; }
            set
            {
                if (minHeight == (value)) return;
                minHeight = value;
                OnPropertyChanged(nameof(MinHeight));
            }
        }

        public double BorderWidth
        {
            get { return borderWidth; }
            set
            {
                // The border sizes are stored and reported like the other geometry values, with no
                // hook and no range check.
                if (borderWidth == (value)) return;
                borderWidth = value;
                OnPropertyChanged(nameof(BorderWidth));
            }
        }

        public double BorderHeight
        {
            get { return borderHeight; }
            set
            {
                if (borderHeight == (value)) return;
                borderHeight = value;
                OnPropertyChanged(nameof(BorderHeight));
            }
        }

        // Manage layout for the main plot and sidebar
        public GridLength LogHeight
        {
            get { return logHeight; }
            set
            {
                // GridLength equality compares both the unit type and the number, so 200 pixels
                // and 200* differ and trigger the hook, while two Auto lengths compare equal.
                if (logHeight == (value)) return;
                logHeight = value;
                // The log height hook runs before the notification, so anything it derives from
                // the new height is set before bindings read LogHeight.
                OnLogHeightChanged();
                OnPropertyChanged(nameof(LogHeight));
            }
        }

        public GridLength StructuresListWidth
        {
            get { return structuresListWidth; }
            set
            {
                // The same GridLength rule applies: a change of unit alone, such as pixels to
                // star, counts as a change.
                if (structuresListWidth == (value)) return;
                structuresListWidth = value;
                OnStructuresListWidthChanged();
                OnPropertyChanged(nameof(StructuresListWidth));
            }
        }

        public Size MiddleViewSize
        {
            get { return middleViewSize; }
            set
            {
                // Size.Equals compares Width and Height; an empty Size equals only another empty
                // Size.
                if (Size.Equals(middleViewSize, value)) return;
                middleViewSize = value;
                OnPropertyChanged(nameof(MiddleViewSize));
            }
        }

        /// <summary>
        /// Private, yet it still raises PropertyChanged through the same helper, so listeners on
        /// this object can observe it. The double guard has no range check.
        /// </summary>
        private double LogRelativeHeight
        {
            get { return logRelativeHeight; }
            set
            {
                if (logRelativeHeight == (value)) return;
                logRelativeHeight = value;
                OnPropertyChanged(nameof(LogRelativeHeight));
            }
        }

        public WindowState WindowState
        {
            get { return windowState; }
            set
            {
                // WindowState is an enum, so the comparison is by value; the hook sees the new
                // state before bindings are told.
                if (windowState == (value)) return;
                windowState = value;
                OnWindowStateChanged();
                OnPropertyChanged(nameof(WindowState));
            }
        }

        public bool IconView
        {
            get { return iconView; }
            set
            {
                // IconView has no hook, so changing it only notifies bindings.
                if (iconView == (value)) return;
                iconView = value;
                OnPropertyChanged(nameof(IconView));
            }
        }

        public bool SidebarVisible
        {
            get { return sidebarVisible; }
            set
            {
                // The panel visibility flags from here on each call their own hook between storing
                // and notifying, but only when the value actually flips.
                if (sidebarVisible == (value)) return;
                sidebarVisible = value;
                OnSidebarVisibleChanged();
                OnPropertyChanged(nameof(SidebarVisible));
            }
        }

        public bool InspectorVisible
        {
            get { return inspectorVisible; }
            set
            {
                if (inspectorVisible == (value)) return;
                inspectorVisible = value;
                OnInspectorVisibleChanged();
                OnPropertyChanged(nameof(InspectorVisible));
            }
        }

        public bool LogVisible
        {
            get { return logVisible; }
            set
            {
                // The log panel flag follows the sidebar pattern; re-setting the same value skips
                // both the hook and the notification.
                if (logVisible == (value)) return;
                logVisible = value;
                OnLogVisibleChanged();
                OnPropertyChanged(nameof(LogVisible));
            }
        }

        public bool GridVisible
        {
            get { return gridVisible; }
            set
            {
                // The overlay flags for grid, ruler, legend and scale bar each have their own
                // hook, run in the same order.
                if (gridVisible == (value)) return;
                gridVisible = value;
                OnGridVisibleChanged();
                OnPropertyChanged(nameof(GridVisible));
            }
        }

        public bool RulerVisible
        {
            get { return rulerVisible; }
            set
            {
                if (rulerVisible == (value)) return;
                rulerVisible = value;
                OnRulerVisibleChanged();
                OnPropertyChanged(nameof(RulerVisible));
            }
        }

        public bool LegendVisible
        {
            get { return legendVisible; }
            set
            {
                if (legendVisible == (value)) return;
                legendVisible = value;
                OnLegendVisibleChanged();
                OnPropertyChanged(nameof(LegendVisible));
            }
        }

        public bool ScaleBarVisible
        {
            get { return scaleBarVisible; }
            set
            {
                // Same guard-then-hook order as the other overlay flags.
                if (scaleBarVisible == (value)) return;
                scaleBarVisible = value;
                OnScaleBarVisibleChanged();
                OnPropertyChanged(nameof(ScaleBarVisible));
            }
        }

        public bool ToolstripVisible
        {
            get { return toolstripVisible; }
            set
            {
                if (toolstripVisible == (value)) return;
                // The field is stored before the tool strip is updated. If GraphView or its
                // ToolStrip is null, the next line throws after the field has already changed and
                // before any notification is raised.
                toolstripVisible = value;
                // The graph view's tool strip shows by its own flag.
                GraphView.ToolStrip.ShowToolstrip = value;
                OnPropertyChanged(nameof(ToolstripVisible));
            }
        }

        public bool UtilitiesVisible
        {
            get { return utilitiesVisible; }
            set
            {
                // Utilities visibility has no hook, unlike most of the other panel flags.
                if (utilitiesVisible == (value)) return;
                utilitiesVisible = value;
                OnPropertyChanged(nameof(UtilitiesVisible));
            }
        }

        public bool UseVerticalLayout
        {
            get { return useVerticalLayout; }
            set
            {
                if (useVerticalLayout == (value)) return;
                useVerticalLayout = value;
                // The layout orientation hook runs only on a real flip between vertical and
                // horizontal.
                OnUseVerticalLayoutChanged();
                OnPropertyChanged(nameof(UseVerticalLayout));
            }
        }

        public string LogSearchText
        {
            get { return logSearchText; }
            set
            {
                // This setter has no equality guard, so every assignment, even of the same text,
                // calls the search hook and raises a notification.
                logSearchText = value;
                OnLogSearchTextChanged();
                OnPropertyChanged(nameof(LogSearchText));
            }
        }

        // Manage inspector layout
        public int SelectedInspectorTabIndex
        {
            // The index is derived in priority order: info gives 0, structure gives 1, extras
            // gives 2. When more than one flag is true, the lowest index wins; for example, info
            // and extras both true reads as 0. When none is true it also reads 0.
            get
            {
                if (InfoInspectorVisible) { return 0; }
                else if (StructureInspectorVisible) { return 1; }
                else if (ExtrasInspectorVisible) { return 2; }
                else return 0;
            }
            set
            {
                // Compares with the derived index, not a field. With no flag set the index already
                // reads 0, so assigning 0 returns here and leaves the info inspector hidden.
                if (SelectedInspectorTabIndex == value)
                    return;
                // Each index only sets its own flag true and clears no other flag here. A value
                // outside 0 to 2 sets no flag, but if it differs from the current index the
                // notification below is still raised, and the getter keeps returning the old
                // index.
                if (value == 0)
                {
                    InfoInspectorVisible = true;
                }
                else if (value == 1)
                {
                    StructureInspectorVisible = true;
                }
                else if (value == 2)
                {
                    ExtrasInspectorVisible = true;
                }
                // The flag setters above have already raised this notification once, so a change
                // made through the index is reported twice.
                OnPropertyChanged(nameof(SelectedInspectorTabIndex));
            }
        }

        public bool InfoInspectorVisible
        {
            get
            {
                return infoInspectorVisible;
            }
            set
            {
                // The info, structure and extras flags are the ones that feed
                // SelectedInspectorTabIndex, so their setters also notify that index.
                if (infoInspectorVisible == value) return;
                infoInspectorVisible = value;
                // The index notification comes before the hook and the flag's own notification, so
                // a bound tab control re-reads the index first.
                OnPropertyChanged(nameof(SelectedInspectorTabIndex));
                OnInfoInspectorVisibleChanged();
                OnPropertyChanged(nameof(InfoInspectorVisible));
            }
        }

        public bool StructureInspectorVisible
        {
            get
            {
                return structureInspectorVisible;
            }
            set
            {
                if (structureInspectorVisible == value) return;
                structureInspectorVisible = value;
                // Same order as the info flag: index notification, then hook, then the flag's own
                // notification.
                OnPropertyChanged(nameof(SelectedInspectorTabIndex));
                OnStructureInspectorVisibleChanged();
                OnPropertyChanged(nameof(StructureInspectorVisible));
            }
        }

        public bool AtomsInspectorVisible
        {
            get
            {
                return atomsInspectorVisible;
            }
            set
            {
                // The atoms, bonds, volume, planes, model, render and selection flags do not take
                // part in the tab index and raise only their own notification after their hook.
                if (atomsInspectorVisible == value) return;
                atomsInspectorVisible = value;
                OnAtomsInspectorVisibleChanged();
                OnPropertyChanged(nameof(AtomsInspectorVisible));
            }
        }

        public bool BondsInspectorVisible
        {
            get
            {
                return bondsInspectorVisible;
            }
            set
            {
                if (bondsInspectorVisible == value) return;
                bondsInspectorVisible = value;
                OnBondsInspectorVisibleChanged();
                OnPropertyChanged(nameof(BondsInspectorVisible));
            }
        }

        public bool VolumeInspectorVisible
        {
            get
            {
                return volumeInspectorVisible;
            }
            set
            {
                if (volumeInspectorVisible == value) return;
                volumeInspectorVisible = value;
                OnVolumeInspectorVisibleChanged();
                OnPropertyChanged(nameof(VolumeInspectorVisible));
            }
        }

        public bool PlanesInspectorVisible
        {
            get
            {
                return planesInspectorVisible;
            }
            set
            {
                if (planesInspectorVisible == value) return;
                planesInspectorVisible = value;
                OnPlanesInspectorVisibleChanged();
                OnPropertyChanged(nameof(PlanesInspectorVisible));
            }
        }

        public bool ExtrasInspectorVisible
        {
            get
            {
                return extrasInspectorVisible;
            }
            set
            {
                if (extrasInspectorVisible == value) return;
                extrasInspectorVisible = value;
                // Extras is the third flag that feeds the index, read only after info and
                // structure are both false.
                OnPropertyChanged(nameof(SelectedInspectorTabIndex));
                OnExtrasInspectorVisibleChanged();
                OnPropertyChanged(nameof(ExtrasInspectorVisible));
            }
        }

        public bool ModelInspectorVisible
        {
            get
            {
                return modelInspectorVisible;
            }
            set
            {
                if (modelInspectorVisible == value) return;
                modelInspectorVisible = value;
                OnModelInspectorVisibleChanged();
                OnPropertyChanged(nameof(ModelInspectorVisible));
            }
        }

        public bool RenderInspectorVisible
        {
            get
            {
                return renderInspectorVisible;
            }
            set
            {
                if (renderInspectorVisible == value) return;
                renderInspectorVisible = value;
                OnRenderInspectorVisibleChanged();
                OnPropertyChanged(nameof(RenderInspectorVisible));
            }
        }

        public bool SelectionInspectorVisible
        {
            get
            {
                return selectionInspectorVisible;
            }
            set
            {
                if (selectionInspectorVisible == value) return;
                selectionInspectorVisible = value;
                OnSelectionInspectorVisibleChanged();
                OnPropertyChanged(nameof(SelectionInspectorVisible));
            }
        }

        public bool CacheSidebarVisible
        {
            get { return cacheSidebarVisible; }
            set
            {
                // The two cache flags have no hooks; they store and notify only.
                if (cacheSidebarVisible == (value)) return;
                cacheSidebarVisible = value;
                OnPropertyChanged(nameof(CacheSidebarVisible));
            }
        }

        public bool CacheInspectorVisible
        {
            get { return cacheInspectorVisible; }
            set
            {
                if (cacheInspectorVisible == (value)) return;
                cacheInspectorVisible = value;
                OnPropertyChanged(nameof(CacheInspectorVisible));
            }
        }

        public bool KeywordsVisible
        {
            get { return keywordsVisible; }
            private set
            {
                // The setter is private, so keyword visibility can only be changed from inside
                // this class.
                if (keywordsVisible == (value)) return;
                keywordsVisible = value;
                OnPropertyChanged(nameof(KeywordsVisible));
            }
        }

        public object SelectionInspector
        {
            get { return selectionInspector; }
            private set
            {
                // Typed as object, so any inspector content can be assigned. Equality uses
                // object.Equals, which is reference equality unless the assigned type overrides
                // Equals.
                if (object.Equals(selectionInspector, value)) return;
                selectionInspector = value;
                OnPropertyChanged(nameof(SelectionInspector));
            }
        }

        public ICommand CloseSelectionInspectorCommand
        {
            get { return closeSelectionInspectorCommand; }
            private set
            {
                // Private like the menu commands, so bindings see a replacement only when this
                // class assigns a different command.
                if (object.Equals(closeSelectionInspectorCommand, value)) return;
                closeSelectionInspectorCommand = value;
                OnPropertyChanged(nameof(CloseSelectionInspectorCommand));
            }
        }

        public bool AutoRotate
        {
            get { return autoRotate; }
            set
            {
                // AutoRotate has no hook; setting it only notifies bindings.
                if (autoRotate == (value)) return;
                autoRotate = value;
                OnPropertyChanged(nameof(AutoRotate));
            }
        }

        public bool ShowSpinPopup
        {
            get { return showSpinPopup; }
            set
            {
                // Same bool guard as AutoRotate, with no hook.
                if (showSpinPopup == (value)) return;
                showSpinPopup = value;
                OnPropertyChanged(nameof(ShowSpinPopup));
            }
        }


        // Only one disclosure group should be visible at a time
        public static bool AutoCloseDisclosureGroups { get; set; }

        public VMDepthFading VMDepthFading
        {
            get { return depthFadingVM; }
            private set
            {
                // The child view model properties from here on share one pattern: a private
                // setter, an object.Equals guard, then a notification, so bindings see a new
                // instance only when a different object is assigned.
                if (object.Equals(depthFadingVM, value)) return;
                depthFadingVM = value;
                OnPropertyChanged(nameof(VMDepthFading));
            }
        }

        public VMBackground VMBackground
        {
            get { return backgroundVM; }
            private set
            {
                if (object.Equals(backgroundVM, value)) return;
                backgroundVM = value;
                OnPropertyChanged(nameof(VMBackground));
            }
        }

        public VMSelection VMSelection
        {
            get { return selectionVM; }
            private set
            {
                if (object.Equals(selectionVM, value)) return;
                selectionVM = value;
                OnPropertyChanged(nameof(VMSelection));
            }
        }

        public VMLighting VMLighting
        {
            get { return lightingVM; }
            private set
            {
                // Same child view model pattern; assigning null over a non-null value counts as a
                // change and is reported.
                if (object.Equals(lightingVM, value)) return;
                lightingVM = value;
                OnPropertyChanged(nameof(VMLighting));
            }
        }

        public VMReflectance VMReflectance
        {
            get { return reflectanceVM; }
            private set
            {
                if (object.Equals(reflectanceVM, value)) return;
                reflectanceVM = value;
                OnPropertyChanged(nameof(VMReflectance));
            }
        }

        public VMPerspective VMPerspective
        {
            get { return perspectiveVM; }
            private set
            {
                if (object.Equals(perspectiveVM, value)) return;
                perspectiveVM = value;
                OnPropertyChanged(nameof(VMPerspective));
            }
        }

        public VMStereo VMStereo
        {
            get { return stereoVM; }
            private set
            {
                if (object.Equals(stereoVM, value)) return;
                stereoVM = value;
                OnPropertyChanged(nameof(VMStereo));
            }
        }

        public VMAxes VMAxes
        {
            get { return axesVM; }
            private set
            {
                if (object.Equals(axesVM, value)) return;
                axesVM = value;
                OnPropertyChanged(nameof(VMAxes));
            }
        }

        public VMSurface VMSurface
        {
            get { return surfaceVM; }
            private set
            {
                if (object.Equals(surfaceVM, value)) return;
                surfaceVM = value;
                OnPropertyChanged(nameof(VMSurface));
            }
        }

        public VMLabels VMLabels
        {
            get { return labelsVM; }
            private set
            {
                // Labels, unit cell, radii and the other panels below are swapped in the same way;
                // none of them runs a hook.
                if (object.Equals(labelsVM, value)) return;
                labelsVM = value;
                OnPropertyChanged(nameof(VMLabels));
            }
        }

        public VMUnitCell VMUnitCell
        {
            get { return unitCellVM; }
            private set
            {
                if (object.Equals(unitCellVM, value)) return;
                unitCellVM = value;
                OnPropertyChanged(nameof(VMUnitCell));
            }
        }

        public VMRadii VMRadii
        {
            get { return radiiVM; }
            private set
            {
                if (object.Equals(radiiVM, value)) return;
                radiiVM = value;
                OnPropertyChanged(nameof(VMRadii));
            }
        }

        public VMPolyhedral VMPolyhedral
        {
            get { return polyhedralVM; }
            private set
            {
                if (object.Equals(polyhedralVM, value)) return;
                polyhedralVM = value;
                OnPropertyChanged(nameof(VMPolyhedral));
            }
        }

        public VMLatticePlanes VMLatticePlanes
        {
            get { return latticePlanesVM; }
            private set
            {
                if (object.Equals(latticePlanesVM, value)) return;
                latticePlanesVM = value;
                OnPropertyChanged(nameof(VMLatticePlanes));
            }
        }

        public VMVolumetricData VMVolumetricData
        {
            get { return volumetricDataVM; }
            private set
            {
                if (object.Equals(volumetricDataVM, value)) return;
                volumetricDataVM = value;
                OnPropertyChanged(nameof(VMVolumetricData));
            }
        }

        public VMLine VMLine
        {
            get { return lineVM; }
            private set
            {
                if (object.Equals(lineVM, value)) return;
                lineVM = value;
                OnPropertyChanged(nameof(VMLine));
            }
        }

        public VMRange VMRange
        {
            get { return rangeVM; }
            private set
            {
                if (object.Equals(rangeVM, value)) return;
                rangeVM = value;
                OnPropertyChanged(nameof(VMRange));
            }
        }

        /// <summary>
        /// Declared as the base inspector panel type, so any panel derived from it can be assigned
        /// here.
        /// </summary>
        public VMInspectorPanelBase VMViewDirection
        {
            get { return viewDirectionVM; }
            private set
            {
                if (object.Equals(viewDirectionVM, value)) return;
                viewDirectionVM = value;
                OnPropertyChanged(nameof(VMViewDirection));
            }
        }

        public VMRotator VMRotator
        {
            get { return rotatorVM; }
            private set
            {
                if (object.Equals(rotatorVM, value)) return;
                rotatorVM = value;
                OnPropertyChanged(nameof(VMRotator));
            }
        }

        public VMCluster VMCluster
        {
            get { return clusterVM; }
            private set
            {
                // Same guard and notify pattern as the other child view models.
                if (object.Equals(clusterVM, value)) return;
                clusterVM = value;
                OnPropertyChanged(nameof(VMCluster));
            }
        }

        public VMSpin VMSpin
        {
            get { return spinVM; }
            private set
            {
                if (object.Equals(spinVM, value)) return;
                spinVM = value;
                OnPropertyChanged(nameof(VMSpin));
            }
        }

        public VMAnnotation VMAnnotation
        {
            get { return annotationVM; }
            private set
            {
                // The last child view model, replaced and reported like the rest.
                if (object.Equals(annotationVM, value)) return;
                annotationVM = value;
                OnPropertyChanged(nameof(VMAnnotation));
            }
        }

        /// <summary>
        /// Null when there is no primary selection; otherwise the selection's structure, which may
        /// itself be null.
        /// </summary>
        private CMStructure CurrentStructure => PrimarySelection != null ? PrimarySelection.Structure : null;
        /// <summary>
        /// The as cast gives null when the selected structure is not a CMCrystal, so callers get
        /// null both for no selection and for a non-crystal structure.
        /// </summary>
        private CMCrystal CurrentCrystal => PrimarySelection != null ? PrimarySelection.Structure as CMCrystal : null;
        /// <summary>
        /// Reads the engine's shared Instance on every access instead of holding it in a field.
        /// </summary>
        private CMPreviewGraphicsEngine PreviewGraphicsEngine => CMPreviewGraphicsEngine.Instance;
    }
}
