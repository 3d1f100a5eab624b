/*
 * Serializes a list of structures, together with the window layout, into a binary document made of
 * tagged blocks. Each value is written as a short tag, a length and then its bytes, into whichever
 * BinaryWriter CurrentData points at. A nested group is built in its own in-memory writer and then
 * written as one tagged block into the enclosing writer. Export and ExportDocument fix the
 * top-level order: header, window state, optional preview, structures, then a STOP marker.
 * ExportStructure fills per-structure ID maps for atoms, sites and bond specs before it writes any
 * part that refers to objects by those IDs, so its call order must be kept.
 */
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using CMUtils.Internal;
using VelriRia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics.Contracts;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using Color = System.Windows.Media.Color;
using System.Drawing.Imaging;
using System.Drawing;
using System.Globalization;

namespace AlreDor.Files
{
  public partial class DocumentExporter
  {
    #region Fields

    /// <summary>
    /// Top-level writer over the output stream. ExportHeader and each top-level block point
    /// CurrentData back at it.
    /// </summary>
    private BinaryWriter DataFile;

    /// <summary>
    /// Writer that every Export helper writes into. It is switched to a fresh in-memory writer
    /// while a nested block is built, and switched back before that block is written out, so a
    /// helper always writes into whatever block is open.
    /// </summary>
    private BinaryWriter CurrentData;
    /// <summary>
    /// Maps each site of the current crystal to its position in crystal.Sites.
    /// ExportCrystalStructure builds it and ExportCrystalAtom uses it for the SITE tag; it is
    /// cleared for each structure.
    /// </summary>
    private Dictionary<CMSite, int> SiteToSiteID;
    /// <summary>
    /// Maps each atom chosen for saving to its zero-based position in the ATMS list, so bonds,
    /// vectors and polyhedra can refer to atoms by ID. It stays null when the structure has no
    /// atoms to save.
    /// </summary>
    private Dictionary<CMAtom, uint> AtomToAtomID;
    /// <summary>
    /// Maps each bond specification to its index in structure.BondSpecs. That is the same order
    /// ExportBondSpecs writes under BSPS, and bonds store this index as SPEC.
    /// </summary>
    private Dictionary<CMBondSpecification, uint> BondSpecToID;
    private CMStructure CurrentStructure;
    /// <summary>
    /// Structure-wide reflectivities. An atom, bond or polyhedron writes its own REFL only when its
    /// reflectivity differs from these.
    /// </summary>
    private CMReflectivity AtomReflectivity, BondReflectivity, PolyReflectivity;
    /// <summary>
    /// Structures written under STRS. ExportDocument replaces this with the chosen subset, and it
    /// stays replaced for later calls on the same instance.
    /// </summary>
    private IList<CMStructure> Structures;
    private CMWindowState WindowState;
    private CMImage PreviewImage;
    /// <summary>
    /// Enclosing writers saved by NewContainer and restored by CloseContainer; each push must be
    /// matched by exactly one pop, in nested order.
    /// </summary>
    private Stack<BinaryWriter> SaveCurrentData = new Stack<BinaryWriter>();

    /// <summary>
    /// Set once per process by the static constructor. ExportPlotSpecs multiplies the plot scale by
    /// it before writing SCAL.
    /// </summary>
    private static double ScaleFactor = 0.0;

    #endregion

    #region Constructors

    /// <summary>
    /// Converts a 1×1 size to WPF units and divides the result's width by 1, so ScaleFactor equals
    /// the converted width of one unit. For example, a conversion that maps 1.0 to 1.25 makes every
    /// saved plot scale 1.25 times the in-memory value.
    /// </summary>
    static DocumentExporter()
    {
      ScaleFactor = WindowsUtil.ConvertSizeToWPFUnits(new System.Windows.Size(1.0, 1.0)).Width / new System.Windows.Size(1.0, 1.0).Width;
    }
    /// <summary>
    /// Only keeps references to the caller's list, window state and preview image; nothing is
    /// written until Export or ExportDocument runs. Version should be set before then, because
    /// ExportHeader formats it into VERS.
    /// </summary>
    public DocumentExporter(IList<CMStructure> structures, CMWindowState winstate, CMImage previewImage)
    {
      Structures = structures;
      WindowState = winstate;
      PreviewImage = previewImage;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Type of file, e.g. CM54
    /// </summary>
    public string Version { get; set; }
    #endregion

    #region Public methods

    /// <summary>
    /// Writes a full document in a fixed order, with the preview before the window state. Both
    /// using blocks dispose at the end, so the caller's stream is closed when this returns.
    /// </summary>
    public void Export(Stream stream)
    {

      using (stream)
      {
        BinaryWriter dataFile;

        using (dataFile = DataFile = new BinaryWriter(stream))
        {
          ExportHeader();
          ExportDocumentPreview();
          ExportDocumentMetadata();
          ExportWindowState();
          ExportContents();
          ExportStop();
        }
      }
    }

    /// <summary>
    /// Builds the document in memory and returns its bytes. With null it writes the preview and
    /// metadata as Export does, but after the window state instead of before it. With a list it
    /// first writes STRI indices measured against the current Structures, and only then replaces
    /// Structures with that list. The indices therefore point into the full list, while STRS holds
    /// only the chosen structures. Example: full list [A, B, C] and a save list [C, A] give count
    /// 2, indices 2 and 0, then STRS with C and A.
    /// </summary>
    public byte[] ExportDocument(IEnumerable<CMStructure> structuresToSave)
    {
      using (MemoryStream stream = new MemoryStream())
      {
        BinaryWriter dataFile;

        using (dataFile = DataFile = new BinaryWriter(stream))
        {
          ExportHeader();
          ExportWindowState();

          if (structuresToSave == null)
          {
            ExportDocumentPreview();
            ExportDocumentMetadata();
          }
          else
          {
            ExportStructureListIndices(structuresToSave);
            Structures = structuresToSave.ToList();
          }

          ExportContents();
          ExportStop();
          // The bytes are taken inside both using blocks; leaving them disposes the writer and the
          // stream.
          return stream.ToArray();
        }
      }
    }

    #endregion

    #region Export methods

    /// <summary>
    /// Must run first, because it points CurrentData at DataFile and every later top-level block
    /// relies on that. It writes the banner text, then VERS built from Version (Version "CM54"
    /// gives "CM54 for Windows"), the platform string, and the format version constant shared with
    /// DocumentImporter.
    /// </summary>
    private void ExportHeader()
    {
      CurrentData = DataFile;
      string strVersion = string.Format("{0} for Windows", this.Version);
      string platformID = "Win";
      ExportString("ZalsaTor X Document © 1994-2024 Example Vendor Inc. (https://www.vendor.example), All rights reserved worldwide.\\n", "CMDX");
      ExportString(strVersion, "VERS");
      ExportString(platformID, "PLAT");
      ExportInt(DocumentImporter.FileFormatVersion, "FVER");
    }

    /// <summary>
    /// Collects all window settings, including the nested scale bar and legend blocks, in a
    /// separate writer and emits them as one WINS block. It resets CurrentData to DataFile rather
    /// than to the previous writer, so it only works when called at top level.
    /// </summary>
    private void ExportWindowState()
    {
      BinaryWriter dataArea = ByteArrayToBinaryWriter();
      CurrentData = dataArea;

      var windowState = WindowState;
      ExportBool(windowState.ShowLegend, "*LGN");
      ExportBool(windowState.ShowScaleBar, "*SCB");
      ExportBool(windowState.ShowStructuresList, "*SBR");
      ExportBool(windowState.ShowInspector, "*INS");
      ExportBool(windowState.ShowLog, "*LOG");
      ExportBool(windowState.ShowToolstrip, "*TLS");

      // Enum values are stored as their int values, so reordering enum members changes the meaning
      // of files already saved.
      ExportInt((int)windowState.StructuresListMode, "SLM#");
      ExportFloat(windowState.StructuresListWidth, "SBRW");
      ExportFloat(windowState.LogRelativeHeight, "LOGH");
      ExportBool(windowState.UseVerticalLayout, "VERT");
      ExportString(windowState.InspectorTabChoice, "ITab");

      ExportRect(windowState.WindowFrame, "RECT");
      ExportInt(windowState.PrimarySelectionIndex, "PRMS");
      ExportDouble(windowState.AnimationTimePerStructure, "ATPS");
      ExportBool(windowState.AnimationLoopBackAndForth, "ALBF");
      ExportBool(windowState.AnimationSyncScale, "ASYS");
      ExportBool(windowState.AnimationSyncRotation, "ASYR");
      ExportBool(windowState.AnimationAutoRotate, "AARO");

      ExportBool(windowState.IsMaximized, "WMAX");

      // CurrentData still points at dataArea here, so the SCBR and LGND blocks land inside WINS.
      ExportScaleBar();
      ExportLegend();

      CurrentData = DataFile;
      ExportData((dataArea.BaseStream as MemoryStream).ToArray(), "WINS");
    }

    /// <summary>
    /// Writes the scale bar settings as an SCBR block nested in whichever block is open. The
    /// previous writer is kept in a local and restored by hand, not through the container stack.
    /// </summary>
    private void ExportScaleBar()
    {
      //  Switch information streams: put subclass information into data
      var oldData = CurrentData;
      var newData = ByteArrayToBinaryWriter();
      CurrentData = newData;

      var scalebar = WindowState.ScaleBar;
      ExportBool(scalebar.IsSelected, "SEL?");
      ExportColor(scalebar.Color, "COLR");
      ExportString(scalebar.Font.FamilyName, "FONT");
      ExportDouble(scalebar.Font.Size, "FSIZ");

      ExportInt((int)scalebar.DockChoice, "DOCK");
      ExportDouble(scalebar.GuideLength, "GLEN");
      ExportDouble(scalebar.InsetAmount, "ISET");
      ExportDouble(scalebar.Thickness, "THCK");
      ExportBool(scalebar.UseShadow, "SHD?");
      ExportBool(scalebar.UseOutline, "OUT?");

      //  Store subclass data as a byte array
      //  Put it into the stream
      CurrentData = oldData;
      ExportData((newData.BaseStream as MemoryStream).ToArray(), "SCBR");
    }

    /// <summary>
    /// Writes the legend settings as an LGND block nested in the open block, using the same local
    /// save and restore of CurrentData as ExportScaleBar.
    /// </summary>
    private void ExportLegend()
    {
      //  Switch information streams: put subclass information into data
      var oldData = CurrentData;
      var newData = ByteArrayToBinaryWriter();
      CurrentData = newData;

      var legend = WindowState.Legend;
      ExportBool(legend.IsSelected, "SEL?");
      ExportString(legend.Font.FamilyName, "FONT");
      ExportDouble(legend.Font.Size, "FSIZ");
      ExportInt((int)legend.LegendDockChoice, "DOCK");
      ExportBool(legend.ShowLegendFrame, "FRM?");
      ExportBool(legend.ShowLegendBackground, "BCK?");

      //  Store subclass data as a byte array
      //  Put it into the stream
      CurrentData = oldData;
      ExportData((newData.BaseStream as MemoryStream).ToArray(), "LGND");
    }

    /// <summary>
    /// Writes the STRI block as a count, then one raw int per structure to save, giving its index
    /// in the current Structures list; none of these are tagged. A structure missing from that list
    /// is logged and written as index 0, so the number of entries still matches the count.
    /// </summary>
    private void ExportStructureListIndices(IEnumerable<CMStructure> structuresToSave)
    {
      var dataArea = ByteArrayToBinaryWriter();
      CurrentData = dataArea;

      dataArea.Write(structuresToSave.Count());

      foreach (CMStructure structure in structuresToSave)
      {
        // IndexOf returns the first match, so a structure listed twice in Structures gives the
        // same index both times.
        int index = Structures.IndexOf(structure);

        if (index == -1)
        {
          Logger.Instance.DebugFormat(CultureInfo.InvariantCulture, "Can't find index for structure {0}", structure.Name);

          // Not found
          index = 0;
        }

        dataArea.Write(index);
      }
      CurrentData = DataFile;
      ExportData((dataArea.BaseStream as MemoryStream).ToArray(), "STRI");
    }

    /// <summary>
    /// Writes every structure in Structures into one STRS block. Each structure is an int length
    /// followed by its tagged data with no tag of its own, and no entry count is stored, so a
    /// reader walks the block by those lengths.
    /// </summary>
    private void ExportContents()
    {
      var dataArea = ByteArrayToBinaryWriter();
      CurrentData = dataArea;

      foreach (CMStructure structure in Structures)
      {
        //  Save structure instructions
        ExportStructure(structure);
      }
      CurrentData = DataFile;
      ExportData((dataArea.BaseStream as MemoryStream).ToArray(), "STRS");
    }

    /// <summary>
    /// PREV is written only when the number of visible structures is not exactly one, so zero or
    /// several visible structures both store the window preview. A null preview, or one with a null
    /// image, writes nothing because ExportImage checks both.
    /// </summary>
    private void ExportDocumentPreview()
    {
      //  With exactly one visible structure no document preview is stored;
      //  otherwise the preview is the preview of the window's front viewport
      var visibleStructures = Structures.Where(p => p.Visible);
      if (visibleStructures.Count() != 1)
      {
        ExportImage(PreviewImage, "PREV");
      }
    }

    private void ExportDocumentMetadata()
    {
    }

    /// <summary>
    /// Ends the document with a STOP tag of length 0 and no data bytes, since the untagged
    /// ExportString writes nothing for an empty string.
    /// </summary>
    private void ExportStop()
    {
      ExportString(string.Empty, "STOP");
    }

    /// <summary>
    /// Writes one structure. It picks the TYPE string, clears the per-structure ID maps, and
    /// chooses which atoms, vectors, bonds and polyhedra to save. It then writes the common
    /// settings, the molecule or crystal part and the item lists into a fresh writer. Any type
    /// other than CMMolecule or CMCrystal is logged and skipped without writing a single byte.
    /// </summary>
    private void ExportStructure(CMStructure structure)
    {
      CMMolecule molecule = null;
      CMCrystal crystal = null;
      string key = null;

      if (structure is CMMolecule)
      {
        molecule = structure as CMMolecule;
        key = "Molecule";
      }
      else if (structure is CMCrystal)
      {
        crystal = structure as CMCrystal;
        key = "Crystal";
      }
      else
      {
        Logger.Instance.DebugFormat("unknown structure type {0} detected", structure.GetType());
        return;
      }

      // Cleared so IDs from the previous structure cannot carry over into this one. Each map is
      // rebuilt below only when there is something to map.
      SiteToSiteID = null;
      AtomToAtomID = null;
      BondSpecToID = null;

      CurrentStructure = structure;
      AtomReflectivity = structure.AtomReflectivity;
      BondReflectivity = structure.BondReflectivity;
      PolyReflectivity = structure.PolyReflectivity;

      // AtomsToSaveForStructure must run first, because it builds AtomToAtomID. The next three
      // calls use that map to keep only those crystal items whose atoms are being saved.
      var atomsToSave = AtomsToSaveForStructure(structure);
      var atomVectorsToSave = AtomVectorsToSaveForStructure(structure);
      var bondsToSave = BondsToSaveForStructure(structure);
      var polyhedraToSave = PolyhedraToSaveForStructure(structure);

      // Spec IDs follow BondSpecs order, the same order ExportBondSpecs writes them in, so SPEC 0
      // names the first BSPS entry. If one spec object appears twice in the list, the later index
      // wins.
      if (structure.BondSpecs != null && structure.BondSpecs.Count > 0)
      {
        BondSpecToID = new Dictionary<CMBondSpecification, uint>();
        uint i = 0;
        foreach (CMBondSpecification bondSpec in structure.BondSpecs)
        {
          BondSpecToID[bondSpec] = i++;
        }
      }

      BinaryWriter oldData = CurrentData;
      BinaryWriter newData = ByteArrayToBinaryWriter();
      CurrentData = newData;

      ExportString(key, "TYPE");
      ExportString(structure.Name, "NAME");
      ExportString(structure.Notes, "NOTE");

      // KWRD is written only when Keywords is non-null; an empty keyword list still writes a block
      // holding count 0.
      if (structure.Keywords != null) ExportStrings(structure.Keywords.ToArray(), "KWRD");
      ExportBool(structure.Visible, "VISI");
      ExportBool(structure.IsLocked, "LOCK");

      // A structure's own preview is written whenever it exists, independent of the visibility
      // rule used for the document preview.
      if (structure.PreviewImage != null)
      {
        ExportImage(structure.PreviewImage, "PREV");
      }

      ExportBool(structure.HasEllipsoids, "Ell?");
      ExportDouble(structure.MaxDim, "MAXD");

      ExportVector(structure.PlotCentre, "PLTC");
      ExportVector(structure.ViewDn, "VIEW");
      ExportMatrix(structure.OriMat, "OMAT");

      ExportPlotSpecs(structure.PlotSpecs, "PLOT");

      ExportInt((int)structure.ModelType, "MOD#");
      ExportAxes(structure.Axes, "AXES");

      ExportReflectivity(structure.AtomReflectivity, "AREF");
      ExportReflectivity(structure.BondReflectivity, "BREF");
      ExportReflectivity(structure.PolyReflectivity, "PREF");
      ExportReflectivity(structure.SurfaceReflectivity, "SREF");
      ExportReflectivity(structure.PlaneReflectivity, "NREF");

      ExportBool(structure.ShowSurface, "*SRF");
      ExportInt((int)structure.SurfaceType, "SRFT");
      ExportInt((int)structure.SurfaceStyle, "SRF#");
      ExportDouble(structure.SurfaceProbeRadius, "SrPR");
      ExportBool(structure.UseSurfaceColor, "SrC?");
      ExportColor(structure.SurfaceColor, "SCol");
      ExportDouble(structure.SurfaceOpacity, "SOpc");
      ExportBool(structure.SurfaceUsesVanDerWaalsRadii, "SrV?");

      ExportDouble(structure.MinBSSphereRadius, "mBSR");
      ExportDouble(structure.BSSphereRadiusFrac, "BSSR");
      ExportDouble(structure.BondRadiusFrac, "BRFr");
      ExportDouble(structure.StickRadiusFrac, "SRFr");
      ExportDouble(structure.ThinBondRadiusFrac, "tBRF");
      ExportDouble(structure.AtomBondLineWidth, "ABLW");
      ExportDouble(structure.LatticePlaneEdgeWidth, "LPEW");

      ExportDouble(structure.SphereTranslucency, "SphT");
      ExportDouble(structure.EllipsoidProbability, "ElPr");
      ExportDouble(structure.EllipsoidSphereRadius, "ElSR");
      ExportBool(structure.UseEllipsoidsInPolyhedra, "EIP?");

      ExportBool(structure.AllowConcavePolyhedra, "Cnc?");
      ExportBool(structure.UseCurvatureShadingForPolyhedra, "Crv?");
      ExportDouble(structure.MaxPolyhedralOutOfPlaneTolerance, "OOPT");
      ExportDouble(structure.PolyFrameWidth, "PFWD");
      ExportInt((int)structure.PolyFrameStyle, "PFr#");
      ExportDouble(structure.PolyTranslucency, "PolT");

      ExportInt((int)structure.AtomLabelType, "ALT#");
      ExportInt((int)structure.AtomLabelPosition, "ALP#");
      ExportBool(structure.AtomLabelAutoPosition, "ALA?");
      ExportString(structure.LabelFontName, "LFon");
      ExportDouble(structure.LabelFontSize, "LSiz");
      ExportFontStyle(structure.LabelFontStyle, "LStl");

      ExportBool(structure.IsSlab, "SLAB");
      ExportDouble(structure.AtomZMin, "ZMIN");
      ExportDouble(structure.AtomZMax, "ZMAX");

      //  Save structure-specific information

      if (molecule != null)
      {
        ExportMolecularStructure(structure);
      }
      else if (crystal != null)
      {
        // ExportCrystalStructure must run before ExportAtoms below, because it fills SiteToSiteID,
        // which every crystal atom needs for its SITE tag.
        ExportCrystalStructure(structure);
      }
      else
      {
        //reaching here would be a programmer error
      }

      //  Save sub-sub-arrays for atoms, polygons, GEPs etc if necessary

      ExportAtoms(atomsToSave, "ATMS");
      // Bond specs are written whole from structure.BondSpecs; saved bonds then refer to them by
      // the index built above.
      ExportBondSpecs(structure.BondSpecs, "BSPS");
      ExportBonds(bondsToSave, "BNDS");
      ExportPolyhedra(polyhedraToSave, "POLY");
      ExportAtomVectors(atomVectorsToSave, "AVEC");
      ExportAnnotations(structure.Annotations, "ANNO");
      ExportDatasets(structure.Datasets, "DATA");

      //  Write the structure data, preceded by its length, into the container
      CurrentData = oldData;
      // Restores the caller's writer, then stores this structure as a raw int byte count followed
      // by the bytes, with no tag.
      byte[] saveData = (newData.BaseStream as MemoryStream).ToArray();
      CurrentData.Write(saveData.Length);
      CurrentData.Write(saveData);
    }

    /// <summary>
    /// Molecules add only their formula string as CFOR.
    /// </summary>
    private void ExportMolecularStructure(CMStructure structure)
    {
      CMMolecule molecule = structure as CMMolecule;

      ExportString(molecule.FormulaString(), "CFOR");
    }

    /// <summary>
    /// Writes the crystal's cell, symmetry, display range, frame, planes and sites. Site IDs are
    /// assigned first, in crystal.Sites order, so the atom list written later can refer to sites.
    /// </summary>
    private void ExportCrystalStructure(CMStructure structure)
    {
      CMCrystal crystal = (structure as CMCrystal);

      SiteToSiteID = new Dictionary<CMSite, int>();
      int i = 0;
      foreach (CMSite site in crystal.Sites)
      {
        SiteToSiteID[site] = i++;
      }

      // Each array holds six doubles: direct cell lengths and angles for DCEL, their starred
      // reciprocal values for RCEL, and their sigmas for ERRC. Six values of 8 bytes give the
      // fixed 48-byte buffers, which Buffer.BlockCopy fills in the machine's byte order.
      double[] doubles = new double[] { crystal.A, crystal.B, crystal.C, crystal.Alpha, crystal.Beta, crystal.Gamma };
      double[] rdoubles = new double[] { crystal.AStar, crystal.BStar, crystal.CStar, crystal.AlphaStar, crystal.BetaStar, crystal.GammaStar };
      double[] edoubles = new double[] { crystal.SigmaA, crystal.SigmaB, crystal.SigmaC, crystal.SigmaAlpha, crystal.SigmaBeta, crystal.SigmaGamma };
      byte[] doubleBytes = new byte[48];
      Buffer.BlockCopy(doubles, 0, doubleBytes, 0, doubles.Length * sizeof(double));
      ExportData(doubleBytes, "DCEL");
      byte[] rdoubleBytes = new byte[48];
      Buffer.BlockCopy(rdoubles, 0, rdoubleBytes, 0, doubles.Length * sizeof(double));
      ExportData(rdoubleBytes, "RCEL");
      // ERRC is written only when the crystal has errors; ExportSite follows the same flag when
      // deciding on ERRS.
      if (crystal.HasErrors)
      {
        byte[] edoubleBytes = new byte[48];
        Buffer.BlockCopy(edoubles, 0, edoubleBytes, 0, doubles.Length * sizeof(double));
        ExportData(edoubleBytes, "ERRC");
      }
      ExportMatrix(crystal.ReciprocalMetricTensor, "RMET");
      ExportMatrix(crystal.DirectMetricTensor, "DMET");

      ExportString(crystal.SpaceGroupSymbol, "SPGR");
      ExportChar(crystal.LatticeType, "LTYP");

      ExportVector(crystal.OriginShift, "OSHF");
      ExportInt(crystal.OriginChoice, "ORG#");
      ExportGEPs(crystal.Geps, "GEPS");

      ExportBool(crystal.IsCentroSymmetric, "CEN?");
      ExportBool(crystal.HasInversionOperator, "INV?");

      ExportVector(crystal.RangeMin, "RMIN");
      ExportVector(crystal.RangeMax, "RMAX");
      ExportUnitCellFrame(crystal.CellFrame, "CELF");
      ExportLatticePlanes(crystal.LatticePlanes, "PLNS");

      ExportString(crystal.FormulaString(), "CFOR");
      ExportDouble(crystal.Density, "DENS");
      ExportDouble(crystal.Volume, "CVOL");

      ExportString(crystal.CrystalSystemString(), "SYST");

      ExportBool(crystal.AllowsChirality, "CHRL");
      ExportBool(crystal.IsPolar, "POLR");

      // NSIT repeats crystal.Sites.Count, which is the same count that opens the SITS block.
      ExportInt(crystal.Sites.Count, "NSIT");
      ExportInt(crystal.NumAtomsInCell, "NAIC");

      ExportSites(crystal.Sites, "SITS");
    }

    /// <summary>
    /// Writes a GEPS block holding a count, then twelve untagged numbers per operator: the 3×3
    /// rotation row by row, then the X, Y and Z translation. A null or empty list writes nothing at
    /// all.
    /// </summary>
    private void ExportGEPs(IList<CMSymmetryOperator> geps, string key)
    {
      if (geps == null || geps.Count == 0) return;

      BinaryWriter saveData = NewContainer();

      CurrentData.Write(geps.Count);
      foreach (var gep in geps)
      {
        ExportSymmetryOperator(gep);
      }

      CloseContainer(saveData, key);
    }

    private void ExportSymmetryOperator(CMSymmetryOperator gep)
    {
      //  Rotation matrix
      CurrentData.Write(gep.Rotation.Matrix[0, 0]);
      CurrentData.Write(gep.Rotation.Matrix[0, 1]);
      CurrentData.Write(gep.Rotation.Matrix[0, 2]);
      CurrentData.Write(gep.Rotation.Matrix[1, 0]);
      CurrentData.Write(gep.Rotation.Matrix[1, 1]);
      CurrentData.Write(gep.Rotation.Matrix[1, 2]);
      CurrentData.Write(gep.Rotation.Matrix[2, 0]);
      CurrentData.Write(gep.Rotation.Matrix[2, 1]);
      CurrentData.Write(gep.Rotation.Matrix[2, 2]);

      // Translation
      CurrentData.Write(gep.Transformation.X);
      CurrentData.Write(gep.Transformation.Y);
      CurrentData.Write(gep.Transformation.Z);
    }

    /// <summary>
    /// Writes the axis settings as a nested block through the container stack. axes must not be
    /// null, because its members are read directly.
    /// </summary>
    private void ExportAxes(CMCrystalAxes axes, string key)
    {
      BinaryWriter saveData = NewContainer();

      ExportBool(axes.Show, "SHOW");
      ExportBool(axes.ShowCones, "CONE");
      ExportBool(axes.ShowLabels, "*LBL");
      ExportBool(axes.FitSnugly, "SNUG");

      ExportDouble(axes.InsetAmount, "NSET");
      ExportDouble(axes.ShaftLengthFactor, "LENF");
      ExportDouble(axes.WidthFactor, "WIDF");

      ExportString(axes.FontName, "AFon");
      ExportDouble(axes.FontSize, "ASiz");
      ExportFontStyle(axes.FontStyle, "AStl");
      ExportInt((int)axes.Type, "#TYP");
      ExportInt((int)axes.Position, "#POS");

      ExportColor(axes.XColor, "XCOL");
      ExportColor(axes.YColor, "YCOL");
      ExportColor(axes.ZColor, "ZCOL");
      
      ExportReflectivity(axes.Reflectivity, "REFL");

      CloseContainer(saveData, key);
    }

    /// <summary>
    /// Writes lighting, depth fading, perspective, stereo and background settings as one nested
    /// block. The four spotlights follow the same pattern of flag, direction and intensity. BGrd
    /// and BPIC appear only when a gradient or a picture is present, because both helpers skip null
    /// values.
    /// </summary>
    private void ExportPlotSpecs(CMPlotSpecs ps, string key)
    {
      BinaryWriter saveData = NewContainer();

      // The scale is saved multiplied by ScaleFactor. For example, a scale of 2.0 with a factor of
      // 1.25 is written as 2.5.
      ExportDouble(ps.Scale * ScaleFactor, "SCAL");

      ExportBool(ps.UseSpotlight1, "Sp1?");
      ExportVector(ps.LightDirection1, "VEC1");
      ExportDouble(ps.PointIntensity1, "ISp1");

      ExportBool(ps.UseSpotlight2, "Sp2?");
      ExportVector(ps.LightDirection2, "VEC2");
      ExportDouble(ps.PointIntensity2, "ISp2");

      ExportBool(ps.UseSpotlight3, "Sp3?");
      ExportVector(ps.LightDirection3, "VEC3");
      ExportDouble(ps.PointIntensity3, "ISp3");

      ExportBool(ps.UseSpotlight4, "Sp4?");
      ExportVector(ps.LightDirection4, "VEC4");
      ExportDouble(ps.PointIntensity4, "ISp4");

      ExportDouble(ps.AmbientIntensity, "IAmb");
      ExportBool(ps.UseAmbientLighting, "Amb?");

      ExportBool(ps.UseDepthFading, "FAD?");
      ExportDouble(ps.DepthOpacityLower, "DOpL");
      ExportDouble(ps.DepthOpacityUpper, "DOpU");
      ExportDouble(ps.DepthBaseLower, "DBsL");
      ExportDouble(ps.DepthBaseUpper, "DBsU");
      ExportDouble(ps.DepthPlateauLower, "DPlL");
      ExportDouble(ps.DepthPlateauUpper, "DPlU");

      ExportBool(ps.UsePerspective, "PRS?");
      ExportBool(ps.AutoCalculateViewDistance, "AVD?");
      ExportDouble(ps.ViewDistance, "DIST");

      ExportInt((int)ps.StereoMode, "StM#");

      ExportBool(ps.UseRedBlueGreyscale, "Gry?");
      ExportBool(ps.UseStereo, "Ste?");
      ExportDouble(ps.StereoSeparation, "StSp");
      ExportDouble(ps.StereoStandout, "StSt");
      ExportDouble(ps.StereoRotation, "StRo");

      ExportBool(ps.UseBackGradient, "BGr?");
      ExportGradient(ps.BackGradient, "BGrd");
      ExportColor(ps.BackColor, "BCOL");
      ExportInt((int)ps.BackPictureLayout, "BPL#");
      ExportImage(ps.BackPicture, "BPIC");

      ExportBool(ps.ShowGrid, "*GRD");

      CloseContainer(saveData, key);
    }

    /// <summary>
    /// A null frame writes no CELF tag at all.
    /// </summary>
    private void ExportUnitCellFrame(CMUnitCellFrame frame, string key)
    {
      if (frame == null) return;

      BinaryWriter saveData = NewContainer();
      ExportBool(frame.Show, "SHOW");
      ExportBool(frame.Single, "SNG?");
      ExportInt((int)frame.Style, "STYL");
      ExportBool(frame.UseOverlapCorrection, "OVL?");
      ExportBool(frame.EmphasizeFrontEdges, "EFE?");
      ExportBool(frame.ShowLabels, "*LBL");

      ExportDouble(frame.LineWidth, "WDTH");
      ExportColor(frame.LineColor, "LCol");
      ExportBool(frame.FillFaces, "FIL?");
      ExportColor(frame.FaceColor, "FCol");
      ExportDouble(frame.FaceOpacity, "FOpc");

      CloseContainer(saveData, key);
    }

    /// <summary>
    /// Writes an ATMS block: the atom count as a raw int, then each atom as an untagged
    /// length-plus-data entry. Entries follow list order, which matches AtomToAtomID, so atom i in
    /// the file has ID i. Molecule atoms list their occupants, while crystal atoms point to a site.
    /// </summary>
    private void ExportAtoms(IList<CMAtom> atoms, string key)
    {
      var oldData = CurrentData;
      var newData = ByteArrayToBinaryWriter();
      CurrentData = newData;

      newData.Write(atoms.Count);

      if (CurrentStructure.IsMolecule)
      {
        foreach (CMAtom atom in atoms) ExportMoleculeAtom(atom);
      }
      else
      {
        foreach (CMAtom atom in atoms) ExportCrystalAtom(atom);
      }

      CurrentData = oldData;
      ExportData((newData.BaseStream as MemoryStream).ToArray(), key);
    }

    /// <summary>
    /// LABL, *LBL, SLCT and REFL are written only when they carry a non-default value: a non-empty
    /// label, a shown label, a selected atom, or a reflectivity that differs from the structure's.
    /// A missing tag therefore means the default.
    /// </summary>
    private void ExportMoleculeAtom(CMAtom atom)
    {
      BinaryWriter saveData = NewContainer();

      ExportOccupants(atom.Occupants, "OCCU");
      if (!string.IsNullOrEmpty(atom.Label))
      {
        ExportString(atom.Label, "LABL");
      }
      ExportVector(atom.FracCoordinates, "FRAC");
      ExportBool(atom.Visible, "VISI");

      if (atom.ShowLabel)
      {
        ExportBool(atom.ShowLabel, "*LBL");
      }
      ExportInt((int)atom.SphereStyle, "SPH#");
      ExportInt((int)atom.PolyStyle, "PLY#");
      ExportColor(atom.Color, "ACOL");
      ExportDouble(atom.Radius, "ARAD");
      ExportDouble(atom.PlotRadius, "PRAD");
      if (atom.Selected)
      {
        ExportBool(atom.Selected, "SLCT");
      }
      if (!atom.Reflectivity.AreEqual(AtomReflectivity))
      {
        ExportReflectivity(atom.Reflectivity, "REFL");
      }

      CloseContainer(saveData, null);
    }

    /// <summary>
    /// Like a molecule atom, but it refers to its site through SITE instead of listing occupants,
    /// and it adds ellipsoid tags when the crystal has ellipsoids. The atom's site must be in
    /// crystal.Sites, or the dictionary lookup throws.
    /// </summary>
    private void ExportCrystalAtom(CMAtom atom)
    {
      BinaryWriter saveData = NewContainer();

      CMCrystal crystal = CurrentStructure as CMCrystal;

      // The atom refers to its site by the site's ID; the reader takes the site's values for any
      // style tag that is missing.
      ExportInt(SiteToSiteID[atom.Site], "SITE");
      if (!string.IsNullOrEmpty(atom.Label))
      {
        ExportString(atom.Label, "LABL");
      }
      ExportVector(atom.FracCoordinates, "FRAC");
      ExportBool(atom.Visible, "VISI");

      if (atom.ShowLabel)
      {
        ExportBool(atom.ShowLabel, "*LBL");
      }
      ExportInt((int)atom.SphereStyle, "SPH#");
      ExportInt((int)atom.PolyStyle, "PLY#");
      ExportColor(atom.Color, "ACOL");
      ExportDouble(atom.Radius, "ARAD");
      ExportDouble(atom.PlotRadius, "PRAD");
      if (atom.Selected)
      {
        ExportBool(atom.Selected, "SLCT");
      }

      if (crystal.HasEllipsoids)
      {
        ExportInt((int)atom.EllipsoidStyle, "ELL#");
        ExportBool(atom.PlotEllipsoidAsSphere, "ELLS");
        // PAXS and AXES are independent of each other; a null matrix simply leaves its tag out.
        if (atom.XPA != null) ExportMatrix(atom.XPA, "PAXS");
        if (atom.OrthoAxes != null) ExportMatrix(atom.OrthoAxes, "AXES");
      }

      if (!atom.Reflectivity.AreEqual(AtomReflectivity))
      {
        ExportReflectivity(atom.Reflectivity, "REFL");
      }

      CloseContainer(saveData, null);
    }

    /// <summary>
    /// Writes a block holding the site count as a raw int, then one untagged entry per site in list
    /// order, which is the order that gave each site its ID.
    /// </summary>
    private void ExportSites(IList<CMSite> sites, string key)
    {
      var oldData = CurrentData;
      var newData = ByteArrayToBinaryWriter();
      CurrentData = newData;

      newData.Write(sites.Count);

      foreach (CMSite site in sites)
      {
        ExportSite(site);
      }

      CurrentData = oldData;
      ExportData((newData.BaseStream as MemoryStream).ToArray(), key);
    }

    /// <summary>
    /// Writes one site entry. Unlike atoms, its label, visibility and label flag are always
    /// written. ERRS depends on crystal.HasErrors and the ellipsoid tags on crystal.HasEllipsoids;
    /// BANI is added only for anisotropic ellipsoids, while UISO is written for any ellipsoid.
    /// </summary>
    private void ExportSite(CMSite site)
    {
      BinaryWriter saveData = NewContainer();

      CMCrystal crystal = CurrentStructure as CMCrystal;

      ExportOccupants(site.Occupants, "OCCU");
      ExportString(site.Label, "LABL");
      ExportVector(site.FracCoordinates, "FRAC");
      ExportBool(site.Visible, "VIS?");

      ExportBool(site.ShowLabel, "*LBL");
      ExportInt((int)site.SphereStyle, "SPH#");
      ExportInt((int)site.PolyStyle, "POL#");

      if (crystal.HasEllipsoids)
      {
        ExportInt((int)site.EllipsoidStyle, "ELL#");
        ExportBool(site.PlotEllipsoidAsSphere, "ELS?");
      }

      ExportColor(site.Color, "COLR");
      ExportDouble(site.Radius, "SRAD");
      ExportDouble(site.PlotRadius, "PRAD");

      if (crystal.HasErrors)
      {
        ExportVector(site.SigmaFrac, "ERRS");
      }

      ExportInt(site.NumInCell, "MULT");
      ExportInt(site.CoordNum, "CNUM");

      if (crystal.HasEllipsoids && site.ThermalEllipsoid != null)
      {
        if (site.ThermalEllipsoid.IsAnisotropic)
        {
          CMAnisotropicThermalEllipsoid ane = site.ThermalEllipsoid as CMAnisotropicThermalEllipsoid;
          // Stores the six unique components of the symmetric BAni matrix in the order 11, 22, 33,
          // 23, 13, 12, which is 6 × 8 = 48 bytes.
          double[] dubs = new double[] { ane.BAni[0, 0], ane.BAni[1, 1], ane.BAni[2, 2], ane.BAni[1, 2], ane.BAni[0, 2], ane.BAni[0, 1] };
          byte[] doubleBytes = new byte[48];
          Buffer.BlockCopy(dubs, 0, doubleBytes, 0, dubs.Length * sizeof(double));
          ExportData(doubleBytes, "BANI");
        }

        ExportDouble(site.ThermalEllipsoid.UIso, "UISO");
      }

      CloseContainer(saveData, null);
    }

    /// <summary>
    /// The occupant count is stored as a single byte, so only 0 to 255 fits. A null or empty list
    /// writes no OCCU tag.
    /// </summary>
    private void ExportOccupants(IList<CMSiteOccupant> occupants, string key)
    {
      if (occupants == null || occupants.Count == 0) return;
      BinaryWriter saveData = NewContainer();

      CurrentData.Write((byte)occupants.Count);
      foreach (CMSiteOccupant occupant in occupants)
      {
        ExportSiteOccupant(occupant);
      }

      CloseContainer(saveData, key);
    }

    /// <summary>
    /// Each occupant is written as the symbol length through BinaryWriter.Write(char), then the
    /// symbol's UTF-8 bytes with no further prefix, then the occupancy narrowed to a 4-byte float.
    /// </summary>
    private void ExportSiteOccupant(CMSiteOccupant occupant)
    {
      CurrentData.Write((char)occupant.Symbol.Length);
      ExportString(occupant.Symbol);
      CurrentData.Write((float)occupant.Occupancy);
    }

    /// <summary>
    /// Writes a block holding the spec count, then one untagged entry per spec in list order; that
    /// order is what BondSpecToID indexes. A null or empty list writes nothing.
    /// </summary>
    private void ExportBondSpecs(IList<CMBondSpecification> bondSpecs, string key)
    {
      if (bondSpecs == null || bondSpecs.Count == 0) return;

      BinaryWriter saveData = NewContainer();

      CurrentData.Write(bondSpecs.Count);
      foreach (CMBondSpecification bondSpec in bondSpecs)
      {
        ExportBondSpec(bondSpec);
      }

      CloseContainer(saveData, key);
    }

    private void ExportBondSpec(CMBondSpecification spec)
    {
      BinaryWriter saveData = NewContainer();

      ExportString(spec.FromSymbol, "SYM1");
      ExportString(spec.ToSymbol, "SYM2");
      ExportDouble(spec.MinDistance, "minD");
      ExportDouble(spec.MaxDistance, "maxD");
      ExportInt((int)spec.Style, "STYL");
      ExportColor(spec.Color1, "COL1");
      ExportColor(spec.Color2, "COL2");
      ExportBool(spec.IsPrimaryBond, "PRM?");
      ExportBool(spec.ShowLabel, "*LBL");

      CloseContainer(saveData, null);
    }

    /// <summary>
    /// Writes a block holding the bond count, then one untagged entry per bond. A null or empty
    /// list writes nothing.
    /// </summary>
    private void ExportBonds(IList<CMBond> bonds, string key)
    {
      if (bonds == null || bonds.Count == 0) return;
      BinaryWriter saveData = NewContainer();

      CurrentData.Write(bonds.Count);
      foreach (CMBond bond in bonds)
      {
        ExportBond(bond);
      }

      CloseContainer(saveData, key);
    }

    /// <summary>
    /// Writes a bond as its pair of atom IDs plus only those properties that differ from its spec.
    /// If either atom lacks an ID, an empty untagged entry is still written, so the number of
    /// entries stays equal to the count written by ExportBonds.
    /// </summary>
    private void ExportBond(CMBond bond)
    {
      BinaryWriter saveData = NewContainer();

      if (AtomToAtomID == null || !AtomToAtomID.ContainsKey(bond.Atom1) || !AtomToAtomID.ContainsKey(bond.Atom2))
      {
        CloseContainer(saveData, null);
        return;  // don't export undefined bonds
      }
      var id1 = AtomToAtomID[bond.Atom1];
      var id2 = AtomToAtomID[bond.Atom2];
      // PAIR holds two uints, 8 bytes in all. For example, atoms with IDs 3 and 7 give 03 00 00 00
      // 07 00 00 00 on a little-endian machine.
      uint[] ids = new uint[] { id1, id2 };
      byte[] idBytes = new byte[ids.Length * sizeof(uint)];
      System.Buffer.BlockCopy(ids, 0, idBytes, 0, ids.Length * sizeof(uint));
      ExportData(idBytes, "PAIR");

      var spec = bond.Spec;
      // SPEC is written only when the bond's spec is found in BondSpecToID; a spec that is not in
      // structure.BondSpecs is left out without notice.
      if (spec != null && BondSpecToID != null)
      {
        uint specID;
        if (BondSpecToID.TryGetValue(bond.Spec, out specID))
        {
          ExportInt((int) specID, "SPEC");
        }
      }

      // With no spec, style and both colours are always written; with a spec, only the differing
      // values are. Example: a bond whose style matches its spec but whose Color1 differs writes
      // COL1 and nothing for STYL or COL2.
      if (spec == null || bond.Style != spec.Style)
      {
        ExportInt((int)bond.Style, "STYL");
      }

      if (spec == null || !CMColor.AreEqual(bond.Color1, spec.Color1))
      {
        ExportColor(bond.Color1, "COL1");
      }

      if (spec == null || !CMColor.AreEqual(bond.Color2, spec.Color2))
      {
        ExportColor(bond.Color2, "COL2");
      }

      if (bond.Reflectivity != null && !bond.Reflectivity.AreEqual(BondReflectivity))
      {
        ExportReflectivity(bond.Reflectivity, "REFL");
      }

      if (bond.ShowLabel)
      {
        ExportBool(bond.ShowLabel, "*LBL");
      }
      // 2ND? is stored as true only for bonds that are not primary, so its absence means primary.
      if (!bond.IsPrimaryBond)
      {
        ExportBool(true, "2ND?");
      }
      if (bond.Selected)
      {
        ExportBool(true, "SLCT");
      }

      CloseContainer(saveData, null);
    }

    private void ExportAtomVectors(IList<CMAtomVector> atomVectors, string key)
    {
      if (atomVectors == null || atomVectors.Count == 0) return;
      BinaryWriter saveData = NewContainer();

      CurrentData.Write(atomVectors.Count);
      foreach (var atomVector in atomVectors)
      {
        ExportAtomVector(atomVector);
      }

      CloseContainer(saveData, key);
    }

    /// <summary>
    /// The host atom must have an ID; if it has none, an empty entry is still written so the count
    /// in AVEC stays correct. SLCT appears only for selected vectors.
    /// </summary>
    private void ExportAtomVector(CMAtomVector atomVector)
    {
      BinaryWriter saveData = NewContainer();

      if (AtomToAtomID.ContainsKey(atomVector.HostAtom))
      {
        var hostID = AtomToAtomID[atomVector.HostAtom];

        ExportInt((int)hostID, "HOST");
        ExportColor(atomVector.Color, "COLR");
        ExportVector(atomVector.Direction, "AVEC");
        if (atomVector.Selected)
        {
          ExportBool(atomVector.Selected, "SLCT");
        }
        ExportInt((int)atomVector.Style, "STYL");
        ExportDouble(atomVector.Length, "LENG");
      }

      CloseContainer(saveData, null);
    }

    /// <summary>
    /// Writes a POLY block holding a count and one untagged entry per polyhedron; a null or empty
    /// list writes nothing.
    /// </summary>
    private void ExportPolyhedra(IList<CMPolyhedron> polyhedra, string key)
    {
      if (polyhedra == null || polyhedra.Count == 0) return;
      BinaryWriter saveData = NewContainer();

      CurrentData.Write(polyhedra.Count);
      foreach (CMPolyhedron polyhedron in polyhedra)
      {
        ExportPolyhedron(polyhedron);
      }

      CloseContainer(saveData, key);
    }

    /// <summary>
    /// Writes a polyhedron with every atom reference replaced by its ID from AtomToAtomID. Each
    /// lookup needs that atom to have been saved for this structure, or the dictionary throws.
    /// </summary>
    private void ExportPolyhedron(CMPolyhedron polyhedron)
    {
      BinaryWriter saveData = NewContainer();

      // Atoms are written as their IDs; a polyhedron with no host writes no HOST tag.
      if (polyhedron.HostAtom != null)
      {
        ExportInt((int)AtomToAtomID[polyhedron.HostAtom], "HOST");
      }

      // Every face as a count followed by the IDs of its atoms.
      var faces = polyhedron.Faces ?? new List<List<CMAtom>>();
      // A null Faces list is written as zero faces. FACS layout example: two triangles give 2,
      // then 3 followed by three IDs, then 3 followed by three IDs, all as ints.
      var facesData = ByteArrayToBinaryWriter();
      facesData.Write(faces.Count);
      foreach (var face in faces)
      {
        facesData.Write(face.Count);
        foreach (var faceAtom in face) facesData.Write((int)AtomToAtomID[faceAtom]);
      }
      ExportData((facesData.BaseStream as MemoryStream).ToArray(), "FACS");

      // Concave edges: for each face, its edges as pairs of atom IDs.
      if (polyhedron.ConcaveFaceEdges != null)
      {
        // Layout: face count, then for each face its edge count and two atom IDs per edge. Only
        // the first two atoms of each edge are read.
        var edgesData = ByteArrayToBinaryWriter();
        edgesData.Write(polyhedron.ConcaveFaceEdges.Count);
        foreach (var faceEdges in polyhedron.ConcaveFaceEdges)
        {
          edgesData.Write(faceEdges.Count);
          foreach (var edge in faceEdges)
          {
            edgesData.Write((int)AtomToAtomID[edge[0]]);
            edgesData.Write((int)AtomToAtomID[edge[1]]);
          }
        }
        ExportData((edgesData.BaseStream as MemoryStream).ToArray(), "CEGS");
      }

      // Concave face groups: for each group, its faces, each a count followed by atom IDs.
      if (polyhedron.ConcaveFaceGroups != null)
      {
        // Layout: group count, then for each group its face count, and for each face the atom
        // count followed by atom IDs.
        var groupsData = ByteArrayToBinaryWriter();
        groupsData.Write(polyhedron.ConcaveFaceGroups.Count);
        foreach (var group in polyhedron.ConcaveFaceGroups)
        {
          groupsData.Write(group.Count);
          foreach (var face in group)
          {
            groupsData.Write(face.Count);
            foreach (var faceAtom in face) groupsData.Write((int)AtomToAtomID[faceAtom]);
          }
        }
        ExportData((groupsData.BaseStream as MemoryStream).ToArray(), "CFGS");
      }

      ExportInt((int)polyhedron.Style, "STYL");
      ExportInt((int)polyhedron.FrameStyle, "FSTY");
      ExportDouble(polyhedron.FrameWidth, "FWID");
      ExportDouble(polyhedron.Translucency, "TRNS");
      ExportColor(polyhedron.Color, "COLR");
      // REFL is written only when the polyhedron has its own reflectivity and it differs from the
      // structure's polyhedron reflectivity.
      if (polyhedron.Reflectivity != null && !polyhedron.Reflectivity.AreEqual(PolyReflectivity))
      {
        ExportReflectivity(polyhedron.Reflectivity, "REFL");
      }

      CloseContainer(saveData, null);
    }

    /// <summary>
    /// Writes an ANNO block holding a count and one untagged entry per annotation; a null or empty
    /// list writes nothing.
    /// </summary>
    private void ExportAnnotations(IList<CMAnnotation> annotations, string key)
    {
      if (annotations == null || annotations.Count == 0) return;
      BinaryWriter saveData = NewContainer();

      CurrentData.Write(annotations.Count);
      foreach (CMAnnotation annotation in annotations)
      {
        ExportAnnotation(annotation);
      }

      CloseContainer(saveData, key);
    }

    /// <summary>
    /// Writes TYPE LINE or TEXT, both colours, and then the fields for that kind. Y coordinates are
    /// negated on write, so a tip at (10, 5) is stored as (10, -5). Any other annotation subtype
    /// writes no TYPE, only the two colours.
    /// </summary>
    private void ExportAnnotation(CMAnnotation annotation)
    {
      BinaryWriter saveData = NewContainer();

      CMAnnotationLine annotationLine = null;
      CMAnnotationText annotationText = null;

      if (annotation is CMAnnotationLine)
      {
        ExportString("LINE", "TYPE");
        annotationLine = annotation as CMAnnotationLine;
      }
      else if (annotation is CMAnnotationText)
      {
        ExportString("TEXT", "TYPE");
        annotationText = annotation as CMAnnotationText;
      }

      ExportColor(annotation.StrokeColor, "SCol");
      ExportColor(annotation.FillColor, "FCol");

      if (annotation is CMAnnotationLine)
      {
        ExportPoint(new System.Windows.Point(annotationLine.TipA.X, -annotationLine.TipA.Y), "TipA");
        ExportPoint(new System.Windows.Point(annotationLine.TipB.X, -annotationLine.TipB.Y), "TipB");
        ExportBool(annotationLine.HasArrowA, "ArA?");
        ExportBool(annotationLine.HasArrowB, "ArB?");
        ExportDouble(annotationLine.LineWidth, "LinW");
      }
      else if (annotation is CMAnnotationText)
      {
        ExportString(annotationText.Text, "RTFD");
        ExportDouble(annotationText.Font.Size, "SIZE");
        ExportString(annotationText.Font.FamilyName, "FONT");
        ExportColor(annotationText.Font.Color, "COLR");
        ExportInt((int)annotationText.TextAlignment, "ALGN");
        ExportSize(annotationText.TextInset, "ISET");
        ExportSize(annotationText.FrameSize, "FRSZ");
        ExportPoint(new System.Windows.Point(annotationText.RelCen.X, -annotationText.RelCen.Y), "RCEN");
        ExportBool(annotationText.DrawFrame, "*FRM");
        ExportDouble(annotationText.FrameThickness, "THCK");
        ExportBool(annotationText.FillFrame, "FILL");
      }

      CloseContainer(saveData, null);
    }

    /// <summary>
    /// Writes a DATA block holding a count and one untagged entry per dataset; a null or empty list
    /// writes nothing.
    /// </summary>
    private void ExportDatasets(List<CMVolumetricDataset> datasets, string key)
    {
      if (datasets == null || datasets.Count == 0) return;
      BinaryWriter saveData = NewContainer();

      CurrentData.Write(datasets.Count);
      foreach (CMVolumetricDataset dataset in datasets)
      {
        ExportDataset(dataset);
      }

      CloseContainer(saveData, key);
    }

    /// <summary>
    /// Writes a dataset's display settings, raw input data, voxel grid size and packed voxels as
    /// one entry. NRAW comes before RAWD and NVOX before VOXD, so each size is stored ahead of the
    /// data it describes.
    /// </summary>
    private void ExportDataset(CMVolumetricDataset dataset)
    {
      BinaryWriter saveData = NewContainer();

      ExportString(dataset.Title, "TITL");
      ExportBool(dataset.Visible, "VISI");
      ExportInt((int)dataset.DisplayMode, "MODE");
      ExportInt((int)dataset.VoxelType, "VOX#");

      ExportInt((int)dataset.ColorScale, "SCAL");
      ExportBool(dataset.RemapColourScale, "RMAP");
      ExportColor(dataset.MinSurfaceColor, "COLR");
      ExportColor(dataset.MaxSurfaceColor, "MAXC");
      ExportColor(dataset.TruncationColor, "TRNC");

      ExportRange(dataset.Threshold, "THRS");
      ExportDouble(dataset.PointSize, "SIZE");
      ExportDouble(dataset.Opacity, "OPAC");
      ExportBool(dataset.LockDataRange, "LOCK");

      ExportIntVector(dataset.NumInputData, "NRAW");
      ExportRange(dataset.InputDataRange, "RANG");
      ExportBool(dataset.ShowAbsoluteValues, "*ABS");
      ExportBool(dataset.ShowSaturation, "*SAT");

      ExportVector(dataset.InputPlotRangeMin, "RMIN");
      ExportVector(dataset.InputPlotRangeMax, "RMAX");
      ExportBool(dataset.ShowExpandedView, "*EXP");

      ExportInputData(dataset);

      ExportIntVector(dataset.NumVoxels, "NVOX");
      ExportVoxels(dataset);

      CloseContainer(saveData, null);
    }

    private void ExportInputData(CMVolumetricDataset dataset)
    {
      // The reader tells the layout from the bytes per value: byte data (0 or 1 per voxel) keeps
      // one byte each, any other data a double each.
      double[] input = dataset.InputData ?? new double[0];
      if (dataset.VoxelType == CMVolumeVoxelType.kVolumeVoxelTypeByte)
      {
        byte[] bytes = new byte[input.Length];
        // Each double is cast to a byte, so 1.0 becomes 1 and 0.0 becomes 0.
        for (int i = 0; i < input.Length; i++) bytes[i] = (byte)input[i];
        ExportData(bytes, "RAWD");
      }
      else
      {
        // Other voxel types copy the doubles' raw memory at eight bytes per value; for example,
        // 1000 values give 8000 bytes.
        ExportData(ToByteArray(input), "RAWD");
      }
    }

    /// <summary>
    /// Pins the array so it cannot move during the copy, then copies Length × Marshal.SizeOf(T)
    /// bytes in native order. The handle is freed in finally even if the copy throws. Example: a
    /// double[3] yields 24 bytes, and an empty array yields none.
    /// </summary>
    private static byte[] ToByteArray<T>(T[] source)
    {
      GCHandle gch = GCHandle.Alloc(source, GCHandleType.Pinned);
      try
      {
        IntPtr pointer = gch.AddrOfPinnedObject();
        byte[] destination = new byte[source.Length * Marshal.SizeOf(typeof(T))];
        Marshal.Copy(pointer, destination, 0, destination.Length);
        return destination;
      }
      finally
      {
        if (gch.IsAllocated)
          gch.Free();
      }
    }

    /// <summary>
    /// Serializes one voxel as its Value followed by Visible and Selected as one byte each; how
    /// many bytes Value takes depends on its declared type.
    /// </summary>
    public byte[] ToArray(CMVoxelRec voxel)
    {
      MemoryStream memStream = new MemoryStream();
      BinaryWriter writer = new BinaryWriter(memStream);
      writer.Write(voxel.Value);
      writer.Write(voxel.Visible);
      writer.Write(voxel.Selected);

      return memStream.ToArray();
    }

    /// <summary>
    /// Packs NumVoxels.X × Y × Z voxels into VOXD. Byte voxels use three bits each (value above
    /// zero, visible, selected), grouped eight to every three bytes; float voxels use five bytes
    /// each. An unknown voxel type logs a warning and writes no VOXD tag.
    /// </summary>
    private void ExportVoxels(CMVolumetricDataset dataset)
    {
      int numVoxels = dataset.NumVoxels.X * dataset.NumVoxels.Y * dataset.NumVoxels.Z;

      uint size;
      switch (dataset.VoxelType)
      {
        case CMVolumeVoxelType.kVolumeVoxelTypeByte:
          //  Sequence is always 3 bits Value/Visibility/Selected
          size = (uint)Math.Ceiling((3.0 * numVoxels) / 8.0);
          // Worked example: 10 voxels need 30 bits, and ceil(30/8) = 4 bytes. Four is not a
          // multiple of three, so size becomes ceil(4/3) × 3 = 6, matching the two three-byte
          // groups the loop writes (eight voxels, then two).
          if (size%3 != 0)
          {
            //  Round up to nearest three bytes.
            size = (uint)Math.Ceiling(1.0*size/3.0)*3;
          }
          break;
        case CMVolumeVoxelType.kVolumeVoxelTypeFloat:
          uint voxelSize = 5;
          // Four value bytes plus one flag byte per voxel; for example, a 2×2×2 grid has 8 voxels
          // and needs 40 bytes.
          size = (uint)numVoxels * voxelSize;
          break;
        default:
          Logger.Instance.WarnFormat(CultureInfo.InvariantCulture, "Undefined voxel type {0}", dataset.VoxelType);
          return;
      }
      var saveData = new byte[size];

      if (dataset.VoxelType == CMVolumeVoxelType.kVolumeVoxelTypeByte)
      {
        uint nextChunk = 0;

        int iterator = 0; //  Number of voxels processed so far into the current 'word' array.

        int bitShift = 0; //  Number of bits to shift the voxel value

        int byteOffset = 0;

        // The voxel at place k within its group uses bits 3k to 3k+2 of nextChunk. For example,
        // the third voxel (k = 2) uses bits 6, 7 and 8, so it spans the first two bytes of its
        // group.
        for (int i = 0; i < numVoxels; i++)
        {
          if (dataset.Voxels[i].Value > 0)
          {
            nextChunk = BitSet(nextChunk, bitShift);
          }

          if (dataset.Voxels[i].Visible)
          {
            nextChunk = BitSet(nextChunk, bitShift+1);
          }

          if (dataset.Voxels[i].Selected)
          {
            nextChunk = BitSet(nextChunk, bitShift+2);
          }

          iterator++;
          bitShift+=3;

          // A group is flushed after eight voxels or at the last voxel. A partial final group
          // still takes three bytes, with its unused high bits left zero.
          if (iterator == 8 || i == (numVoxels-1))
          {
            //  Mask words into separate bytes
            byte b1 = ((byte)((nextChunk      ) & 0xFF));
            byte b2 = ((byte)((nextChunk >>  8) & 0xFF));
            byte b3 = ((byte)((nextChunk >> 16) & 0xFF));

            saveData[byteOffset  ] = b1;
            saveData[byteOffset+1] = b2;
            saveData[byteOffset+2] = b3;

            byteOffset+=3;

            iterator = 0;
            bitShift = 0;
            nextChunk = 0;
          }
        }

        ExportData(saveData, "VOXD");
      }
      else
      {
        //  Data values
        int byteOffset = 0;

        for (int i = 0; i < numVoxels; i++)
        {
          // Copies the first four bytes of the value's BitConverter bytes into the voxel's slot.
          Array.Copy(BitConverter.GetBytes(dataset.Voxels[i].Value), 0, saveData, byteOffset, 4);
          byteOffset += 4;

          // Flag byte: bit 1 means visible and bit 2 means selected, while bit 0 is left clear.
          // For example, a voxel that is both visible and selected gives 6.
          byte b4 = 0;
          if(dataset.Voxels[i].Visible)
          {
            b4 = BitSet(b4, 1);
          }

          if(dataset.Voxels[i].Selected)
          {
            b4 = BitSet(b4, 2);
          }
          saveData[byteOffset++] = b4;
        }

        ExportData(saveData, "VOXD");
      }
    }

    /// <summary>
    /// Writes a PLNS block holding a count and one untagged entry per plane; a null or empty list
    /// writes nothing.
    /// </summary>
    private void ExportLatticePlanes(List<CMLatticePlane> latticePlanes, string key)
    {
      if (latticePlanes == null || latticePlanes.Count == 0) return;
      BinaryWriter saveData = NewContainer();

      CurrentData.Write(latticePlanes.Count);
      foreach (CMLatticePlane latticePlane in latticePlanes)
      {
        ExportLatticePlane(latticePlane);
      }

      CloseContainer(saveData, key);
    }

    private void ExportLatticePlane(CMLatticePlane latticePlane)
    {
      BinaryWriter saveData = NewContainer();

      ExportVector(latticePlane.Indices, "iHKL");
      ExportDouble(latticePlane.DSpacing, "dHKL");
      CMVector planeOrigin = latticePlane.PointOnPlane;
      ExportVector(planeOrigin, "PLPT");
      ExportVector(latticePlane.FracNormal, "FNRM");
      ExportBool(latticePlane.ShowMultiple, "*SET");
      ExportBool(latticePlane.Show, "SHOW");
      ExportColor(latticePlane.Color, "COLR");
      ExportDouble(latticePlane.Opacity, "OPAC");

      CloseContainer(saveData, null);
    }


    //
    // mid-level subsubtype exporters
    //

    private void ExportColor(CMColor color, string key)
    {
      // A CMColor is written as four floats in RGBA order behind a length of 16, so each channel
      // is narrowed to float.
      ExportString(key);
      // Write(16) picks the int overload; its four bytes match the uint length that ExportData
      // writes.
      CurrentData.Write(16);
      CurrentData.Write((float)color.Red);
      CurrentData.Write((float)color.Green);
      CurrentData.Write((float)color.Blue);
      CurrentData.Write((float)color.Alpha);
    }

    private void ExportRange(CMRange range, string key)
    {
      ExportString(key);
      CurrentData.Write(16);
      CurrentData.Write(range.Min);
      CurrentData.Write(range.Max);
    }

    private void ExportReflectivity(CMReflectivity reflectivity, string key)
    {
      // A null reflectivity writes no tag. Otherwise four values follow a declared length of 28.
      if (reflectivity == null) return;

      ExportString(key);
      CurrentData.Write(28);
      CurrentData.Write(reflectivity.Ambient);
      CurrentData.Write(reflectivity.Diffuse);
      CurrentData.Write(reflectivity.Specular);
      CurrentData.Write(reflectivity.Focus);
    }

    private void ExportMatrix(CMMatrix matrix, string key)
    {
      // Writes the nine entries row by row behind a declared length of 72, in the same row-major
      // order ExportSymmetryOperator uses for rotations.
      ExportString(key);
      CurrentData.Write(72);

      //  Rotation matrix
      CurrentData.Write(matrix[0, 0]);
      CurrentData.Write(matrix[0, 1]);
      CurrentData.Write(matrix[0, 2]);
      CurrentData.Write(matrix[1, 0]);
      CurrentData.Write(matrix[1, 1]);
      CurrentData.Write(matrix[1, 2]);
      CurrentData.Write(matrix[2, 0]);
      CurrentData.Write(matrix[2, 1]);
      CurrentData.Write(matrix[2, 2]);
    }

    /// <summary>
    /// Writes a nested block with both colours, scale, angle and style; a null gradient writes no
    /// tag.
    /// </summary>
    private void ExportGradient(CMGradient grad, string key)
    {
      if (grad == null) return;
      BinaryWriter saveData = NewContainer();

      ExportColor(grad.StartColor, "COL1");
      ExportColor(grad.StopColor, "COL2");
      ExportDouble(grad.Scale, "SCAL");
      ExportDouble(grad.Angle, "ANGL");
      ExportInt((int)grad.Style, "STYL");

      CloseContainer(saveData, key);
    }

    private void ExportVector(CMVector vector, string key)
    {
      // Writes X, Y and Z behind a declared length of 24.
      ExportString(key);
      CurrentData.Write(24);
      CurrentData.Write(vector.X);
      CurrentData.Write(vector.Y);
      CurrentData.Write(vector.Z);
    }

    private void ExportIntVector(CMIntVector vector, string key)
    {
      // Writes the three components behind a declared length of 12.
      ExportString(key);
      CurrentData.Write(12);
      CurrentData.Write(vector.X);
      CurrentData.Write(vector.Y);
      CurrentData.Write(vector.Z);
    }

    #endregion

    #region Basic exporters

    /// <summary>
    /// Creates a writer over a new, growable MemoryStream. Callers later read the bytes back
    /// through BaseStream as MemoryStream and ToArray.
    /// </summary>
    private static BinaryWriter ByteArrayToBinaryWriter()
    {
      MemoryStream stream = new MemoryStream();
      BinaryWriter writer = new BinaryWriter(stream);
      writer.BaseStream.Position = 0;
      return writer;
    }

    /// <summary>
    /// Core block writer: tag bytes, a uint length, then the data. With a null or empty key only
    /// the length and data are written, which is how list entries and container contents are
    /// stored.
    /// </summary>
    private void ExportData(byte[] subData, string key)
    {
      ExportString(key);
      uint subSize = (uint)subData.Length;
      CurrentData.Write(subSize);
      CurrentData.Write(subData);
    }

    /// <summary>
    /// The length is the UTF-8 byte count, not the char count; "Å" has one char but writes 2 bytes
    /// and a length of 2. Null and empty both give length 0 with no bytes after it.
    /// </summary>
    private void ExportString(string s, string key)
    {
      ExportString(key);
      if (s == null) s = string.Empty;
      byte[] UTF8Bytes = System.Text.Encoding.UTF8.GetBytes(s);
      CurrentData.Write(UTF8Bytes.Length);
      if (s.Length > 0) ExportString(s);
    }

    /// <summary>
    /// Declares a length of 1; BinaryWriter encodes the char with its default UTF-8 encoding.
    /// </summary>
    private void ExportChar(char charValue, string key)
    {
      ExportString(key);
      CurrentData.Write(1u);

      CurrentData.Write(charValue);
    }

    /// <summary>
    /// BinaryWriter writes a bool as one byte, matching the declared length of 1.
    /// </summary>
    private void ExportBool(bool boolValue, string key)
    {
      ExportString(key);
      CurrentData.Write(1u);

      CurrentData.Write(boolValue);
    }

    private void ExportInt(int intValue, string key)
    {
      ExportString(key);
      CurrentData.Write(4u);

      CurrentData.Write(intValue);
    }

    private void ExportFloat(float floatValue, string key)
    {
      ExportString(key);
      CurrentData.Write(4u);

      CurrentData.Write(floatValue);
    }

    /// <summary>
    /// Narrows the double to a 4-byte float, so precision beyond float is lost in the file.
    /// </summary>
    private void ExportFloat(double floatValue, string key)
    {
      ExportString(key);
      CurrentData.Write(4u);
      CurrentData.Write((float)floatValue);
    }

    private void ExportDouble(double doubleValue, string key)
    {
      ExportString(key);
      CurrentData.Write(8u); //NOTE: assumes sizeof double is 8
      CurrentData.Write(doubleValue);
    }

    /// <summary>
    /// Layout: string count, then for each string its UTF-8 byte length and its chars.
    /// Write(char[]) encodes with the writer's default UTF-8, so the bytes written match each
    /// length.
    /// </summary>
    private void ExportStrings(string[] strings, string key)
    {
      BinaryWriter stream = ByteArrayToBinaryWriter();

      stream.Write(strings.Length);
      for (int i = 0; i < strings.Length; i++)
      {
        byte[] UTF8Bytes = System.Text.Encoding.UTF8.GetBytes(strings[i]);
        stream.Write(UTF8Bytes.Length);
        stream.Write(strings[i].ToCharArray());
      }

      ExportData((stream.BaseStream as MemoryStream).ToArray(), key);
    }

    /// <summary>
    /// Writes X, Y, Width and Height as four doubles, 32 bytes.
    /// </summary>
    private void ExportRect(System.Windows.Rect rect, string key)
    {
      ExportString(key);
      CurrentData.Write(32);
      CurrentData.Write(rect.X);
      CurrentData.Write(rect.Y);
      CurrentData.Write(rect.Width);
      CurrentData.Write(rect.Height);
    }

    /// <summary>
    /// A WPF Color is written as its four scRGB float channels in RGBA order, 16 bytes.
    /// </summary>
    private void ExportColor(Color color, string key)
    {
      ExportString(key);
      CurrentData.Write(16);
      CurrentData.Write(color.ScR);
      CurrentData.Write(color.ScG);
      CurrentData.Write(color.ScB);
      CurrentData.Write(color.ScA);
    }

    /// <summary>
    /// Writes X and Y as two doubles, 16 bytes.
    /// </summary>
    private void ExportPoint(System.Windows.Point point, string key)
    {
      ExportString(key);
      CurrentData.Write(16);
      CurrentData.Write(point.X);
      CurrentData.Write(point.Y);
    }

    private void ExportSize(System.Windows.Size size, string key)
    {
      ExportString(key);
      CurrentData.Write(16);
      CurrentData.Write(size.Width);
      CurrentData.Write(size.Height);
    }

    /// <summary>
    /// Layout: point count, then an X, Y pair for each point.
    /// </summary>
    private void ExportPoints(IList<DataPoint> points, string key)
    {
      BinaryWriter stream = ByteArrayToBinaryWriter();

      stream.Write(points.Count);

      for (int i = 0; i < points.Count; i++)
      {
        stream.Write(points[i].X);
        stream.Write(points[i].Y);
      }

      ExportData((stream.BaseStream as MemoryStream).ToArray(), key);
    }

    /// <summary>
    /// Encodes the image as JPEG at quality 75; nothing is written when the image or its Image is
    /// null. The using block disposes the Bitmap returned by image.Image once it has been encoded.
    /// </summary>
    private void ExportImage(CMImage image, string key)
    {
      if (image != null && image.Image != null)
      {
        using (MemoryStream stream = new MemoryStream())
        {
          using (Bitmap bitmap = image.Image)
          {
            EncoderParameters encoderParameters = new EncoderParameters(1);
            encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 75L);

            if (bitmap != null)
              bitmap.Save(stream, DocumentExporter.GetEncoderInfo("image/jpeg"), encoderParameters);
          }
          ExportData(stream.ToArray(), key);
        }
      }
    }

    /// <summary>
    /// Searches the installed GDI+ encoders one by one for the given MIME type and returns null
    /// when none matches.
    /// </summary>
    private static ImageCodecInfo GetEncoderInfo(string mimeType)
    {
      int j;
      ImageCodecInfo[] encoders;
      encoders = ImageCodecInfo.GetImageEncoders();
      for (j = 0; j < encoders.Length; ++j)
      {
        if (encoders[j].MimeType == mimeType)
          return encoders[j];
      }
      return null;
    }

    /// <summary>
    /// Writes style as an int, then stretch and weight, behind a declared length of 12.
    /// </summary>
    void ExportFontStyle(CMFontStyle fontStyle, string key)
    {
      ExportString(key);
      CurrentData.Write(12);

      CurrentData.Write((int)fontStyle.Style);
      CurrentData.Write(fontStyle.Stretch);
      CurrentData.Write(fontStyle.Weight);
    }

    // untagged

    private void ExportString(string s)
    {
      // Untagged: writes only the UTF-8 bytes with no length. It is used for tags, where a null or
      // empty key writes nothing at all.
      if (!string.IsNullOrEmpty(s))
      {
        byte[] UTF8Bytes = System.Text.Encoding.UTF8.GetBytes(s);
        CurrentData.Write(UTF8Bytes);
      }
    }

    /// <summary>
    /// Writes the bool as one byte with no tag or length.
    /// </summary>
    private void ExportBool(bool boolValue)
    {
      CurrentData.Write(boolValue);
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Pushes the current writer and makes a fresh in-memory writer current. Every call must be
    /// followed by exactly one CloseContainer with the returned writer, in nested order, or later
    /// data lands in the wrong block.
    /// </summary>
    private BinaryWriter NewContainer()
    {
      var oldData = CurrentData;
      SaveCurrentData.Push(oldData);
      var newData = ByteArrayToBinaryWriter();
      return (CurrentData = newData);
    }

    /// <summary>
    /// Pops the enclosing writer and writes the finished container into it under key. A null key
    /// stores it as an untagged length plus data.
    /// </summary>
    private void CloseContainer(BinaryWriter saveDataArea, string key)
    {
      CurrentData = SaveCurrentData.Pop();
      ExportData((saveDataArea.BaseStream as MemoryStream).ToArray(), key);
    }

    /// <summary>
    /// Returns x with bit bitNum set; for example, BitSet(2, 2) gives 6.
    /// </summary>
    private byte BitSet(byte x, int bitNum)
    {
      return (byte)(x | (byte)(1 << bitNum));
    }

    private uint BitSet(uint x, int bitNum)
    {
      return x | (uint)(1 << bitNum);
    }

    /// <summary>
    /// Molecules save all their atoms, while crystals save only AtomsInRange(). Builds AtomToAtomID
    /// with IDs 0, 1, 2 and so on in list order. An empty or null list leaves the map null, which
    /// the three filter methods treat as no filtering.
    /// </summary>
    private List<CMAtom> AtomsToSaveForStructure(CMStructure structure)
    {
      List<CMAtom> atomsToSave = null;

      if (structure.IsMolecule)
      {
        atomsToSave = structure.Atoms.ToList();
      }
      else
      {
        atomsToSave = (structure as CMCrystal).AtomsInRange();
      }

      if (atomsToSave != null && atomsToSave.Count > 0)
      {
        AtomToAtomID = new Dictionary<CMAtom, uint>();
        uint i = 0;
        foreach (CMAtom atom in atomsToSave)
        {
          AtomToAtomID[atom] = i++;
        }
      }

      return atomsToSave;
    }

    /// <summary>
    /// Molecules, or crystals with no saved atoms, return the structure's own list unfiltered.
    /// Otherwise only vectors whose host atom has an ID are kept.
    /// </summary>
    private List<CMAtomVector> AtomVectorsToSaveForStructure(CMStructure structure)
    {
      if (structure.IsMolecule || AtomToAtomID == null)
      {
        return structure.AtomVectors;
      }
      else
      {
        // only export vectors with existing host atoms
        List<CMAtomVector> vectors = new List<CMAtomVector>();
        foreach (var vector in structure.AtomVectors)
        {
          if (AtomToAtomID.ContainsKey(vector.HostAtom))
          {
            vectors.Add(vector);
          }
        }
        return vectors;
      }
    }

    /// <summary>
    /// Molecules, or crystals with no saved atoms, return every bond. Otherwise a bond is kept only
    /// when both of its atoms have IDs.
    /// </summary>
    private List<CMBond> BondsToSaveForStructure(CMStructure structure) 
    {
      if (structure.IsMolecule || AtomToAtomID == null)
      {
        return structure.Bonds.ToList();
      }
      else
      {
        // only export bonds with existing host atoms
        List<CMBond> bonds = new List<CMBond>();
        foreach (var bond in structure.Bonds)
        {
          if (AtomToAtomID.ContainsKey(bond.Atom1) && AtomToAtomID.ContainsKey(bond.Atom2))
          {
            bonds.Add(bond);
          }
        }
        return bonds;
      }
    }

    /// <summary>
    /// For crystals with saved atoms, a polyhedron is kept only if its host, when set, and every
    /// vertex have IDs; a null Vertices list drops it. Example: a polyhedron with six vertices, one
    /// of which lies outside the saved range, is left out entirely.
    /// </summary>
    private List<CMPolyhedron> PolyhedraToSaveForStructure(CMStructure structure) 
    {
      if (structure.IsMolecule || AtomToAtomID == null)
      {
        return structure.Polyhedra.ToList();
      }
      else
      {
        // only export polyhedra with existing host atoms
        List<CMPolyhedron> polyhedra = new List<CMPolyhedron>();
        foreach (var polyhedron in structure.Polyhedra)
        {
          // can have a null host, which is legit
          if (polyhedron.HostAtom != null)
          {
            if (!AtomToAtomID.ContainsKey(polyhedron.HostAtom))
            {
              continue;
            }
          }

          var vertices = polyhedron.Vertices;
          if (vertices == null)
          {
            continue;
          }

          bool haveAllVertices = true;
          foreach (var vert in vertices)
          {
            if (!AtomToAtomID.ContainsKey(vert))
            {
              haveAllVertices = false;
              break;
            }
          }

          if (haveAllVertices)
          {
            polyhedra.Add(polyhedron);
          }
        }
        return polyhedra;
      }
    }

    #endregion
  }
}
