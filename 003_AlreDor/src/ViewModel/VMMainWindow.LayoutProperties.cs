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
            // The setter is private, so only this class can replace the command, and a replacement
            // notifies the menu bindings. object.Equals uses reference equality unless the command
            // type overrides Equals.
            get { return cgk; }
            private set
            {
                // A guard against equal values stops redundant notifications and keeps two-way
                // bindings from feeding back.
                if (object.Equals(cgk, value)) return;
                cgk = value;
                OnPropertyChanged(nameof(MinimizeCommand));
            }
        }

        public ICommand TileWindowsCommand
        {
            get { return cgl; }
            private set
            {
                if (object.Equals(cgl, value)) return;
                cgl = value;
                OnPropertyChanged(nameof(TileWindowsCommand));
            }
        }

        public ICommand StackWindowsCommand
        {
            get { return cgm; }
            private set
            {
                if (object.Equals(cgm, value)) return;
                cgm = value;
                OnPropertyChanged(nameof(StackWindowsCommand));
            }
        }

        public ICommand PlotSizeCommand
        {
            get { return cgn; }
            private set
            {
                if (object.Equals(cgn, value)) return;
                cgn = value;
                OnPropertyChanged(nameof(PlotSizeCommand));
            }
        }

        public ICommand ViewAlongBondCommand
        {
            get { return cgo; }
            private set
            {
                if (object.Equals(cgo, value)) return;
                cgo = value;
                OnPropertyChanged(nameof(ViewAlongBondCommand));
            }
        }

        public ICommand MakeBondVerticalCommand
        {
            get { return cgp; }
            private set
            {
                if (object.Equals(cgp, value)) return;
                cgp = value;
                OnPropertyChanged(nameof(MakeBondVerticalCommand));
            }
        }

        public ICommand ViewAlongAtomsCommand
        {
            get { return cgq; }
            private set
            {
                if (object.Equals(cgq, value)) return;
                cgq = value;
                OnPropertyChanged(nameof(ViewAlongAtomsCommand));
            }
        }

        public ICommand MakeAtomsVerticalCommand
        {
            get { return cgr; }
            private set
            {
                if (object.Equals(cgr, value)) return;
                cgr = value;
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
            get { return cgs; }
            set
            {
                // A bool guard means that only a real flip of the saved state reaches the
                // bindings.
                if (cgs == (value)) return;
                cgs = value;
                OnPropertyChanged(nameof(Saved));
            }
        }

        public bool SaveAs
        {
            get { return cgt; }
            set
            {
                if (cgt == (value)) return;
                cgt = value;
                OnPropertyChanged(nameof(SaveAs));
            }
        }

        public string DocumentName
        {
            get { return cgu; }
            set
            {
                // An ordinal comparison makes a change in case alone count as a new value. Two
                // nulls compare equal, so clearing an already null name stays silent.
                if (string.Equals(cgu, value, StringComparison.Ordinal)) return;
                cgu = value;
                OnPropertyChanged(nameof(DocumentName));
            }
        }

        public string DocumentTitle
        {
            get { return cgv; }
            set
            {
                if (string.Equals(cgv, value, StringComparison.Ordinal)) return;
                cgv = value;
                OnPropertyChanged(nameof(DocumentTitle));
            }
        }

        public string DocumentPath
        {
            get { return cgw; }
            set
            {
                if (string.Equals(cgw, value, StringComparison.Ordinal)) return;
                cgw = value;
                // The hook runs before the notification, so the hook sees the new path first. Any
                // properties it changes notify ahead of DocumentPath.
                OnDocumentPathChanged();
                OnPropertyChanged(nameof(DocumentPath));
            }
        }

        // Window state
        public double Left
        {
            get { return cgx; }
            set
            {
                // Double equality treats NaN as unequal to itself. Assigning NaN again therefore
                // always re-notifies, while 0.0 and -0.0 count as the same value.
                if (cgx == (value)) return;
                cgx = value;
                OnPropertyChanged(nameof(Left));
            }
        }

        public double Top
        {
            get { return cgy; }
            set
            {
                if (cgy == (value)) return;
                cgy = value;
                OnPropertyChanged(nameof(Top));
            }
        }

        public double Width
        {
            get { return cgz; }
            set
            {
                if (cgz == (value)) return;
                cgz = value;
                OnPropertyChanged(nameof(Width));
            }
        }

        public double Height
        {
            get { return cha; }
            set
            {
                if (cha == (value)) return;
                cha = value;
                OnPropertyChanged(nameof(Height));
            }
        }

        public double MinWidth
        {
            get { return chb; }
            set
            {
                if (chb == (value)) return;
                chb = value;
                OnPropertyChanged(nameof(MinWidth));
            }
        }

        public double MinHeight
        {
            get { return chc; }
            set
            {
                if (chc == (value)) return;
                chc = value;
                OnPropertyChanged(nameof(MinHeight));
            }
        }

        public double BorderWidth
        {
            get { return chd; }
            set
            {
                if (chd == (value)) return;
                chd = value;
                OnPropertyChanged(nameof(BorderWidth));
            }
        }

        public double BorderHeight
        {
            get { return che; }
            set
            {
                if (che == (value)) return;
                che = value;
                OnPropertyChanged(nameof(BorderHeight));
            }
        }

        // Manage layout for the main plot and sidebar
        public GridLength LogHeight
        {
            get { return chf; }
            set
            {
                // The GridLength equality operator compares both the value and the unit type. Star
                // 1 and Pixel 1 are different values and will notify.
                if (chf == (value)) return;
                chf = value;
                // The layout hook runs before bindings hear of the new height, so anything it
                // updates is already consistent.
                OnLogHeightChanged();
                OnPropertyChanged(nameof(LogHeight));
            }
        }

        public GridLength StructuresListWidth
        {
            get { return chg; }
            set
            {
                if (chg == (value)) return;
                chg = value;
                OnStructuresListWidthChanged();
                OnPropertyChanged(nameof(StructuresListWidth));
            }
        }

        public Size MiddleViewSize
        {
            get { return chh; }
            set
            {
                // The static Size.Equals compares width and height, so a new Size with the same
                // dimensions is ignored.
                if (Size.Equals(chh, value)) return;
                chh = value;
                OnPropertyChanged(nameof(MiddleViewSize));
            }
        }

        /// <summary>
        /// This is private, yet it still notifies, so bindings that reach it outside normal member
        /// access still refresh.
        /// </summary>
        private double LogRelativeHeight
        {
            get { return chi; }
            set
            {
                if (chi == (value)) return;
                chi = value;
                OnPropertyChanged(nameof(LogRelativeHeight));
            }
        }

        public WindowState WindowState
        {
            get { return chj; }
            set
            {
                // WindowState is an enum, so the comparison is by value. The hook runs for real
                // state changes only.
                if (chj == (value)) return;
                chj = value;
                OnWindowStateChanged();
                OnPropertyChanged(nameof(WindowState));
            }
        }

        public bool IconView
        {
            get { return chk; }
            set
            {
                if (chk == (value)) return;
                chk = value;
                OnPropertyChanged(nameof(IconView));
            }
        }

        public bool SidebarVisible
        {
            get { return chl; }
            set
            {
                if (chl == (value)) return;
                chl = value;
                // The side hook runs only when the value actually flips, so setting the same
                // visibility twice does nothing.
                OnSidebarVisibleChanged();
                OnPropertyChanged(nameof(SidebarVisible));
            }
        }

        public bool InspectorVisible
        {
            get { return chm; }
            set
            {
                if (chm == (value)) return;
                chm = value;
                OnInspectorVisibleChanged();
                OnPropertyChanged(nameof(InspectorVisible));
            }
        }

        public bool LogVisible
        {
            get { return chn; }
            set
            {
                if (chn == (value)) return;
                chn = value;
                OnLogVisibleChanged();
                OnPropertyChanged(nameof(LogVisible));
            }
        }

        public bool GridVisible
        {
            get { return cho; }
            set
            {
                if (cho == (value)) return;
                cho = value;
                OnGridVisibleChanged();
                OnPropertyChanged(nameof(GridVisible));
            }
        }

        public bool RulerVisible
        {
            get { return chp; }
            set
            {
                if (chp == (value)) return;
                chp = value;
                OnRulerVisibleChanged();
                OnPropertyChanged(nameof(RulerVisible));
            }
        }

        public bool LegendVisible
        {
            get { return chq; }
            set
            {
                if (chq == (value)) return;
                chq = value;
                OnLegendVisibleChanged();
                OnPropertyChanged(nameof(LegendVisible));
            }
        }

        public bool ScaleBarVisible
        {
            get { return chr; }
            set
            {
                if (chr == (value)) return;
                chr = value;
                OnScaleBarVisibleChanged();
                OnPropertyChanged(nameof(ScaleBarVisible));
            }
        }

        public bool ToolstripVisible
        {
            get { return chs; }
            set
            {
                if (chs == (value)) return;
                chs = value;
                // The graph view's tool strip shows by its own flag.
                GraphView.ToolStrip.ShowToolstrip = value;
                OnPropertyChanged(nameof(ToolstripVisible));
            }
        }

        public bool UtilitiesVisible
        {
            get { return cht; }
            set
            {
                if (cht == (value)) return;
                cht = value;
                OnPropertyChanged(nameof(UtilitiesVisible));
            }
        }

        public bool UseVerticalLayout
        {
            get { return chu; }
            set
            {
                if (chu == (value)) return;
                chu = value;
                OnUseVerticalLayoutChanged();
                OnPropertyChanged(nameof(UseVerticalLayout));
            }
        }

        public string LogSearchText
        {
            get { return chv; }
            set
            {
                // There is no equality guard here. Assigning the same text again still runs the
                // search hook and raises a notification.
                chv = value;
                OnLogSearchTextChanged();
                OnPropertyChanged(nameof(LogSearchText));
            }
        }

        // Manage inspector layout
        public int SelectedInspectorTabIndex
        {
            get
            {
                // The checks run in priority order, so if Info and Extras are both visible the
                // index is 0. When none of the three is visible the index also falls back to 0,
                // the same as the Info tab.
                if (InfoInspectorVisible) { return 0; }
                else if (StructureInspectorVisible) { return 1; }
                else if (ExtrasInspectorVisible) { return 2; }
                else return 0;
            }
            set
            {
                // Reading the getter here compares against the first visible tab in the order
                // Info, Structure, Extras, so a value equal to that tab does nothing.
                if (SelectedInspectorTabIndex == value)
                    return;
                // This setter only sets the chosen flag to true and never clears the others. A
                // value other than 0, 1 or 2 changes no flag but still raises the notification
                // below.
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
                OnPropertyChanged(nameof(SelectedInspectorTabIndex));
            }
        }

        public bool InfoInspectorVisible
        {
            get
            {
                return chw;
            }
            set
            {
                // This guard keeps the derived tab-index notification from firing when the flag is
                // already at the target value.
                if (chw == value) return;
                chw = value;
                // The tab index is derived from this flag, so bindings to it must be told as well.
                // It is raised before the hook so the index is current when the hook runs.
                OnPropertyChanged(nameof(SelectedInspectorTabIndex));
                OnInfoInspectorVisibleChanged();
                OnPropertyChanged(nameof(InfoInspectorVisible));
            }
        }

        public bool StructureInspectorVisible
        {
            get
            {
                return chx;
            }
            set
            {
                if (chx == value) return;
                chx = value;
                // The tab index is derived from this flag too; see the note on
                // InfoInspectorVisible.
                OnPropertyChanged(nameof(SelectedInspectorTabIndex));
                OnStructureInspectorVisibleChanged();
                OnPropertyChanged(nameof(StructureInspectorVisible));
            }
        }

        public bool AtomsInspectorVisible
        {
            get
            {
                return chy;
            }
            set
            {
                if (chy == value) return;
                chy = value;
                // This flag does not take part in SelectedInspectorTabIndex, so only its own name
                // is raised. The same holds for the other inspector flags that are not Info,
                // Structure or Extras.
                OnAtomsInspectorVisibleChanged();
                OnPropertyChanged(nameof(AtomsInspectorVisible));
            }
        }

        public bool BondsInspectorVisible
        {
            get
            {
                return chz;
            }
            set
            {
                if (chz == value) return;
                chz = value;
                OnBondsInspectorVisibleChanged();
                OnPropertyChanged(nameof(BondsInspectorVisible));
            }
        }

        public bool VolumeInspectorVisible
        {
            get
            {
                return cia;
            }
            set
            {
                if (cia == value) return;
                cia = value;
                OnVolumeInspectorVisibleChanged();
                OnPropertyChanged(nameof(VolumeInspectorVisible));
            }
        }

        public bool PlanesInspectorVisible
        {
            get
            {
                return cib;
            }
            set
            {
                if (cib == value) return;
                cib = value;
                OnPlanesInspectorVisibleChanged();
                OnPropertyChanged(nameof(PlanesInspectorVisible));
            }
        }

        public bool ExtrasInspectorVisible
        {
            get
            {
                return cic;
            }
            set
            {
                if (cic == value) return;
                cic = value;
                // Extras is the third input to the tab index, so its change must also refresh
                // SelectedInspectorTabIndex.
                OnPropertyChanged(nameof(SelectedInspectorTabIndex));
                OnExtrasInspectorVisibleChanged();
                OnPropertyChanged(nameof(ExtrasInspectorVisible));
            }
        }

        public bool ModelInspectorVisible
        {
            get
            {
                return cid;
            }
            set
            {
                if (cid == value) return;
                cid = value;
                OnModelInspectorVisibleChanged();
                OnPropertyChanged(nameof(ModelInspectorVisible));
            }
        }

        public bool RenderInspectorVisible
        {
            get
            {
                return cie;
            }
            set
            {
                if (cie == value) return;
                cie = value;
                OnRenderInspectorVisibleChanged();
                OnPropertyChanged(nameof(RenderInspectorVisible));
            }
        }

        public bool SelectionInspectorVisible
        {
            get
            {
                return cif;
            }
            set
            {
                if (cif == value) return;
                cif = value;
                OnSelectionInspectorVisibleChanged();
                OnPropertyChanged(nameof(SelectionInspectorVisible));
            }
        }

        public bool CacheSidebarVisible
        {
            get { return cig; }
            set
            {
                if (cig == (value)) return;
                cig = value;
                OnPropertyChanged(nameof(CacheSidebarVisible));
            }
        }

        public bool CacheInspectorVisible
        {
            get { return cih; }
            set
            {
                if (cih == (value)) return;
                cih = value;
                OnPropertyChanged(nameof(CacheInspectorVisible));
            }
        }

        /// <summary>
        /// The setter is private, so the view can read this but only the class itself changes it.
        /// </summary>
        public bool KeywordsVisible
        {
            get { return cii; }
            private set
            {
                if (cii == (value)) return;
                cii = value;
                OnPropertyChanged(nameof(KeywordsVisible));
            }
        }

        public object SelectionInspector
        {
            get { return cij; }
            private set
            {
                // The value is held as object, so equality follows the runtime type's Equals. The
                // default for a type that does not override it is reference identity.
                if (object.Equals(cij, value)) return;
                cij = value;
                OnPropertyChanged(nameof(SelectionInspector));
            }
        }

        /// <summary>
        /// The setter is private, so the close action can be swapped only from inside this class.
        /// </summary>
        public ICommand CloseSelectionInspectorCommand
        {
            get { return cik; }
            private set
            {
                if (object.Equals(cik, value)) return;
                cik = value;
                OnPropertyChanged(nameof(CloseSelectionInspectorCommand));
            }
        }

        public bool AutoRotate
        {
            get { return cil; }
            set
            {
                if (cil == (value)) return;
                cil = value;
                OnPropertyChanged(nameof(AutoRotate));
            }
        }

        public bool ShowSpinPopup
        {
            get { return cim; }
            set
            {
                if (cim == (value)) return;
                cim = value;
                OnPropertyChanged(nameof(ShowSpinPopup));
            }
        }


        // Only one disclosure group should be visible at a time
        public static bool AutoCloseDisclosureGroups { get; set; }

        /// <summary>
        /// The setter is private, so each settings panel model can be replaced only within this
        /// class, and a replacement rebinds its panel through the notification.
        /// </summary>
        public VMDepthFading VMDepthFading
        {
            get { return cin; }
            private set
            {
                if (object.Equals(cin, value)) return;
                cin = value;
                OnPropertyChanged(nameof(VMDepthFading));
            }
        }

        public VMBackground VMBackground
        {
            get { return cio; }
            private set
            {
                if (object.Equals(cio, value)) return;
                cio = value;
                OnPropertyChanged(nameof(VMBackground));
            }
        }

        public VMSelection VMSelection
        {
            get { return cip; }
            private set
            {
                if (object.Equals(cip, value)) return;
                cip = value;
                OnPropertyChanged(nameof(VMSelection));
            }
        }

        public VMLighting VMLighting
        {
            get { return ciq; }
            private set
            {
                if (object.Equals(ciq, value)) return;
                ciq = value;
                OnPropertyChanged(nameof(VMLighting));
            }
        }

        public VMReflectance VMReflectance
        {
            get { return cir; }
            private set
            {
                if (object.Equals(cir, value)) return;
                cir = value;
                OnPropertyChanged(nameof(VMReflectance));
            }
        }

        public VMPerspective VMPerspective
        {
            get { return cis; }
            private set
            {
                if (object.Equals(cis, value)) return;
                cis = value;
                OnPropertyChanged(nameof(VMPerspective));
            }
        }

        public VMStereo VMStereo
        {
            get { return cit; }
            private set
            {
                if (object.Equals(cit, value)) return;
                cit = value;
                OnPropertyChanged(nameof(VMStereo));
            }
        }

        public VMAxes VMAxes
        {
            get { return ciu; }
            private set
            {
                if (object.Equals(ciu, value)) return;
                ciu = value;
                OnPropertyChanged(nameof(VMAxes));
            }
        }

        public VMSurface VMSurface
        {
            get { return civ; }
            private set
            {
                if (object.Equals(civ, value)) return;
                civ = value;
                OnPropertyChanged(nameof(VMSurface));
            }
        }

        public VMLabels VMLabels
        {
            get { return ciw; }
            private set
            {
                if (object.Equals(ciw, value)) return;
                ciw = value;
                OnPropertyChanged(nameof(VMLabels));
            }
        }

        public VMUnitCell VMUnitCell
        {
            get { return cix; }
            private set
            {
                if (object.Equals(cix, value)) return;
                cix = value;
                OnPropertyChanged(nameof(VMUnitCell));
            }
        }

        public VMRadii VMRadii
        {
            get { return ciy; }
            private set
            {
                if (object.Equals(ciy, value)) return;
                ciy = value;
                OnPropertyChanged(nameof(VMRadii));
            }
        }

        public VMPolyhedral VMPolyhedral
        {
            get { return ciz; }
            private set
            {
                if (object.Equals(ciz, value)) return;
                ciz = value;
                OnPropertyChanged(nameof(VMPolyhedral));
            }
        }

        public VMLatticePlanes VMLatticePlanes
        {
            get { return cja; }
            private set
            {
                if (object.Equals(cja, value)) return;
                cja = value;
                OnPropertyChanged(nameof(VMLatticePlanes));
            }
        }

        public VMVolumetricData VMVolumetricData
        {
            get { return cjb; }
            private set
            {
                if (object.Equals(cjb, value)) return;
                cjb = value;
                OnPropertyChanged(nameof(VMVolumetricData));
            }
        }

        public VMLine VMLine
        {
            get { return cjc; }
            private set
            {
                if (object.Equals(cjc, value)) return;
                cjc = value;
                OnPropertyChanged(nameof(VMLine));
            }
        }

        public VMRange VMRange
        {
            get { return cjd; }
            private set
            {
                if (object.Equals(cjd, value)) return;
                cjd = value;
                OnPropertyChanged(nameof(VMRange));
            }
        }

        /// <summary>
        /// This is typed as the panel base class, so bindings see only members of
        /// VMInspectorPanelBase.
        /// </summary>
        public VMInspectorPanelBase VMViewDirection
        {
            get { return cje; }
            private set
            {
                if (object.Equals(cje, value)) return;
                cje = value;
                OnPropertyChanged(nameof(VMViewDirection));
            }
        }

        public VMRotator VMRotator
        {
            get { return cjf; }
            private set
            {
                if (object.Equals(cjf, value)) return;
                cjf = value;
                OnPropertyChanged(nameof(VMRotator));
            }
        }

        public VMCluster VMCluster
        {
            get { return cjg; }
            private set
            {
                if (object.Equals(cjg, value)) return;
                cjg = value;
                OnPropertyChanged(nameof(VMCluster));
            }
        }

        public VMSpin VMSpin
        {
            get { return cjh; }
            private set
            {
                if (object.Equals(cjh, value)) return;
                cjh = value;
                OnPropertyChanged(nameof(VMSpin));
            }
        }

        public VMAnnotation VMAnnotation
        {
            get { return cji; }
            private set
            {
                if (object.Equals(cji, value)) return;
                cji = value;
                OnPropertyChanged(nameof(VMAnnotation));
            }
        }

        /// <summary>
        /// This is null when nothing is primarily selected, so callers must check for null before
        /// use.
        /// </summary>
        private CMStructure CurrentStructure => PrimarySelection != null ? PrimarySelection.Structure : null;
        /// <summary>
        /// This is null both when there is no selection and when the selected structure is not a
        /// CMCrystal.
        /// </summary>
        private CMCrystal CurrentCrystal => PrimarySelection != null ? PrimarySelection.Structure as CMCrystal : null;
        /// <summary>
        /// The shared instance is read again on every access and is not cached in this class.
        /// </summary>
        private CMPreviewGraphicsEngine PreviewGraphicsEngine => CMPreviewGraphicsEngine.Instance;
    }
}
