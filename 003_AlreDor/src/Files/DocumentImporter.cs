/*
 * Reads a tagged binary document into structures, window settings, preview images and summary
 * values. LoadDataDictionary first splits the stream into records, each a four-character tag and a
 * block of bytes, and keeps them in DataDictionary. Every other member decodes entries from that
 * map, so Import, LoadMetadata or PreviewImage must run before the metadata getters and preview
 * members have anything to return. Import checks the stored format number against
 * FileFormatVersion, then loads the window state, the structure list indices and each structure. A
 * structure is rebuilt in a fixed order because later records refer to earlier ones by index
 * through CurrentStructure: settings and orientation matrix first, then crystal cell and sites,
 * atoms, bond specifications, bonds, polyhedra, vectors, annotations and volumetric data. The load
 * methods catch and log exceptions and report failure by returning false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MelteVan;
using AlreDor.Model;
using CMUtils;
using CMUtils.CustomExtensions;
using CMUtils.Internal;
using AlreDor.Utils;

namespace AlreDor.Files
{
	public class DocumentImporter : FileImporter
	{
		/// <summary>
		/// Highest format number Import accepts. CheckVersion rejects any file whose "FVER" value
		/// is larger, so a stored 11 fails against 10, while 10 or lower passes.
		/// </summary>
		public static int FileFormatVersion = 10;
		/// <summary>
		/// Map from four-character tag to the raw bytes of the top-level record. LoadDataDictionary
		/// clears and refills it on each load, and the getters and preview members decode from it
		/// without rereading the file.
		/// </summary>
		private CMDataDictionary DataDictionary;
		/// <summary>
		/// Reader over the stream currently being loaded. Each load method assigns it inside its
		/// own using block, so the reader is disposed when that method returns.
		/// </summary>
		private BinaryReader DataFile;
		/// <summary>
		/// Structure being decoded. LoadStructure sets it before reading sub-records so the atom,
		/// bond, polyhedron, vector and lattice-plane loaders can resolve indices and the
		/// orientation matrix against it.
		/// </summary>
		private CMStructure CurrentStructure;
		/// <summary>
		/// Reflectivity defaults taken from the current structure. Atoms, bonds and polyhedra whose
		/// records have no "REFL" entry inherit these values.
		/// </summary>
		private CMReflectivity AtomReflectivity;
		private CMReflectivity BondReflectivity;
		private CMReflectivity PolyReflectivity;
		/// <summary>
		/// Width that VelriRia.WindowsUtil.ConvertSizeToWPFUnits returns for a 1×1 size, divided by
		/// a width of 1. LoadPlotSpecs divides the stored plot scale by this ratio, so with a ratio
		/// of 0.75 a stored scale of 3 becomes 4.
		/// </summary>
		private static double ScaleFactor = VelriRia.WindowsUtil.ConvertSizeToWPFUnits(new System.Windows.Size(1, 1)).Width / new System.Drawing.Size(1, 1).Width;
		private string FirstStructureNotes = null;
		private bool MacPlatform = false;
		Dictionary<uint, CMAtom> AtomNumber = new Dictionary<uint, CMAtom>();

		public override bool IsNativeFormat
		{ get { return true; } }
		/// <summary>
		/// Gives -1 when no window state was loaded.
		/// </summary>
		public override int PrimarySelectionIndex
		{ get { return this.WindowState != null ? this.WindowState.PrimarySelectionIndex : -1; } }
		public override CMStructure StructureWithPrimarySelection
		{
			get
			{
				// A valid selection index returns that structure and -1 returns the first one. Any
				// other index, or missing window state or structures, gives null.
				if (WindowState != null && Structures != null)
				{
					if (WindowState.PrimarySelectionIndex >= 0 && WindowState.PrimarySelectionIndex < Structures.Count)
						return Structures[WindowState.PrimarySelectionIndex];
					else if (WindowState.PrimarySelectionIndex == -1)
						return Structures.First();
				}
				return null;
			}
		}
		public override string Notes
		{
			get
			{
				// Reads "NOTE" as RTF from the first structure dictionary, with an empty string as
				// fallback. The result is null when the map has no "STRS" block.
				var dict = DataForFirstStructure();
				if (dict != null)
				{
					var value = dict.ReadRTF("NOTE", string.Empty);
					return value;
				}
				return null;
			}
		}
		public override string[] Keywords
		{ 
			get 
			{ 
				// Reads "KWRD" from the first structure dictionary, following the same null rule
				// as Notes.
				var dict = DataForFirstStructure();
				if (dict != null) 
				{
					var value = dict.ReadStrings("KWRD");
					return value; 
				}
				return null;
			} 
		}
		/// <summary>
		/// Filled from the "STRI" block during Import. It stays null when the block is absent or
		/// its count is zero.
		/// </summary>
		public List<uint> StructureListIndices { get; private set; }

		public DocumentImporter() : this(null) { }
		public DocumentImporter(string path = null) : base(path, false) 
		{
			StructureListIndices = null;
			// Starts as an empty map so that HasDocumentPreview and the getters can be called
			// before any load; until a load fills it they report nothing.
			DataDictionary = new CMDataDictionary();
		}

		// Main import (or install) method - can return false if there is a problem
		public override bool Import(Stream stream, string name)
		{
			// The stream passed in is disposed when this returns. The steps must run in order: the
			// map has to be filled before the version check, and the check has to pass before any
			// structure is decoded. A newer format returns false with Error and ErrorDetail set.
			// Any exception during decoding is logged and also turns into false.
			try
			{
				Stopwatch loadDocumentTimer = Stopwatch.StartNew();

				using (stream)
				using (DataFile = new BinaryReader(stream))
				{
					if (LoadDataDictionary())
					{
						if (CheckVersion())
						{
							WindowState = LoadWinState();
							StructureListIndices = LoadStructureListIndices();
							// Structures is null when there is no "STRS" block. Otherwise it holds
							// each structure whose type LoadStructure could decode.
							Structures = LoadStructures();

							Logger.Instance.DebugFormat(CultureInfo.InvariantCulture, "Document imported in {0}", loadDocumentTimer.Elapsed.TotalSeconds);

							return true;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Warn($"Error importing CMDX file: {e.Message}");
			}
			return false;
		}

		// Only import some metadata (mostly preview images)
		public override bool LoadMetadata()
		{
			// Fills only the tag map and leaves window state and structures unloaded. That is
			// enough for the preview members and the getters that decode from DataDictionary. It
			// returns false only when opening or reading the file throws.
			try
			{
				using (Stream stream = new FileStream(this.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) 
				using (DataFile = new BinaryReader(stream))
				{
					if (LoadDataDictionary())
						return true;
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Warn($"Error loading metada CMDX file: {e.Message}");
			}
			return false;
		}

		/// <summary>
		/// Opens the file itself and returns null at once when the file does not exist. Otherwise
		/// it tries the document preview, then the first structure preview, then the icon. The
		/// finally block also swaps in the icon when an exception left no image.
		/// </summary>
		public override MemoryStream PreviewImage()
		{
			MemoryStream memStream = null;
			if (!File.Exists(this.FilePath)) return null;

			try
			{
				using (var fs = new FileStream(this.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (DataFile = new CMBinaryReader(fs))
				{
					if (LoadDataDictionary())
					{
						// Window state is loaded here as well as the tag map, so
						// PrimarySelectionIndex is usable after a preview call.
						WindowState = LoadWinState(); 
						
						memStream = DocumentPreview();
						if (memStream == null)
							memStream = FirstStructurePreview();
						if (memStream == null)
							memStream = IconImage();
						
						return memStream;
					}
				}
			}
			catch (Exception e)
			{
				System.Console.WriteLine("Exception caught in DocumentImporter.PreviewImage: {0}", e.Message);
				System.Console.WriteLine(e.StackTrace);
			}
			finally
			{
				if (memStream == null) memStream = IconImage();
			}
			return memStream;
		}

		// Does a CMDX have a user-made document view for its preview, as opposed to an automatically generated structure image?
		public override bool HasDocumentPreview()
		{
			// Answers from whatever map the last load left. Before any load the map is empty, so
			// this gives false.
			return DataDictionary.ContainsKey("PREV");
		}

		/// <summary>
		/// The document preview comes first, followed by every structure preview from
		/// StructurePreviews. The list is empty when no image is stored.
		/// </summary>
		public override List<MemoryStream> PreviewImages()
		{
			var memStrms = new List<MemoryStream>();
			MemoryStream documentPreview = DocumentPreview();
			if (documentPreview != null) memStrms.Add(documentPreview);

			List<MemoryStream> structurePreviews = StructurePreviews(false);
			if (structurePreviews != null)
				memStrms.AddRange(structurePreviews);
			return memStrms;
		}
		/// <summary>
		/// Null when the top-level map has no "PREV" image.
		/// </summary>
		private MemoryStream DocumentPreview()
		{
			if (DataDictionary.ContainsKey("PREV"))
				return DataDictionary.ReadImageStream("PREV");
			return null;
		}
		public override MemoryStream IconImage()
		{
			return this.GetIcon("cmdx");
		}
		private MemoryStream FirstStructurePreview()
		{
			var previews = StructurePreviews(true);
			if (previews != null)
			{
				return previews.FirstOrDefault();
			}
			return null;
		}

		/// <summary>
		/// Null when there is no "STRS" block. Each structure dictionary that has a "PREV" image
		/// adds one stream. A visible structure's preview is inserted at index 0, so among several
		/// visible structures the last one met ends up first; hidden ones keep file order at the
		/// end. With stopAfterFirst the loop ends at the first structure that has a preview.
		/// </summary>
		private List<MemoryStream> StructurePreviews(bool stopAfterFirst)
		{
			byte[] structBuf = null;
			// get all structure dictionaries
			if (DataDictionary.TryGetValue("STRS", out structBuf) == false)
				return null;

			List<MemoryStream> previews = new List<MemoryStream>();
			var structDicts = CMDataDictionary.SplitData(structBuf);
			foreach (var dict in structDicts)
			{
				MemoryStream memStream = dict.ReadImageStream("PREV");
				FirstStructureNotes = dict.ReadRTF("NOTE", string.Empty);
				FirstStructureNotes = StringUtils.RTFToText(FirstStructureNotes);
				if (memStream != null)
				{
					bool visible = dict.ReadBoolean("VISI", null);
					if (visible == true)
						previews.Insert(0, memStream);
					else
						previews.Add(memStream);
					if (stopAfterFirst)
						break;
				}
			}
			return previews;
		}

		/// <summary>
		/// Shared by the single-structure getters. It splits the whole "STRS" block on each call
		/// and returns the first dictionary, or null.
		/// </summary>
		private CMDataDictionary DataForFirstStructure()
		{
			byte[] structBuf = null;
			// get all structure dictionaries
			if (DataDictionary.TryGetValue("STRS", out structBuf) == false)
				return null;

			// get the first one			
			var structDicts = CMDataDictionary.SplitData(structBuf);
			if (structDicts != null)
			{
				return structDicts.FirstOrDefault();
			}
			return null;
		}

		public override List<string> Formulae
		{
			get 
			{
				byte[] structBuf = null;
				// get all structure dictionaries
				if (DataDictionary.TryGetValue("STRS", out structBuf) == false)
					return null;

				// Adds one entry per structure dictionary, in file order, each being the "CFOR"
				// string with a space appended.
				var structDicts = CMDataDictionary.SplitData(structBuf);
				if (structDicts != null)
				{
					var first = string.Empty;
					List<string> results = new List<string>();
					foreach (var dict in structDicts)
					{
						var val = dict.ReadString("CFOR");
						val += " ";
						first += val;
						if (!string.IsNullOrEmpty(val))
							results.Add(val);
						else
							results.Add("?");
					}
					return results;
				}
				return null;
			}
		}
		public override string SpaceGroupString
		{
			get 
			{
				// Reads "SPGR" from the first structure; null without structure data.
				var dict = DataForFirstStructure();
				if (dict != null)
				{
					var val = dict.ReadString("SPGR");
					return val;
				}
				return null;
			}
		}

		public override double Volume
		{
			get
			{
				// Falls back to 0 both when "CVOL" is missing and when there is no structure data;
				// Density follows the same rule for "DENS".
				var dict = DataForFirstStructure();
				if (dict != null)
				{
					var val = dict.ReadDouble("CVOL", 0);
					return val;
				}
				return 0;
			}
		}
		public override double Density
		{
			get
			{
				var dict = DataForFirstStructure();
				if (dict != null)
				{
					var val = dict.ReadDouble("DENS", 0);
					return val;
				}
				return 0;
			}
		}

		public override bool ContainsCrystal { get { return ContainsStructureType("Crystal"); } }
		public override bool ContainsMolecule { get { return ContainsStructureType("Molecule"); } }
		/// <summary>
		/// Compares each structure's "TYPE" string exactly, so "crystal" in lower case does not
		/// match. A structure dictionary with no type ends the scan with false, even if a later one
		/// would match.
		/// </summary>
		private bool ContainsStructureType(string structureType)
		{
			byte[] structBuf = null;
			if (DataDictionary.TryGetValue("STRS", out structBuf) == false)
				return false;

			var structDicts = CMDataDictionary.SplitData(structBuf);
			if (structDicts == null)
				return false;

			foreach (var dict in structDicts)
			{
				var typeString = dict.ReadString("TYPE");
				if (string.IsNullOrEmpty(typeString))
					return false;
				if (typeString.Equals(structureType))
				{
					return true;
				}
			}
			return false;
		}

		private bool CheckVersion()
		{
			// The version is the 32-bit integer in the first four bytes of "FVER", decoded by
			// BitConverter in the machine's byte order.
			byte[] verRec = DataDictionary["FVER"];
			int ver = BitConverter.ToInt32(verRec, 0);
			if (ver > DocumentImporter.FileFormatVersion)
			{
				this.Error = "Unknown file format";
				this.ErrorDetail = string.Format(CultureInfo.InvariantCulture, "Sorry, this file was saved in a newer file format ({0}), which this program is unable to read.", ver);
				return false;
			}
			else
			{
				// MacPlatform becomes true only for a "PLAT" value of exactly "Mac"; any other
				// value, or no entry, leaves it false.
				byte[] platBuffer;
				if (this.DataDictionary.TryGetValue("PLAT", out platBuffer))
				{
					string platformString = DataDictionary.ReadString("PLAT");
					if (platformString == "Mac")
						MacPlatform = true;
				}
			}
			return true;
		}
		/// <summary>
		/// The top level is a sequence of records, each a four-character tag, a 32-bit size read
		/// little-endian by BinaryReader, and that many bytes. Reading stops at a "STOP" tag, whose
		/// size is read but whose data is not, or at the end of the stream. If a header is cut
		/// short, ReadInt32 throws and the caller catches it. If a data block is cut short,
		/// ReadBytes returns fewer bytes than the size.
		/// </summary>
		private bool LoadDataDictionary()
		{
			// Cleared first because the same importer can be reused across loads, and tags from an
			// earlier file would otherwise remain.
			DataDictionary.Clear();
			while (DataFile.BaseStream.Position < DataFile.BaseStream.Length)
			{
				// Get section tag
				string tag = new string(DataFile.ReadChars(4));
				// Get section size
				int size = DataFile.ReadInt32();
				// Test for STOP tag
				if (tag.Equals("STOP"))
				{
					break;
				}
				// Load data block
				byte[] dataBlock = DataFile.ReadBytes(size);
				// Put data into dictionary
				DataDictionary.Add(tag, dataBlock);
			}
			// The return value is constant. Callers learn of a failure only through an exception.
			return true;
		}

		/// <summary>
		/// Returns null without a "WINS" block. Each setting comes from the nested dictionary, with
		/// the second argument used when its tag is absent. Several defaults pass in the object's
		/// own current value, so a missing tag leaves that value unchanged.
		/// </summary>
		private CMWindowState LoadWinState()
		{
				if (DataDictionary.ContainsKey("WINS") == false)
					return null;
				byte[] dataBlock = DataDictionary["WINS"];
				CMDataDictionary decoder = CMDataDictionary.FromData(dataBlock);
				var winState = new CMWindowState();
				//get the settings, or use some defaults
				winState.ShowLegend = decoder.ReadBoolean("*LGN", true);
				winState.ShowScaleBar = decoder.ReadBoolean("*SCB", true);
				// The dock choice defaults to enum value 3. These three legend settings are
				// discarded when an "LGND" record exists further down, because LoadLegend then
				// assigns a whole new CMLegend.
				winState.Legend.LegendDockChoice = CMUtils.EnumConverter<CMDockChoice>.ToEnum(decoder.ReadInt("LGN#", 3));
				winState.Legend.ShowLegendFrame = decoder.ReadBoolean("LGF?", false);
				winState.Legend.ShowLegendBackground = decoder.ReadBoolean("LGB?", false);
				winState.ShowStructuresList = decoder.ReadBoolean("*SBR", default(bool?));
				winState.ShowInspector = decoder.ReadBoolean("*INS", default(bool?));
				winState.ShowLog = decoder.ReadBoolean("*LOG", default(bool?));
				winState.ShowToolstrip = decoder.ReadBoolean("*TLS", default(bool?));
				winState.StructuresListMode = CMUtils.EnumConverter<CMStructuresListMode>.ToEnum(decoder.ReadInt("SLM#", default(int?)));
				winState.StructuresListWidth = decoder.ReadFloat("SBRW");
				winState.LogRelativeHeight = decoder.ReadFloat("LOGH");
				winState.UseVerticalLayout = decoder.ReadBoolean("VERT", false);
				winState.VisibleInspectorPanes = decoder.ReadStrings("VIPN").ToList();
				winState.InspectorTabChoice = decoder.ReadString("ITab");
				// The stored rectangle is rebuilt from its location and size before being
				// assigned.
				System.Windows.Rect winRect = decoder.ReadRect("RECT");
				winState.WindowFrame = new System.Windows.Rect(winRect.Location, winRect.Size);
				winState.PrimarySelectionIndex = decoder.ReadInt("PRMS", default(int?));
				winState.AnimationTimePerStructure = decoder.ReadDouble("ATPS", winState.AnimationTimePerStructure);
				winState.AnimationLoopBackAndForth = decoder.ReadBoolean("ALBF", winState.AnimationLoopBackAndForth);
				winState.AnimationSyncScale = decoder.ReadBoolean("ASYS", winState.AnimationSyncScale);
				winState.AnimationSyncRotation = decoder.ReadBoolean("ASYR", winState.AnimationSyncRotation);
				winState.AnimationAutoRotate = decoder.ReadBoolean("AARO", winState.AnimationAutoRotate);
				winState.IsMaximized = decoder.ReadBoolean("WMAX", winState.IsMaximized);
				//scale bar and legend data
				if (decoder.ContainsKey("SCBR"))
				{
					// The scale bar and legend are nested dictionaries; each replaces the default
					// object only when its record exists and is not null.
					var sbRecord = decoder["SCBR"];
					if (sbRecord != null)
						winState.ScaleBar = this.LoadScaleBar(sbRecord);
				}
				if (decoder.ContainsKey("LGND"))
				{
					var ldRecord = decoder["LGND"];
					if (ldRecord != null)
						winState.Legend = this.LoadLegend(ldRecord);
				}
				// return the window state as is
				return winState;
		}

		/// <summary>
		/// A font name not found in SystemFontNames falls back to "Verdana", and the size defaults
		/// to 10. The font object is built last from these two values.
		/// </summary>
		private CMScaleBar LoadScaleBar(byte[] dataBlock)
		{
			CMDataDictionary decoder = CMDataDictionary.FromData(dataBlock);
			var aScaleBar = new CMScaleBar();
			aScaleBar.IsSelected = decoder.ReadBoolean("SEL?", default(bool?));
			aScaleBar.Color = decoder.ReadColor("COLR", null);
			string fontName = decoder.ReadString("FONT");
			if(!SystemFontNames.Contains(fontName))
				fontName = "Verdana";
			double fontSize = decoder.ReadDouble("FSIZ", 10);
			aScaleBar.DockChoice = CMUtils.EnumConverter<CMDockChoice>.ToEnum(decoder.ReadInt("DOCK", default(int?)));
			aScaleBar.GuideLength = decoder.ReadDouble("GLEN", default(double?));
			aScaleBar.InsetAmount = decoder.ReadDouble("ISET", default(double?));
			aScaleBar.Thickness = decoder.ReadDouble("THCK", default(double?));
			aScaleBar.UseShadow = decoder.ReadBoolean("SHD?", default(bool?));
			aScaleBar.UseOutline = decoder.ReadBoolean("OUT?", default(bool?));
			aScaleBar.Font = new VelriRia.CMFont(fontName) { Size = fontSize };
			return aScaleBar;
		}

		/// <summary>
		/// Uses the same font fallback as LoadScaleBar, "Verdana" at size 10, but reads the frame
		/// and background flags from "FRM?" and "BCK?".
		/// </summary>
		private CMLegend LoadLegend(byte[] dataBlock)
		{
			CMDataDictionary decoder = CMDataDictionary.FromData(dataBlock);
			var aLegend = new CMLegend();
			aLegend.IsSelected = decoder.ReadBoolean("SEL?", default(bool?));
			string fontName = decoder.ReadString("FONT");
			if(!SystemFontNames.Contains(fontName))
				fontName = "Verdana";
			double fontSize = decoder.ReadDouble("FSIZ", 10d);
			aLegend.LegendDockChoice = CMUtils.EnumConverter<CMDockChoice>.ToEnum(decoder.ReadInt("DOCK", default(int?)));
			aLegend.ShowLegendFrame = decoder.ReadBoolean("FRM?", default(bool?));
			aLegend.ShowLegendBackground = decoder.ReadBoolean("BCK?", default(bool?));
			aLegend.Font = new VelriRia.CMFont(fontName) { Size = fontSize };
			return aLegend;
		}

		/// <summary>
		/// The block holds a signed count followed by that many unsigned 32-bit values. A count of
		/// 0 gives null rather than an empty list.
		/// </summary>
		private List<uint> LoadStructureListIndices()
		{
			if (DataDictionary.ContainsKey("STRI") == false) 
				return null;
			var dataBlock = DataDictionary["STRI"];
			CMBinaryReader decoder = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			int count = decoder.ReadEndiannessInt32();
			if (count == 0) 
				return null;
			List<uint> list = new List<uint>(count);
			for (int itemIdx = 0; itemIdx < count; itemIdx++)
			{
				uint item = decoder.ReadEndiannessUInt32();
				list.Add(item);
			}
			return list;
		}

		/// <summary>
		/// Splits "STRS" into one dictionary per structure. It keeps only the structures
		/// LoadStructure could decode, so the result can be shorter than the number stored.
		/// </summary>
		private List<CMStructure> LoadStructures()
		{
			if (DataDictionary.ContainsKey("STRS") == false)
				return null;

			var dataBlock = DataDictionary["STRS"];
			var datas = CMDataDictionary.SplitData(dataBlock);
			List<CMStructure> list = new List<CMStructure>();
			foreach (var data in datas)
			{
				CMStructure item = this.LoadStructure(data);
				if (item != null)
				{
					list.Add(item);
				}
			}
			return list;
		}

		/// <summary>
		/// Returns null when "TYPE" is missing or is neither "Molecule" nor "Crystal". The order
		/// below matters. The orientation matrix "OMAT" must be set before atoms and lattice planes
		/// use it. Sites must exist before crystal atoms, atoms before bonds, polyhedra and
		/// vectors, and bond specifications before bonds.
		/// </summary>
		private CMStructure LoadStructure(CMDataDictionary decoder)
		{
			CMStructure structure = null;
			// Cleared first so a record with an unknown type does not leave the previous structure
			// current.
			this.CurrentStructure = null;

			string type = decoder.ReadString("TYPE");
			if (!String.IsNullOrEmpty(type))
			{
				if (type.Equals("Molecule"))
				{
					structure = NewMolecule();
				}
				else if (type.Equals("Crystal"))
				{
					structure = NewCrystal();
				}
				else
				{
					Logger.Instance.DebugFormat("Unknown structure type '{0}' detected", type);
					return null;
				}
			}
			else
			{
				Logger.Instance.DebugFormat("No structure type detected when reading pattern data.");
				return null;
			}
			// Set before any sub-record is read, because the loaders below look up atoms, sites,
			// bond specifications and the orientation matrix through it.
			this.CurrentStructure = structure;
			structure.Name = decoder.ReadString("NAME");
			structure.Notes = decoder.ReadRTF("NOTE", string.Empty);
			structure.Keywords = decoder.ReadStrings("KWRD").ToList();
			structure.Visible = decoder.ReadBoolean("VISI", default(bool?));
			structure.IsLocked = decoder.ReadBoolean("LOCK", default(bool?));
			structure.PreviewImage = new CMImage(decoder.ReadImage("PREV"));
			structure.PreviewImageNeedsUpdate = structure.PreviewImage == null;
			structure.HasEllipsoids = decoder.ReadBoolean("Ell?", default(bool?));
			structure.MaxDim = decoder.ReadDouble("MAXD", default(double?));
			structure.PlotCentre = decoder.ReadVector("PLTC", default(CMVector));
			structure.ViewDn = decoder.ReadVector("VIEW", default(CMVector));
			structure.OriMat = decoder.ReadMatrix("OMAT");
			// The "PLOT" and "AXES" blocks are fetched with the indexer and handed straight to
			// their loaders, which parse them with FromData.
			structure.PlotSpecs = this.LoadPlotSpecs(decoder["PLOT"]);
			structure.ModelType = EnumConverter<CMModelType>.ToEnum(decoder.ReadInt("MOD#", default(int?)));
			structure.Axes = this.LoadAxes(decoder["AXES"]);
			structure.AtomReflectivity = decoder.ReadReflectivity("AREF", default(CMReflectivity));
			structure.BondReflectivity = decoder.ReadReflectivity("BREF", default(CMReflectivity));
			structure.PolyReflectivity = decoder.ReadReflectivity("PREF", default(CMReflectivity));
			structure.SurfaceReflectivity = decoder.ReadReflectivity("SREF", default(CMReflectivity));
			structure.PlaneReflectivity = decoder.ReadReflectivity("NREF", default(CMReflectivity));
			structure.PolyFrameStyle = EnumConverter<CMPolyFrameStyle>.ToEnum(decoder.ReadInt("PFr#", default(int?)));
			// Where the default argument is the structure's own property, a missing tag leaves the
			// value the new structure started with.
			structure.PolyTranslucency = decoder.ReadDouble("PolT", structure.PolyTranslucency);
			structure.PolyFrameWidth = decoder.ReadDouble("PFWD", structure.PolyFrameWidth);
			structure.AllowConcavePolyhedra = decoder.ReadBoolean("Cnc?", default(bool?));
			structure.UseCurvatureShadingForPolyhedra = decoder.ReadBoolean("Crv?", default(bool?));
			structure.MaxPolyhedralOutOfPlaneTolerance = decoder.ReadDouble("OOPT", structure.MaxPolyhedralOutOfPlaneTolerance);
			structure.ShowSurface = decoder.ReadBoolean("*SRF", default(bool?));
			// "SRFT" defaults to 0, so an absent entry is handled the same as a stored 0 below.
			int surfaceTypeStored = decoder.ReadInt("SRFT", 0);
			structure.SurfaceStyle = EnumConverter<Model.CMSurfaceStyle>.ToEnum(decoder.ReadInt("SRF#", default(int?)));
			structure.SurfaceProbeRadius = decoder.ReadDouble("SrPR", default(double?));
			structure.UseSurfaceColor = decoder.ReadBoolean("SrC?", default(bool?));
			structure.SurfaceColor = decoder.ReadColor("SCol", default(CMColor));
			structure.SurfaceOpacity = decoder.ReadDouble("SOpc", default(double?));
			if (surfaceTypeStored == 0) // 0 is an invalid surface type, so must be old file
			{
				// In that older form, "SrV?" true with a probe radius of 1.4 gives
				// SolventExcluded, and true with a radius of 0 gives VanDerWaals. "SrV?" false
				// gives SpaceFilling whatever the radius.
				var showVanDerWaals = decoder.ReadBoolean("SrV?", default(bool?));
				if (showVanDerWaals)
				{
					if (structure.SurfaceProbeRadius > 0)
						structure.SurfaceType = Model.CMSurfaceType.kSurfaceTypeSolventExcluded;
					else
						structure.SurfaceType = Model.CMSurfaceType.kSurfaceTypeVanDerWaals;
				}
				else
					structure.SurfaceType = Model.CMSurfaceType.kSurfaceTypeSpaceFilling;
			}
			else
			{
				structure.SurfaceType = EnumConverter<Model.CMSurfaceType>.ToEnum(surfaceTypeStored);
			}
			structure.MinBSSphereRadius = decoder.ReadDouble("mBSR", default(double?));
			structure.BSSphereRadiusFrac = decoder.ReadDouble("BSSR", default(double?));
			structure.BondRadiusFrac = decoder.ReadDouble("BRFr", default(double?));
			structure.StickRadiusFrac = decoder.ReadDouble("SRFr", default(double?));
			structure.ThinBondRadiusFrac = decoder.ReadDouble("tBRF", default(double?));
			structure.AtomBondLineWidth = decoder.ReadDouble("ABLW", structure.AtomBondLineWidth);
			structure.LatticePlaneEdgeWidth = decoder.ReadDouble("LPEW", structure.LatticePlaneEdgeWidth);
			structure.SphereTranslucency = decoder.ReadDouble("SphT", structure.SphereTranslucency);
			structure.EllipsoidProbability = decoder.ReadDouble("ElPr", default(double?));
			structure.EllipsoidSphereRadius = decoder.ReadDouble("ElSR", default(double?));
			structure.UseEllipsoidsInPolyhedra = decoder.ReadBoolean("EIP?", default(bool?));
			structure.AtomLabelType = EnumConverter<CMAtomLabelType>.ToEnum(decoder.ReadInt("ALT#", default(int?)));
			structure.AtomLabelPosition = EnumConverter<CMAtomLabelPosition>.ToEnum(decoder.ReadInt("ALP#", default(int?)));
			structure.AtomLabelAutoPosition = decoder.ReadBoolean("ALA?", default(bool?));
			// Label font names not in SystemFontNames fall back to "Arial".
			var fontName = decoder.ReadString("LFon");
			if(!SystemFontNames.Contains(fontName))
				fontName = "Arial";
			structure.LabelFontName = fontName;
			structure.LabelFontSize = decoder.ReadDouble("LSiz", default(double?));
			structure.LabelFontStyle = ReadFontStyle(decoder, "LStl");
			structure.IsSlab = decoder.ReadBoolean("SLAB", default(bool?));
			structure.AtomZMin = decoder.ReadDouble("ZMIN", default(double?));
			structure.AtomZMax = decoder.ReadDouble("ZMAX", default(double?));
			// Captured after this structure's reflectivities are read, so its atoms, bonds and
			// polyhedra inherit them. The next structure overwrites them.
			this.AtomReflectivity = structure.AtomReflectivity;
			this.BondReflectivity = structure.BondReflectivity;
			this.PolyReflectivity = structure.PolyReflectivity;
			
			// Crystal data is read before sites: cell parameters, metric tensors, symmetry, the
			// plot range and the cell frame. The lattice planes also need OriMat and the crystal
			// set up.
			if (!structure.IsMolecule)
			{
				var xtal = structure as CMCrystal;
				this.LoadCellParameters(xtal, decoder);
				this.LoadReciprocalCellParameters(xtal, decoder);
				this.LoadCellErrors(xtal, decoder);
				xtal.ReciprocalMetricTensor = decoder.ReadMatrix("RMET");
				xtal.DirectMetricTensor = decoder.ReadMatrix("DMET");
				xtal.SpaceGroupSymbol = decoder.ReadString("SPGR");
				xtal.LatticeType = decoder.ReadChar("LTYP", default(char?));
				xtal.OriginShift = decoder.ReadVector("OSHF", default(CMVector));
				xtal.OriginChoice = decoder.ReadInt("ORG#", default(int?));
				xtal.Geps = this.LoadGeps(decoder);
				xtal.IsCentroSymmetric = decoder.ReadBoolean("CEN?", default(bool?));
				xtal.HasInversionOperator = decoder.ReadBoolean("INV?", false);
				xtal.NumAtomsInCell = decoder.ReadInt("NAIC", default(int?));
				xtal.RangeMin = decoder.ReadVector("RMIN", default(CMVector));
				xtal.RangeMax = decoder.ReadVector("RMAX", default(CMVector));
				xtal.CellFrame = this.LoadCellFrame(decoder);
				xtal.LatticePlanes = this.LoadLatticePlanes(decoder);
				// Sites have to be in place before LoadAtoms runs, because LoadCrystalAtom indexes
				// xtal.Sites by each atom's "SITE" value.
				xtal.SetSites(this.LoadSites(decoder));
			}
			// Atoms are set before the loaders that follow, which resolve stored atom numbers
			// against CurrentStructure.Atoms.
			structure.SetAtoms(this.LoadAtoms(decoder));
			// Bond specifications come first so LoadBond can look them up by their "SPEC" index.
			structure.BondSpecs = this.LoadBondSpecs(decoder);
			structure.SetBonds(this.LoadBonds(decoder));
			structure.SetPolyhedra(this.LoadPolyhedra(decoder));
			structure.AtomVectors = this.LoadAtomVectors(decoder);
			structure.Annotations = this.LoadAnnotations(decoder);
			structure.Datasets = this.LoadVolumetricData(decoder);
			// For crystals, each dataset takes the crystal's RangeMin and RangeMax as its plot
			// range, replacing what LoadVolumetricDataset left.
			if (!structure.IsMolecule)
			{
				var xtal = structure as CMCrystal;
				foreach (var dset in structure.Datasets)
				{
					dset.PlotRangeMin = xtal.RangeMin;
					dset.PlotRangeMax = xtal.RangeMax;
				}
			}
			// Runs last, once every atom and drawn object exists.
			structure.UpdateDepthFadingRange();
			return structure;
		}

		/// <summary>
		/// "DCEL" holds six doubles at byte offsets 0, 8, 16, 24, 32 and 40, in the order a, b, c,
		/// alpha, beta, gamma, decoded in machine byte order. An absent block leaves the crystal's
		/// values untouched. "RCEL" and "ERRC" below use the same layout.
		/// </summary>
		private void LoadCellParameters(CMCrystal crystal, CMDataDictionary decoder)
		{
			if (!decoder.ContainsKey("DCEL")) 
				return;
			byte[] dataBlock = decoder["DCEL"];
			crystal.A = BitConverter.ToDouble(dataBlock, 0);
			crystal.B = BitConverter.ToDouble(dataBlock, 8);
			crystal.C = BitConverter.ToDouble(dataBlock, 16);
			crystal.Alpha = BitConverter.ToDouble(dataBlock, 24);
			crystal.Beta = BitConverter.ToDouble(dataBlock, 32);
			crystal.Gamma = BitConverter.ToDouble(dataBlock, 40);
		}
		private void LoadReciprocalCellParameters(CMCrystal crystal, CMDataDictionary decoder)
		{
			if (!decoder.ContainsKey("RCEL")) 
				return;
			byte[] dataBlock = decoder["RCEL"];
			crystal.AStar = BitConverter.ToDouble(dataBlock, 0);
			crystal.BStar = BitConverter.ToDouble(dataBlock, 8);
			crystal.CStar = BitConverter.ToDouble(dataBlock, 16);
			crystal.AlphaStar = BitConverter.ToDouble(dataBlock, 24);
			crystal.BetaStar = BitConverter.ToDouble(dataBlock, 32);
			crystal.GammaStar = BitConverter.ToDouble(dataBlock, 40);
		}
		private void LoadCellErrors(CMCrystal crystal, CMDataDictionary decoder)
		{
			if (!decoder.ContainsKey("ERRC")) 
				return;
			byte[] dataBlock = decoder["ERRC"];
			crystal.SigmaA = BitConverter.ToDouble(dataBlock, 0);
			crystal.SigmaB = BitConverter.ToDouble(dataBlock, 8);
			crystal.SigmaC = BitConverter.ToDouble(dataBlock, 16);
			crystal.SigmaAlpha = BitConverter.ToDouble(dataBlock, 24);
			crystal.SigmaBeta = BitConverter.ToDouble(dataBlock, 32);
			crystal.SigmaGamma = BitConverter.ToDouble(dataBlock, 40);
			// Set only when "ERRC" exists, so it tells later code whether the sigma values were
			// loaded.
			crystal.HasErrors = true;
		}

		/// <summary>
		/// Returns null when "SITS" is absent. The block holds a site count, then for each site a
		/// 32-bit size and a nested dictionary of that many bytes. The list index is the site
		/// number that crystal atoms refer to.
		/// </summary>
		private List<CMSite> LoadSites(CMDataDictionary decoder)
		{
			byte[] dataBlock;
			if (!decoder.TryGetValue("SITS", out dataBlock)) 
				return null;

			// first get count of number of sites
			CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			int count = reader.ReadEndiannessInt32();

			List<CMSite> list = new List<CMSite>(count);
			for (int index = 0; index < count; index++)
			{
				// get the size of the sit data
				int size = reader.ReadEndiannessInt32();
				// get the site data
				byte[] buffer = reader.ReadBytes(size);

				// decode the site from the data
				CMSite site = this.LoadSite(buffer);
				// Sites keep their file order, because a crystal atom's "SITE" value is a position
				// in this list.
				list.Add(site);
			}
			return list;
		}
		
		/// <summary>
		/// "OCCU" is read for every site. "ELL#", "ELS?" and "ERRS" are applied only when present;
		/// otherwise the new site's own values remain.
		/// </summary>
		private CMSite LoadSite(byte[] dataBlock)
		{
			var site = new CMSite();
			CMDataDictionary decoder = CMDataDictionary.FromData(dataBlock);
			byte[] buffer = decoder["OCCU"];
			site.Occupants = LoadOccupants(buffer);
			site.Label = decoder.ReadString("LABL");
			site.FracCoordinates = decoder.ReadVector("FRAC", default(CMVector));
			site.Visible = decoder.ReadBoolean("VIS?", default(bool?));
			site.ShowLabel = decoder.ReadBoolean("*LBL", default(bool?));
			site.SphereStyle = CMUtils.EnumConverter<CMSphereStyle>.ToEnum(decoder.ReadInt("SPH#", default(int?)));
			var polyStyle = CMUtils.EnumConverter<CMPolyStyle>.ToEnum(decoder.ReadInt("POL#", default(int?)));
			site.PolyStyle = CMPolyhedron.ValidatePolyStyle(polyStyle);
			if (decoder.ContainsKey("ELL#"))
				site.EllipsoidStyle = CMUtils.EnumConverter<CMEllipsoidStyle>.ToEnum(decoder.ReadInt("ELL#", default(int?)));
			if (decoder.ContainsKey("ELS?"))
				site.PlotEllipsoidAsSphere = decoder.ReadBoolean("ELS?", default(bool?));
			site.Color = decoder.ReadColor("COLR", default(CMColor));
			site.Radius = decoder.ReadDouble("SRAD", default(double?));
			site.PlotRadius = decoder.ReadDouble("PRAD", default(double?));
			if (decoder.ContainsKey("ERRS"))
				site.SigmaFrac = decoder.ReadVector("ERRS", default(CMVector));
			site.NumInCell = decoder.ReadInt("MULT", default(int?));
			site.CoordNum = decoder.ReadInt("CNUM", default(int?));
			site.ThermalEllipsoid = LoadThermalEllipsoid(decoder);
			// UIso starts at 0, so only a positive stored value affects the ellipsoid. With no
			// anisotropic ellipsoid, an isotropic one is created from it; with one, its UIso is
			// overwritten.
			double uIso = 0;
			if (decoder.ContainsKey("UISO"))// then get the value
				uIso = decoder.ReadDouble("UISO", default(double?));
			if (uIso > 0f)
			{
				if (site.ThermalEllipsoid == null) 
					site.ThermalEllipsoid = CMThermalEllipsoid.CreateUIso(uIso);
				else 
					site.ThermalEllipsoid.UIso = uIso;
			}
			// ensure we have something to display
			if (string.IsNullOrEmpty(site.Label))
				site.Label = site.PrincipalElementSymbol();
			return site;
		}

		/// <summary>
		/// Returns null when "ATMS" is absent. The block starts with the atom count, and the
		/// remaining bytes split into one dictionary per atom. Atoms are decoded in parallel, but
		/// each body writes only its own array slot. The returned list therefore keeps file order,
		/// which is what bond, polyhedron and vector indices refer to.
		/// </summary>
		private List<CMAtom> LoadAtoms(CMDataDictionary decoder)
		{
			byte[] dataBlock;
			if (!decoder.TryGetValue("ATMS", out dataBlock)) 
				return null;

			// first get the size if the atom records from first record
			CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			uint count = reader.ReadEndiannessUInt32();

			// Skips the 4-byte count so that only the atom dictionaries are split.
			var bufferSegment = new ArraySegment<byte>(dataBlock, 4, dataBlock.Length - 4);
			CMDataDictionary[] atomsAsData = CMDataDictionary.SplitData(bufferSegment.ToArray()).ToArray();

			CMAtom[] mAtoms = new CMAtom[count];

			// Read once before the parallel loop. Each atom's orthogonal coordinates are this
			// matrix multiplied by its fractional coordinates.
			CMMatrix oriMat = this.CurrentStructure.OriMat;
			bool isMolecule = this.CurrentStructure.IsMolecule;
			Parallel.For(0, count, (iAtom) =>
			{
				CMAtom atom = null;
				var data = atomsAsData[iAtom];
				if (isMolecule)
					atom = this.LoadMoleculeAtom(data);
				else
					atom = this.LoadCrystalAtom(data);

				// add the atom
				atom.OrthoCoordinates = CMUtils.CMMatrixMath.MultiplyVector(oriMat, atom.FracCoordinates);
				mAtoms[iAtom] = atom;
			});

			return mAtoms.ToList();
		}
		
		/// <summary>
		/// Occupants come from "OCCU". The atom is visible unless "VISI" says otherwise, and its
		/// label is hidden unless "*LBL" is set. Reflectivity falls back to the structure's
		/// AtomReflectivity.
		/// </summary>
		private CMAtom LoadMoleculeAtom(CMDataDictionary decoder)
		{
			CMAtom atom = CMAtom.CreateEmtpy();
			byte[] buffer = decoder["OCCU"];
			atom.Occupants = LoadOccupants(buffer);
			atom.Label = decoder.ReadString("LABL");
			atom.FracCoordinates = decoder.ReadVector("FRAC", default(CMVector));
			atom.Visible = decoder.ReadBoolean("VISI", true);
			atom.ShowLabel = decoder.ReadBoolean("*LBL", false);
			atom.SphereStyle = CMUtils.EnumConverter<CMSphereStyle>.ToEnum(decoder.ReadInt("SPH#", default(int?)));
			var polyStyle = CMUtils.EnumConverter<CMPolyStyle>.ToEnum(decoder.ReadInt("PLY#", default(int?)));
			atom.PolyStyle = CMPolyhedron.ValidatePolyStyle(polyStyle);
			atom.Color = decoder.ReadColor("ACOL", default(CMColor));
			atom.Radius = decoder.ReadDouble("ARAD", default(double?));
			atom.PlotRadius = decoder.ReadDouble("PRAD", default(double?));
			atom.Selected = decoder.ReadBoolean("SLCT", false);
			atom.Reflectivity = decoder.ReadReflectivity("REFL", this.AtomReflectivity);
			return atom;
		}

		private List<CMSiteOccupant> LoadOccupants(byte[] dataBlock)
		{
			CMBinaryReader decoder = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			// The occupant count is stored in a single byte, so a site or atom holds at most 255
			// occupants. Each occupant is an element string followed by a single-precision
			// occupancy.
			Byte count = decoder.ReadByte();
			List<CMSiteOccupant> list = new List<CMSiteOccupant>(count);
			for (int index = 0; index < count; index++)
			{
				string element = decoder.ReadString();
				float occupancy = decoder.ReadEndiannessSingle();
				CMSiteOccupant item = new CMSiteOccupant(element, occupancy);
				list.Add(item);
			}
			return list;
		}

		/// <summary>
		/// "SITE" indexes the crystal's site list. The atom's sphere style, polyhedron style, color
		/// and radii default to that site's values, so an atom record needs to store only what
		/// differs. Ellipsoid fields are read only when the structure's "Ell?" flag is set.
		/// </summary>
		private CMAtom LoadCrystalAtom(CMDataDictionary decoder)
		{
			CMAtom atom = CMAtom.CreateEmtpy();

			CMCrystal xtal = this.CurrentStructure as CMCrystal;
			int siteItemID = decoder.ReadInt("SITE", default(int?));
			CMSite site = xtal.Sites[siteItemID];
			atom.Site = site;

			atom.Label = decoder.ReadString("LABL");
			atom.FracCoordinates = decoder.ReadVector("FRAC", default(CMVector));
			atom.Visible = decoder.ReadBoolean("VISI", true);
			atom.ShowLabel = decoder.ReadBoolean("*LBL", false);
			atom.SphereStyle = CMUtils.EnumConverter<CMSphereStyle>.ToEnum(decoder.ReadInt("SPH#", Convert.ToInt32(site.SphereStyle)));
			var polyStyle = CMUtils.EnumConverter<CMPolyStyle>.ToEnum(decoder.ReadInt("PLY#", Convert.ToInt32(site.PolyStyle)));
			atom.PolyStyle = CMPolyhedron.ValidatePolyStyle(polyStyle);
			atom.Color = decoder.ReadColor("ACOL", site.Color);
			atom.Radius = decoder.ReadDouble("ARAD", site.Radius);
			atom.PlotRadius = decoder.ReadDouble("PRAD", site.PlotRadius);
			atom.Selected = decoder.ReadBoolean("SLCT", false);
			if (xtal.HasEllipsoids)
			{
				atom.EllipsoidStyle = CMUtils.EnumConverter<CMEllipsoidStyle>.ToEnum(decoder.ReadInt("ELL#", Convert.ToInt32(site.EllipsoidStyle)));
				atom.PlotEllipsoidAsSphere = decoder.ReadBoolean("ELLS", default(bool?));
				atom.XPA = decoder.ReadMatrix("PAXS");
				atom.OrthoAxes = decoder.ReadMatrix("AXES");
			}
			atom.Reflectivity = decoder.ReadReflectivity("REFL", this.AtomReflectivity);
			
			return atom;
		}

		private List<CMBondSpecification> LoadBondSpecs(CMDataDictionary decoder)
		{
			byte[] dataBlock;
			// Returns an empty list, not null, when "BSPS" is absent. Otherwise the block uses the
			// same count and size-prefixed layout as sites, and the list index is the "SPEC"
			// number that bonds use.
			if (decoder.TryGetValue("BSPS", out dataBlock) == false) 
				return new List<CMBondSpecification>();
			CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			uint count = reader.ReadEndiannessUInt32();
			List<CMBondSpecification> list = new List<CMBondSpecification>((int)count);
			for (int index = 0; (uint)index < count; index++)
			{
				int size = reader.ReadEndiannessInt32();
				byte[] buffer = reader.ReadBytes(size);
				var spec = LoadBondSpecification(buffer);
				if (spec != null) list.Add(spec);
			}
			return list;
		}

		private CMBondSpecification LoadBondSpecification(byte[] dataBlock)
		{
			var spec = new CMBondSpecification();
			CMDataDictionary decoder = CMDataDictionary.FromData(dataBlock);
			spec.FromSymbol = decoder.ReadString("SYM1");
			spec.ToSymbol = decoder.ReadString("SYM2");
			spec.MinDistance = decoder.ReadDouble("minD", default(double?));
			spec.MaxDistance = decoder.ReadDouble("maxD", default(double?));
			spec.Style = CMUtils.EnumConverter<CMBondStyle>.ToEnum(decoder.ReadInt("STYL", default(int?)));
			spec.Color1 = decoder.ReadColor("COL1", default(CMColor));
			spec.Color2 = decoder.ReadColor("COL2", default(CMColor));
			spec.IsPrimaryBond = decoder.ReadBoolean("PRM?", default(bool?));
			spec.ShowLabel = decoder.ReadBoolean("*LBL", default(bool?));
			return spec;
		}

		/// <summary>
		/// Returns an empty list when "BNDS" is absent. Bonds are decoded in parallel into their
		/// own slots, so file order is kept. A bond whose record lacks "PAIR" leaves null at its
		/// index.
		/// </summary>
		private List<CMBond> LoadBonds(CMDataDictionary decoder)
		{
			byte[] dataBlock;
			if (decoder.TryGetValue("BNDS", out dataBlock) == false) 
				return new List<CMBond>();
			CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			uint count = reader.ReadEndiannessUInt32();

			var bufferSegment = new ArraySegment<byte>(dataBlock, 4, dataBlock.Length - 4);
			CMDataDictionary[] bondsAsData = CMDataDictionary.SplitData(bufferSegment.ToArray()).ToArray();

			CMBond[] mBonds = new CMBond[count];

			Parallel.For(0, count, (iBond) =>
			{
				var dict = bondsAsData[iBond];
				CMBond bond = this.LoadBond(dict);
				mBonds[iBond] = bond;
			});


			return mBonds.ToList();
		}
      
		/// <summary>
		/// "PAIR" holds two 32-bit indices into CurrentStructure.Atoms. A valid "SPEC" index sets
		/// Spec and supplies the style and color defaults. A value of -1 or an out-of-range index
		/// leaves Spec unset and takes defaults from a blank specification.
		/// </summary>
		private CMBond LoadBond(CMDataDictionary decoder)
		{
			var bond = new CMBond();
			byte[] buffer;
			if (decoder.TryGetValue("PAIR", out buffer))
			{
				CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(buffer);
				int index = reader.ReadEndiannessInt32();
				int index2 = reader.ReadEndiannessInt32();
				bond.Atom1 = this.CurrentStructure.Atoms[index];
				bond.Atom2 = this.CurrentStructure.Atoms[index2];
			}
			else
			{
				Logger.Instance.Debug("decodeBondWithData: failed");
				return null;
			}
			var specID = decoder.ReadInt("SPEC", -1);
			CMBondSpecification specRef = null;
			if (specID >= 0 && specID < this.CurrentStructure.BondSpecs.Count)
				bond.Spec = specRef = this.CurrentStructure.BondSpecs[specID];
			else
				specRef = new CMBondSpecification();

			bond.Style = CMUtils.EnumConverter<CMBondStyle>.ToEnum(decoder.ReadInt("STYL", Convert.ToInt32(specRef.Style)));
			bond.Color1 = decoder.ReadColor("COL1", specRef.Color1);
			bond.Color2 = decoder.ReadColor("COL2", specRef.Color2);
			bond.Reflectivity = decoder.ReadReflectivity("REFL", this.BondReflectivity);
			bond.ShowLabel = decoder.ReadBoolean("*LBL", false);
			// The file stores a secondary-bond flag, so a missing "2ND?" means the bond is
			// primary.
			bond.IsPrimaryBond = !decoder.ReadBoolean("2ND?", false);
			bond.Selected = decoder.ReadBoolean("SLCT", false);
			return bond;
		}
		/// <summary>
		/// Returns an empty list when "POLY" is absent. The stored count only sizes the list; one
		/// polyhedron is produced for each dictionary split from the rest of the block.
		/// </summary>
		private List<CMPolyhedron> LoadPolyhedra(CMDataDictionary decoder)
		{
			byte[] dataBlock;
			if (decoder.TryGetValue("POLY", out dataBlock) == false) 
				return new List<CMPolyhedron>();

			CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			uint count = reader.ReadEndiannessUInt32();

			var bufferSegment = new ArraySegment<byte>(dataBlock, 4, dataBlock.Length - 4);
			var polyhedraAsData = CMDataDictionary.SplitData(bufferSegment.ToArray());

			List<CMPolyhedron> polyhedra = new List<CMPolyhedron>((int)count);
			foreach (var data in polyhedraAsData)
			{
				CMPolyhedron poly = this.LoadPolyhedron(data);
				polyhedra.Add(poly);
			}
			return polyhedra;
		}

		/// <summary>
		/// "HOST" is an atom index. An out-of-range value leaves no host atom, with an undefined
		/// style and a blank color as the defaults for "STYL" and "COLR".
		/// </summary>
		private CMPolyhedron LoadPolyhedron(CMDataDictionary decoder)
		{
			CMAtom atom = null;
			int atomNumber = decoder.ReadInt("HOST", -1);
			CMPolyStyle hostStyle = CMPolyStyle.kPolyStyleUndefined;
			CMColor hostColor = new CMColor();
			List<List<CMAtom>> concaveFaceGroups = null;
			if (atomNumber >= 0 && atomNumber < this.CurrentStructure.Atoms.Count)
			{
				atom = this.CurrentStructure.Atoms[atomNumber];
				hostStyle = atom.PolyStyle;
				hostColor = atom.Color.Clone();
			}
			// turn the faces into atom arrays
			byte[] buffer = decoder["FACS"]; // This is the list of CMAtom's composing each face.
			// "FACS" layout: a face count, then for each face an atom count followed by that many
			// atom indices.
			CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(buffer);
			int fSize = reader.ReadEndiannessInt32();
			List<List<CMAtom>> fList = new List<List<CMAtom>>(fSize);
			for (int aItt = 0; aItt < fSize; aItt++)
			{
				int aSize = reader.ReadEndiannessInt32();
				List<CMAtom> aList = new List<CMAtom>(aSize);
				for (int aaItt = 0; aaItt < aSize; aaItt++)
				{
					int item = reader.ReadEndiannessInt32();
					var atomRef = this.CurrentStructure.Atoms[item];
					if (atomRef != null)
						aList.Add(atomRef);
				}
				fList.Add(aList);
			}

			// get edges, if any
			byte[] edgeBuffer = null;
			List<List<List<CMAtom>>> concaveEdgeFaceEdgesList = null;
			// "CEGS" layout: a group count, then for each group an edge count, then two atom
			// indices per edge, stored as a two-atom list.
			if (decoder.TryGetValue("CEGS", out edgeBuffer))
			{
				reader = CMDataDictionary.ByteArrayToBinaryReader(edgeBuffer);
				int egSize = reader.ReadEndiannessInt32();
				concaveEdgeFaceEdgesList = new List<List<List<CMAtom>>>(egSize);
				for (int egIdx = 0; egIdx < egSize; egIdx++)
				{
					int efSize = reader.ReadEndiannessInt32();
					List<List<CMAtom>> efList = new List<List<CMAtom>>(efSize);
					for (int efIdx = 0; efIdx < efSize; efIdx++)
					{
						int se = reader.ReadEndiannessInt32();
						CMAtom seAtom = this.CurrentStructure.Atoms[se];
						int fe = reader.ReadEndiannessInt32();
						CMAtom fseAtom = this.CurrentStructure.Atoms[fe];
						List<CMAtom> atoms = new List<CMAtom>() { seAtom, fseAtom };
						efList.Add(atoms);
					}
					concaveEdgeFaceEdgesList.Add(efList);
				}
			}
			byte[] faceBuffer = null;
			List<List<List<CMAtom>>> concaveFaceGroupsList = null;
			// "CFGS" layout: a group count, a face count per group, an atom count per face, then
			// the atom indices. Indices at or beyond the atom count are dropped.
			if (decoder.TryGetValue("CFGS", out faceBuffer))
			{
				reader = CMDataDictionary.ByteArrayToBinaryReader(faceBuffer);
				int fgsSize = reader.ReadEndiannessInt32();
				concaveFaceGroupsList = new List<List<List<CMAtom>>>(fgsSize);
				for (int fgsIdx = 0; fgsIdx < fgsSize; fgsIdx++)
				{
					int fsSize = reader.ReadEndiannessInt32();
					List<List<CMAtom>> fsList = new List<List<CMAtom>>(fsSize);
					for (int fsIdx = 0; fsIdx < fsSize; fsIdx++)
					{
						int atomCount = reader.ReadEndiannessInt32();
						List<CMAtom> atoms = new List<CMAtom>(atomCount);
						for (int aIdx = 0; aIdx < atomCount; aIdx++)
						{
							atomNumber = reader.ReadEndiannessInt32();
							if (atomNumber < this.CurrentStructure.Atoms.Count)
							{
								var atomRef = this.CurrentStructure.Atoms[atomNumber];
								atoms.Add(atomRef);
							}
						}
						fsList.Add(atoms);
					}
					concaveFaceGroupsList.Add(fsList);
				}
				// Note: Concave face groups must be removed from the convex face list, otherwise they get rendered twice!!
				if (concaveFaceGroupsList.Count > 0)
				{
					// The convex list starts as a copy of every face. Any face whose atoms all lie
					// within some concave face is removed. For example, concave face {1,2,3,4}
					// removes face {1,2,3} but not face {3,4,5}. ConvexFaces stays null when
					// "CFGS" is absent or empty.
					concaveFaceGroups = new List<List<CMAtom>>();
					concaveFaceGroups.AddRange(fList);
					// See concave face grouping code in CMPolyhedron for comments on how this code works
					foreach (var cfgs in concaveFaceGroupsList)
					{
						foreach (var concaveFace in cfgs)
						{
							concaveFaceGroups.RemoveAll((List<CMAtom> face) => { return face.All(faceAtom => concaveFace.Contains(faceAtom)); }); // all the items in face must be in ungroupedFace
						}
					}
				}
			}
			var poly = CMPolyhedron.Create(atom, fList);
			poly.Style = CMUtils.EnumConverter<CMPolyStyle>.ToEnum(decoder.ReadInt("STYL", Convert.ToInt32(hostStyle)));
			poly.FrameStyle = CMUtils.EnumConverter<CMPolyFrameStyle>.ToEnum(decoder.ReadInt("FSTY", Convert.ToInt32(this.CurrentStructure.PolyFrameStyle)));
			poly.FrameWidth = decoder.ReadDouble("FWID", this.CurrentStructure.PolyFrameWidth);
			// Translucency defaults to 0.5, while frame style and width default to the structure's
			// polyhedron settings.
			poly.Translucency = decoder.ReadDouble("TRNS", 0.5f);
			poly.Color = decoder.ReadColor("COLR", hostColor);
			poly.Reflectivity = decoder.ReadReflectivity("REFL", this.PolyReflectivity);
			poly.ConcaveFaceGroups = concaveFaceGroupsList;
			poly.ConcaveFaceEdges = concaveEdgeFaceEdgesList;
			poly.ConvexFaces = concaveFaceGroups; 
			// Runs after the style, faces and concave data are all assigned.
			poly.ValidateStyle();

			return poly;
		}

		/// <summary>
		/// Returns an empty list when "AVEC" is absent or its count is 0. The orientation matrix is
		/// inverted once and passed, with the original, to every vector. Vectors without a valid
		/// host atom are dropped.
		/// </summary>
		private List<CMAtomVector> LoadAtomVectors(CMDataDictionary decoder)
		{
			var atomVectors = new List<CMAtomVector>();
			byte[] dataBlock;
			if (decoder.TryGetValue("AVEC", out dataBlock) == false)
				return atomVectors;

			CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			uint nvecs = reader.ReadEndiannessUInt32();	// number of atom vectors 
			if (nvecs == 0) 
				return atomVectors;
			CMMatrix oriMat = this.CurrentStructure.OriMat;
			CMMatrix invOrientationMatrix;
			CMMatrixMath.Invert(oriMat, out invOrientationMatrix);

			atomVectors = new List<CMAtomVector>((int)nvecs);
			for (int avpos = 0; avpos < nvecs; avpos++)
			{
				uint size = reader.ReadEndiannessUInt32();
				byte[] dictData = reader.ReadBytes((int)size);
				CMAtomVector vec = this.LoadAtomVector(dictData);
				if (vec != null)
				{
					// also recalcutes the view matrix and DPV
					vec.UpdateCoordinatesWithOrientationMatrix(oriMat, invOrientationMatrix);
					atomVectors.Add(vec);
				}
			}
			return atomVectors;
		}

		private CMAtomVector LoadAtomVector(byte[] dataBlock)
		{
			CMDataDictionary decoder = CMDataDictionary.FromData(dataBlock);
			CMAtomVector vec = new CMAtomVector();

			// find atom host & add it to the vector's host atom record
			int hostAtomNumber = decoder.ReadInt("HOST", -1);
			// Returns null unless "HOST" is a valid index into the current atom list.
			if (hostAtomNumber >= 0 && hostAtomNumber < this.CurrentStructure.Atoms.Count)
				vec.HostAtom = this.CurrentStructure.Atoms[hostAtomNumber];
			else
				return null;
			vec.Color = decoder.ReadColor("COLR", default(CMColor));
			vec.Direction = decoder.ReadVector("AVEC", default(CMVector));
			vec.Selected = decoder.ReadBoolean("SLCT", false);
			vec.Style = CMUtils.EnumConverter<CMAtomVectorStyle>.ToEnum(decoder.ReadInt("STYL", default(int?)));
			vec.Length = decoder.ReadDouble("LENG", default(double?));
			return vec;
		}
		/// <summary>
		/// Uses the same count and size-prefixed layout as the other object lists; annotations of
		/// unknown type are dropped.
		/// </summary>
		private List<CMAnnotation> LoadAnnotations(CMDataDictionary decoder)
		{
			var annotations = new List<CMAnnotation>();
			byte[] dataBlock;
			if (decoder.TryGetValue("ANNO", out dataBlock) == false)
				return annotations;

			CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			uint noNotations = reader.ReadEndiannessUInt32();	// number of annotations
			if (noNotations == 0) 
				return annotations;
			
			annotations = new List<CMAnnotation>((int)noNotations);
			for (uint n = 0; n < noNotations; n++)
			{
				uint size = reader.ReadEndiannessUInt32();
				byte[] dictData = reader.ReadBytes((int)size);
				CMAnnotation item = this.LoadAnnotation(dictData);
				if (item != null) annotations.Add(item);
			}

			return annotations;
		}
		/// <summary>
		/// "TYPE" must be "LINE" or "TEXT"; any other value returns null. Stroke and fill colors
		/// are shared by both kinds.
		/// </summary>
		private CMAnnotation LoadAnnotation(byte[] dataBlock)
		{
			CMAnnotationLine lineNotation = null;
			CMAnnotationText textNotation = null;
			CMAnnotation notation = null;

			CMDataDictionary decoder = CMDataDictionary.FromData(dataBlock);
			string notationType = decoder.ReadString("TYPE");
			if (notationType.Equals("LINE")) // line annotation
				notation = lineNotation = new CMAnnotationLine();
			else if (notationType.Equals("TEXT")) // text annotation
				notation = textNotation = new CMAnnotationText() { IsNew = false };
			else
				return null; // unknown annotation type
			notation.StrokeColor = decoder.ReadColor("SCol", default(CMColor));
			notation.FillColor = decoder.ReadColor("FCol", default(CMColor));
			if (lineNotation != null)
			{
				// The Y coordinate is negated on read, here and for the text centre below, so a
				// stored point (10, 20) becomes (10, -20).
				var aPoint = decoder.ReadPoint("TipA"); lineNotation.TipA = new System.Windows.Point(aPoint.X, -aPoint.Y);
				var bPoint = decoder.ReadPoint("TipB"); lineNotation.TipB = new System.Windows.Point(bPoint.X, -bPoint.Y);
				lineNotation.HasArrowA = decoder.ReadBoolean("ArA?", default(bool?));
				lineNotation.HasArrowB = decoder.ReadBoolean("ArB?", default(bool?));
				lineNotation.LineWidth = decoder.ReadDouble("LinW", default(double?));
			}
			else if (textNotation != null)
			{
				textNotation.Text = decoder.ReadRTF("RTFD", null);
				var fontSize = decoder.ReadDouble("SIZE", default(double?));
				var fontName = decoder.ReadString("FONT");
				var fontColor = decoder.ReadColor("COLR", default(CMColor));
				
				// A text font is first matched against installed family names. If that fails, the
				// name is passed to WPF's FontFamily, the first of its FamilyNames values is
				// tried, and the check is repeated. If the font is still not found, "Segoe UI" is
				// used.
				var fontFamily = new System.Drawing.Text.InstalledFontCollection();
				var hasFont = fontFamily.Families.Any(f => f.Name == fontName);
				if (!hasFont) //not a system font name
				{
					var ff = new System.Windows.Media.FontFamily(fontName);
					if(ff != null) //family name is wrong
					{
						if(ff.FamilyNames.Count > 0)
							fontName = ff.FamilyNames.First().Value;
					}
					hasFont = fontFamily.Families.Any(f => f.Name == fontName);
				}
				if(!hasFont)
					fontName = "Segoe UI";
				textNotation.Font = new VelriRia.CMFont(fontName);
				textNotation.Font.Color = fontColor.ToColor();
				textNotation.Font.Size = fontSize;

				textNotation.TextAlignment = CMUtils.EnumConverter<System.Windows.TextAlignment>.ToEnum(decoder.ReadInt("ALGN", default(int?)));
				textNotation.TextInset = decoder.ReadSize("ISET");
				textNotation.FrameSize = decoder.ReadSize("FRSZ");
				textNotation.ManualWidth = true;
				var pos = decoder.ReadPoint("RCEN");
				textNotation.RelCen = new System.Windows.Point(pos.X, -pos.Y);
				textNotation.DrawFrame = decoder.ReadBoolean("*FRM", default(bool?));
				textNotation.FrameThickness = decoder.ReadDouble("THCK", default(double?));
				textNotation.FillFrame = decoder.ReadBoolean("FILL", default(bool?));
			}
			return notation;
		}

		/// <summary>
		/// Returns an empty list when "DATA" is absent or its count is 0; otherwise each dataset is
		/// a size-prefixed dictionary.
		/// </summary>
		private List<CMVolumetricDataset> LoadVolumetricData(CMDataDictionary decoder)
		{
			var datasets = new List<CMVolumetricDataset>();
			byte[] dataBlock;
			if (decoder.TryGetValue("DATA", out dataBlock) == false)
				return datasets;

			CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			uint noDatasets = reader.ReadEndiannessUInt32();	// number of volumetric datasets
			if (noDatasets == 0) 
				return datasets;
			datasets = new List<CMVolumetricDataset>((int)noDatasets);
			for (uint n = 0; n < noDatasets; n++)
			{
				uint size = reader.ReadEndiannessUInt32();
				byte[] dictData = reader.ReadBytes((int)size);
				// First load the data
				CMVolumetricDataset dataset = this.LoadVolumetricDataset(dictData);
				if (dataset != null)
					datasets.Add(dataset);
			}

			return datasets; //finished loading volumetric data.
		}

		/// <summary>
		/// Reads the settings, then the input grid "RAWD" whose dimensions are "NRAW", then
		/// per-voxel records "VOXD" whose dimensions are "NVOX". Each block's storage format is
		/// chosen from its byte length divided by its element count. The graphics surface is built
		/// only after both blocks are decoded.
		/// </summary>
		private unsafe CMVolumetricDataset LoadVolumetricDataset(byte[] dataBlock)
		{
			CMDataDictionary decoder = CMDataDictionary.FromData(dataBlock);
			CMVolumetricDataset volume = new CMVolumetricDataset();
			volume.Title = decoder.ReadString("TITL");
			volume.Visible = decoder.ReadBoolean("VISI", default(bool?));
			volume.DisplayMode = CMUtils.EnumConverter<CMVolumeDisplayMode>.ToEnum(decoder.ReadInt("MODE", default(int?)));
			// This type is replaced below by the one the raw data's stride implies.
			volume.VoxelType = CMUtils.EnumConverter<CMVolumeVoxelType>.ToEnum(decoder.ReadInt("VOX#", 2));
			volume.ColorScale = CMUtils.EnumConverter<CMVolumeColorScale>.ToEnum(decoder.ReadInt("SCAL", default(int?)));
			volume.RemapColourScale = decoder.ReadBoolean("RMAP", true);
			volume.MinSurfaceColor = decoder.ReadColor("COLR", default(CMColor));
			volume.MaxSurfaceColor = decoder.ReadColor("MAXC", new CMColor(1, 0, 0, 1));
			volume.TruncationColor = decoder.ReadColor("TRNC", new CMColor(1, 1, 1, 1));
			volume.Threshold = decoder.ReadRange("THRS");
			volume.PointSize = decoder.ReadDouble("SIZE", default(double?));
			volume.Opacity = decoder.ReadDouble("OPAC", default(double?));
			volume.LockDataRange = decoder.ReadBoolean("LOCK", false);

			// load the raw data
			byte[] rawData = decoder["RAWD"];
			volume.NumInputData = decoder.ReadIntVector("NRAW");
			volume.InputDataRange = decoder.ReadRange("RANG");
			volume.ShowAbsoluteValues = decoder.ReadBoolean("*ABS", false);
			volume.ShowSaturation = decoder.ReadBoolean("*SAT", false);
			volume.InputPlotRangeMin = decoder.ReadVector("RMIN", new CMVector(0, 0, 0));
			volume.InputPlotRangeMax = decoder.ReadVector("RMAX", new CMVector(1, 1, 1));
			volume.ShowExpandedView = decoder.ReadBoolean("*EXP", false);

			volume.NumVoxels = decoder.ReadIntVector("NVOX");
			// Load the volume's data
			byte[] voxelData = decoder["VOXD"];
			// bdSize is the number of input values. Integer division of the raw length by it gives
			// the bytes per value: 1000 values in 4000 bytes give stride 4 (floats), and in 125
			// bytes give stride 0 (packed bits).
			int bdSize = volume.NumInputData.X * volume.NumInputData.Y * volume.NumInputData.Z;
			// now decode the raw data; 
			long rawStride = rawData.Length / bdSize;
			if (rawStride == 0) //booleans
			{
				volume.VoxelType = CMVolumeVoxelType.kVolumeVoxelTypeByte;
				volume.InputData = new double[bdSize];
				int outIdx = 0;
				// Values are packed eight per byte, lowest bit first. Twelve values need
				// ceil(12/8) = 2 bytes, and the inner loop stops after the twelfth bit.
				int verboseCount = (int)Math.Ceiling((1.0 * bdSize) / 8);
				for (int n = 0; n < verboseCount; n++) //pad last byte
				{
					var inChar = rawData[n];
					for (int bitNum = 0; bitNum < 8; bitNum++)
					{
						volume.InputData[outIdx++] = TestBit(inChar, bitNum); // unpack bits
						if (outIdx >= bdSize) // quit when done
							break;
					}
				}
			}
			else if (rawStride == 1) // bytes
			{
				// One unsigned byte per value, giving 0 to 255.
				volume.VoxelType = CMVolumeVoxelType.kVolumeVoxelTypeByte;
				volume.InputData = new double[bdSize];
				for(int n = 0; n < bdSize; n++)
				   volume.InputData[n] = rawData[n];
			}
			else // floats
			{
				// A stride of 4 is read as single-precision values. Any other stride is copied
				// byte for byte into InputData as doubles, bdSize × 8 bytes.
				volume.VoxelType = CMVolumeVoxelType.kVolumeVoxelTypeFloat;
				volume.InputData = new double[bdSize];
				if (rawStride == sizeof(float))
				{
					for (int n = 0; n < bdSize; n++)
						volume.InputData[n] = BitConverter.ToSingle(rawData, n * sizeof(float));
				}
				else
					Buffer.BlockCopy(rawData, 0, volume.InputData, 0, volume.InputData.Length * sizeof(double));
			}

			// totV is the voxel count, and dividing the "VOXD" length by it gives the bytes per
			// voxel. Strides other than 0, 1, 5, 6 and 8 leave every record at its default values.
			int totV = volume.NumVoxels.X * volume.NumVoxels.Y * volume.NumVoxels.Z;
			volume.Voxels = new CMVoxelRec[totV];

			// now decode the volume data - these may be stored in different formats
			int stride = voxelData.Length / totV;
			// Each 3-byte group forms 24 bits holding eight voxels. Voxel k uses bit 3k for its
			// value, 3k+1 for visible and 3k+2 for selected. Bytes 0x0D, 0x00, 0x00 give 0b1101:
			// voxel 0 has value 1, is not visible and is selected; voxel 1 has value 1.
			if (stride == 0) // bits are compressed
			{
				uint bitData = 0;
				// unpack the bits as they are loaded: each group of 3 bytes holds eight 3-bit voxel records
				int n2 = 0;
				int max2 = voxelData.Length / 3;
				for (int n1 = 0, ix = 0; n1 < max2; n1++)
				{
					byte v0 = voxelData[ix++];
					byte v1 = voxelData[ix++];
					byte v2 = voxelData[ix++];
					// The first byte supplies the lowest eight bits.
					bitData = (uint)(v0 | v1 << 8 | v2 <<16);
					// unpack the 8 3-bit chunks here
					for (int kk = 0; kk < 8; kk++)
					{
						if (n2 < totV)
						{
							volume.Voxels[n2].Value = TestBit(bitData, kk * 3);
							volume.Voxels[n2].Visible = TestBit(bitData, kk * 3 + 1) != 0;
							volume.Voxels[n2].Selected = TestBit(bitData, kk * 3 + 2) != 0;
							n2++;
						}
					}
				}
			}
			else if (stride == 1) // bytes
			{
				// One byte per voxel: bit 0 is the value, bit 1 visible and bit 2 selected. The
				// array is pinned so it can be read through a pointer.
				fixed (byte* vDp = voxelData)
				{
					for (int n1 = 0; n1 < totV; n1++)
					{
						byte inp = vDp[n1];
						volume.Voxels[n1].Value = TestBit(inp, 0);
						volume.Voxels[n1].Visible = TestBit(inp, 1) != 0;
						volume.Voxels[n1].Selected = TestBit(inp, 2) != 0;
					}
				}
			}
			else if (stride == 5)
			{
				// Five bytes per voxel: a single-precision value, then a flag byte whose bits 1
				// and 2 give visible and selected.
				int ix = 0;
				for (int n1 = 0; n1 < totV; n1++)
				{
					float @in = BitConverter.ToSingle(voxelData, ix);
					ix += sizeof(float);
					byte inpChar = voxelData[ix++];
					volume.Voxels[n1].Value = @in;
					volume.Voxels[n1].Visible = TestBit(inpChar, 1) != 0;
					volume.Voxels[n1].Selected = TestBit(inpChar, 2) != 0;
				}
			}
			else if (stride == 6)
			{
				// Six bytes per voxel: a single-precision value, then a visible byte and a
				// selected byte, each true when nonzero.
				int ix = 0;
				for (int n1 = 0; n1 < totV; n1++)
				{
					float @in = BitConverter.ToSingle(voxelData, ix);
					ix += sizeof(float);
					byte inp1Char = voxelData[ix++];
					byte inp2Char = voxelData[ix++];
					volume.Voxels[n1].Value = @in;
					volume.Voxels[n1].Visible = (inp1Char != 0);
					volume.Voxels[n1].Selected = (inp2Char != 0);
				} 
			}
			else if (stride == 8)
			{
				// Eight bytes per voxel: a single-precision value, then two 16-bit flags for
				// visible and selected, each true when nonzero.
				int ix = 0;
				for (int n1 = 0; n1 < totV; n1++)
				{
					float @in = BitConverter.ToSingle(voxelData, ix);
					ix += sizeof(float);
					ushort inp1Char = BitConverter.ToUInt16(voxelData, ix);
					ix += sizeof(ushort);
					ushort inp2Char = BitConverter.ToUInt16(voxelData, ix);
					ix += sizeof(ushort);
					volume.Voxels[n1].Value = @in;
					volume.Voxels[n1].Visible = (inp1Char != 0);
					volume.Voxels[n1].Selected = (inp2Char != 0);
				} 
			}
			// update the things used by the graphics pipeline
			volume.CreateGraphicsSurface();
			return volume;
		}

		/// <summary>
		/// Returns an empty list when "PLNS" is absent or its count is 0. Each plane is a
		/// size-prefixed dictionary.
		/// </summary>
		private List<CMLatticePlane> LoadLatticePlanes(CMDataDictionary decoder)
		{
			var latId = new List<CMLatticePlane>();
			byte[] dataBlock;
			if (decoder.TryGetValue("PLNS", out dataBlock) == false)
				return latId;

			CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			uint nPlanes = reader.ReadEndiannessUInt32();	// number of lattice planes 
			if (nPlanes == 0) 
				return latId;
			latId = new List<CMLatticePlane>((int)nPlanes);
			for (int n = 0; n < nPlanes; n++)
			{
				uint size = reader.ReadEndiannessUInt32();
				byte[] dictData = reader.ReadBytes((int)size);
				CMLatticePlane plane = this.LoadLatticePlane(dictData);
				if (plane != null)
					latId.Add(plane);
			}
			return latId;
		}

		/// <summary>
		/// Only crystal structures reach this, since the intercepts need CurrentStructure to be a
		/// CMCrystal with its cell already loaded.
		/// </summary>
		private CMLatticePlane LoadLatticePlane(byte[] dataBlock)
		{
			CMDataDictionary decoder = CMDataDictionary.FromData(dataBlock);
			CMLatticePlane plane = new CMLatticePlane();
			plane.Indices = decoder.ReadVector("iHKL", default(CMVector));
			plane.DSpacing = decoder.ReadDouble("dHKL", default(double?));
			plane.PointOnPlane = decoder.ReadVector("PLPT", default(CMVector));
			CMVector fracNormal = decoder.ReadVector("FNRM", default(CMVector));
			plane.ShowMultiple = decoder.ReadBoolean("*SET", default(bool?));
			plane.Show = decoder.ReadBoolean("SHOW", default(bool?));
			plane.Color = decoder.ReadColor("COLR", default(CMColor));
			plane.Opacity = decoder.ReadDouble("OPAC", default(double?));
			// Marked as moved so that its geometry is treated as needing an update.
			plane.HasMoved = true;
			// normal vector is stored fractional to the unit cell
			// transform this back into orthogonal coordinates 
			// against the orientation matrix
			CMMatrix oriMat = this.CurrentStructure.OriMat;
			// The stored normal is fractional. Multiplying it by the orientation matrix gives the
			// orthogonal normal, and both are kept on the plane.
			CMVector normVect = CMMatrixMath.MultiplyVector(oriMat, fracNormal);
			plane.SetNormalWithFracCoordinates(fracNormal, normVect);
			// now need to store the atom coordinates to be plotted
			CMCrystal xtal = this.CurrentStructure as CMCrystal;
			xtal.CalculateInterceptsForLatticePlane(plane);
			return plane;
		}

		/// <summary>
		/// Shaft length, width, font name, font size and reflectivity default to UserPreferences
		/// when their tags are absent. Labels are shown by default; snug fitting is off and the
		/// inset is 0.
		/// </summary>
		private CMCrystalAxes LoadAxes(byte[] dataBlock)
		{
			var item = new CMCrystalAxes();
			CMDataDictionary decoder = CMDataDictionary.FromData(dataBlock);
			item.Show = decoder.ReadBoolean("SHOW", default(bool?));
			item.ShowCones = decoder.ReadBoolean("CONE", default(bool?));
			item.ShowLabels = decoder.ReadBoolean("*LBL", true);
			item.FitSnugly = decoder.ReadBoolean("SNUG", false);
			item.InsetAmount = decoder.ReadDouble("NSET", 0);
			item.ShaftLengthFactor = decoder.ReadDouble("LENF", DocumentImporter.UserPreferences.AxesShaftLengthFactor);
			item.WidthFactor = decoder.ReadDouble("WIDF", DocumentImporter.UserPreferences.AxesWidthFactor);
			item.FontName = decoder.ReadString("AFon", DocumentImporter.UserPreferences.AxesFontName);
			item.FontSize = decoder.ReadDouble("ASiz", DocumentImporter.UserPreferences.AxesFontSize);
			item.FontStyle = ReadFontStyle(decoder, "AStl");
			item.Type = CMUtils.EnumConverter<CMAxialVectorType>.ToEnum(decoder.ReadInt("#TYP", default(int?)));
			item.Position = CMUtils.EnumConverter<CMAxialVectorPosition>.ToEnum(decoder.ReadInt("#POS", default(int?)));
			item.XColor = decoder.ReadColor("XCOL", default(CMColor));
			item.YColor = decoder.ReadColor("YCOL", default(CMColor));
			item.ZColor = decoder.ReadColor("ZCOL", default(CMColor));
			item.Reflectivity = decoder.ReadReflectivity("REFL", UserPreferences.AxesReflectivity);
			return item;
		}

		private CMPlotSpecs LoadPlotSpecs(byte[] dataBlock)
		{
			var plotSpecs = new CMPlotSpecs();
			CMDataDictionary decoder = CMDataDictionary.FromData(dataBlock);
			// The stored scale is divided by ScaleFactor.
			plotSpecs.Scale = decoder.ReadDouble("SCAL", default(double?)) / ScaleFactor;
			plotSpecs.UseSpotlight1 = decoder.ReadBoolean("Sp1?", true);
			plotSpecs.LightDirection1 = decoder.ReadVector("VEC1", default(CMVector));
			plotSpecs.PointIntensity1 = decoder.ReadDouble("ISp1", default(double?));
			plotSpecs.UseSpotlight2 = decoder.ReadBoolean("Sp2?", false);
			plotSpecs.LightDirection2 = decoder.ReadVector("VEC2", default(CMVector));
			plotSpecs.PointIntensity2 = decoder.ReadDouble("ISp2", default(double?));
			plotSpecs.UseSpotlight3 = decoder.ReadBoolean("Sp3?", false);
			// Light 1 is on by default and lights 2 to 4 are off. Lights 3 and 4 default to the
			// directions (-1,-1,-1) and (1,1,-1) at intensity 0.5.
			plotSpecs.LightDirection3 = decoder.ReadVector("VEC3", new CMVector(-1, -1, -1));
			plotSpecs.PointIntensity3 = decoder.ReadDouble("ISp3", 0.5);
			plotSpecs.UseSpotlight4 = decoder.ReadBoolean("Sp4?", false);
			plotSpecs.LightDirection4 = decoder.ReadVector("VEC4", new CMVector(1, 1, -1));
			plotSpecs.PointIntensity4 = decoder.ReadDouble("ISp4", 0.5);
			plotSpecs.AmbientIntensity = decoder.ReadDouble("IAmb", default(double?));
			plotSpecs.UseAmbientLighting = decoder.ReadBoolean("Amb?", true);
			plotSpecs.UseDepthFading = decoder.ReadBoolean("FAD?", default(bool?));
			plotSpecs.DepthOpacityLower = decoder.ReadDouble("DOpL", default(double?));
			plotSpecs.DepthOpacityUpper = decoder.ReadDouble("DOpU", default(double?));
			plotSpecs.DepthBaseLower = decoder.ReadDouble("DBsL", default(double?));
			plotSpecs.DepthBaseUpper = decoder.ReadDouble("DBsU", default(double?));
			plotSpecs.DepthPlateauLower = decoder.ReadDouble("DPlL", default(double?));
			plotSpecs.DepthPlateauUpper = decoder.ReadDouble("DPlU", default(double?));
			plotSpecs.UsePerspective = decoder.ReadBoolean("PRS?", default(bool?));
			plotSpecs.AutoCalculateViewDistance = decoder.ReadBoolean("AVD?", false);
			plotSpecs.ViewDistance = decoder.ReadDouble("DIST", default(double?));
			plotSpecs.StereoMode = CMUtils.EnumConverter<CMStereoMode>.ToEnum(decoder.ReadInt("StM#", default(int?)));
			plotSpecs.UseRedBlueGreyscale = decoder.ReadBoolean("Gry?", false);
			plotSpecs.UseStereo = decoder.ReadBoolean("Ste?", default(bool?));
			plotSpecs.StereoSeparation = decoder.ReadDouble("StSp", default(double?));
			plotSpecs.StereoStandout = decoder.ReadDouble("StSt", default(double?));
			plotSpecs.StereoRotation = decoder.ReadDouble("StRo", 0);
			plotSpecs.UseBackGradient = decoder.ReadBoolean("BGr?", default(bool?));
			byte[] key;
			if (decoder.TryGetValue("BGrd", out key))
				plotSpecs.BackGradient = LoadGradient(key);
			plotSpecs.BackColor = decoder.ReadColor("BCOL", default(CMColor));
			plotSpecs.BackPictureLayout = CMUtils.EnumConverter<CMBackPictureLayout>.ToEnum(decoder.ReadInt("BPL#", 4));
			var aImage = decoder.ReadImage("BPIC");
			// The back picture is set to null explicitly when "BPIC" yields no image, clearing any
			// default.
			if (aImage != null) plotSpecs.BackPicture = new CMImage(aImage); else plotSpecs.BackPicture = null;
			plotSpecs.ShowGrid = decoder.ReadBoolean("*GRD", default(bool?));
			return plotSpecs;
		}

		private CMUtils.CMGradient LoadGradient(byte[] dataBlock)
		{
 			CMUtils.CMGradient gradient = new CMUtils.CMGradient();
			CMDataDictionary decoder = CMDataDictionary.FromData(dataBlock);
			gradient.StartColor = decoder.ReadColor("COL1", default(CMColor));
			gradient.StopColor = decoder.ReadColor("COL2", default(CMColor));
			gradient.Scale = decoder.ReadDouble("SCAL", default(double?));
			gradient.Angle = decoder.ReadDouble("ANGL", default(double?));
			gradient.Style = CMUtils.EnumConverter<CMUtils.CMGradientStyle>.ToEnum(decoder.ReadInt("STYL", default(int?)));
			return gradient;
		}

		/// <summary>
		/// "GEPS" is fetched with the indexer. A count of 0 gives null. Each operator is nine
		/// 32-bit integers filling a 3×3 rotation row by row, followed by a translation from
		/// ReadDoubleVector.
		/// </summary>
		private List<CMSymmetryOperator> LoadGeps(CMDataDictionary decoder)
		{
			byte[] dataBlock = decoder["GEPS"];
			CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			int count = reader.ReadEndiannessInt32();
			if (count == 0) 
				return null;
			List<CMSymmetryOperator> list = new List<CMSymmetryOperator>(count);
			for (int itemIdx = 0; itemIdx < count; itemIdx++)
			{
				CMSymmetryOperator item = new CMSymmetryOperator();
				CMIntMatrix rotation = new CMIntMatrix();
				rotation.Matrix[0, 0] = reader.ReadEndiannessInt32();
				rotation.Matrix[0, 1] = reader.ReadEndiannessInt32();
				rotation.Matrix[0, 2] = reader.ReadEndiannessInt32();
				rotation.Matrix[1, 0] = reader.ReadEndiannessInt32();
				rotation.Matrix[1, 1] = reader.ReadEndiannessInt32();
				rotation.Matrix[1, 2] = reader.ReadEndiannessInt32();
				rotation.Matrix[2, 0] = reader.ReadEndiannessInt32();
				rotation.Matrix[2, 1] = reader.ReadEndiannessInt32();
				rotation.Matrix[2, 2] = reader.ReadEndiannessInt32();
				item.Rotation = rotation;
				item.Transformation = reader.ReadDoubleVector();
				list.Add(item);
			}
			return list;
		}

		/// <summary>
		/// Returns null when "CELF" is absent; otherwise every frame setting comes from the nested
		/// dictionary.
		/// </summary>
		private CMUnitCellFrame LoadCellFrame(CMDataDictionary decoder)
		{
			byte[] dataBlock;
			if (decoder.TryGetValue("CELF", out dataBlock) == false) 
				return null;
			CMDataDictionary frameDict = CMDataDictionary.FromData(dataBlock);
			var item = new CMUnitCellFrame();
			item.Show = frameDict.ReadBoolean("SHOW", default(bool?));
			item.Single = frameDict.ReadBoolean("SNG?", default(bool?));
			item.Style = CMUtils.EnumConverter<CMCellFrameStyle>.ToEnum(frameDict.ReadInt("STYL", default(int?)));
			item.UseOverlapCorrection = frameDict.ReadBoolean("OVL?", default(bool?));
			item.EmphasizeFrontEdges = frameDict.ReadBoolean("EFE?", default(bool?));
			item.ShowLabels = frameDict.ReadBoolean("*LBL", default(bool?));
			item.LineWidth = frameDict.ReadDouble("WDTH", default(double?));
			item.LineColor = frameDict.ReadColor("LCol", default(CMColor));
			item.FillFaces = frameDict.ReadBoolean("FIL?", default(bool?));
			item.FaceColor = frameDict.ReadColor("FCol", default(CMColor));
			item.FaceOpacity = frameDict.ReadDouble("FOpc", default(double?));
			return item;
		}

		/// <summary>
		/// Returns null when "BANI" is absent, which LoadSite treats as having no anisotropic
		/// ellipsoid. The block holds six doubles in the order B11, B22, B33, B23, B13, B12, which
		/// are turned into a tensor.
		/// </summary>
		private CMAnisotropicThermalEllipsoid LoadThermalEllipsoid(CMDataDictionary decoder)
		{
			byte[] dataBlock;
			if (decoder.TryGetValue("BANI", out dataBlock) == false)
				return null;
			CMBinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			double B11 = reader.ReadDouble();
			double B22 = reader.ReadDouble();
			double B33 = reader.ReadDouble();
			double B23 = reader.ReadDouble();
			double B13 = reader.ReadDouble();
			double B12 = reader.ReadDouble();
			CMMatrix resultTensor = CMMatrixMath.CMTensorFromComponents(B11, B22, B33, B23, B13, B12);
			CMAnisotropicThermalEllipsoid ani = CMAnisotropicThermalEllipsoid.Create(resultTensor);
			return ani;
		}

		private CMAtom GetAtomWithID(uint atomID)
		{
			if (this.AtomNumber.ContainsKey(atomID))
				return this.AtomNumber[atomID];
			else
				return null;
		}
		private char LoByte(UInt16 value)
		{
			return (char)(value & 0xFF);
		}

		private char HiByte(UInt16 value)
		{
			return (char)(value >> 8);
		}
		/// <summary>
		/// Returns 0 or 1 for bit bitNum, counting from the least significant bit. For example,
		/// TestBit(6, 1) is 1 and TestBit(6, 0) is 0. The integer is stored directly as a voxel
		/// value or input value.
		/// </summary>
		private int TestBit(byte x, int bitNum)
		{
			return (x >> bitNum) & 1;
		}
		private int TestBit(uint x, int bitNum)
		{
			return (int)((x >> bitNum) & 1);
		}

      /// <summary>
      /// The record holds three 32-bit integers at offsets 0, 4 and 8 for style, stretch and
      /// weight, in machine byte order. An absent key gives CMFontStyle.Default().
      /// </summary>
      public static VelriRia.CMFontStyle ReadFontStyle(CMDataDictionary dictionary, string key)
      {
         if (dictionary.ContainsKey(key) == true)
         {
            var record = dictionary[key];
            int style = BitConverter.ToInt32(record, 0);
            int stretch = BitConverter.ToInt32(record, 4);
            int weight = BitConverter.ToInt32(record, 8);
            return new VelriRia.CMFontStyle() { Style = CMUtils.EnumConverter<VelriRia.FontStyle>.ToEnum(style), Stretch = stretch, Weight = weight };
         }
         else
            return VelriRia.CMFontStyle.Default();
      }
	}
}
