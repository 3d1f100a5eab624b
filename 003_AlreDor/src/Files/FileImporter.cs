/*
 * Base for importers that read chemistry and crystal structure files into a list of CMStructure
 * objects, plus a static factory that picks the importer from the file extension or, on request,
 * from the bare file name or a probe of the content. Subclasses implement Import and fill
 * Structures, Formulae, Keywords and the error strings, while the base supplies defaults for the
 * optional metadata. When built with progress, ImportWithProgress runs the subclass's parse on a
 * background continuation while a progress dialog is shown, and the parse polls
 * UserCancelledImport. Preferences and icon streams are static, loaded once and shared by every
 * importer.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Reflection;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;

using Prism.Commands;
using Prism.Ioc;

using CMUtils;

using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using VelriRia;

namespace AlreDor.Files {

	/// <summary>
	/// Callers get an instance from GetFileImporter, call Import, then read Structures, Error and
	/// the metadata members.
	/// </summary>
	public abstract class FileImporter {

		/// <summary>
		/// Resolved from the Prism container in the constructor and used only by ShowAlert.
		/// </summary>
		private readonly IDisplayMessage DisplayMessage;

		/// <summary>
		/// Null unless the path-taking constructor argument was given, and DataSize needs it set.
		/// </summary>
		protected string FilePath;

		public List<CMStructure> Structures { get; protected set; }

		public CMWindowState WindowState { get; protected set; }

		public string ErrorDetail { get; protected set; }

		public string Error { get; protected set; }

		public virtual bool IsNativeFormat => false;

		public virtual int PrimarySelectionIndex => 0;

		/// <summary>
		/// Picks the first visible structure; if none is visible, the first one is made visible, so
		/// this getter changes state. It returns null when Structures is null or empty.
		/// </summary>
		public virtual CMStructure StructureWithPrimarySelection {
			get {
				CMStructure structure = null;
				if (Structures != null && Structures.Count > 0) {
					structure = Structures.FirstOrDefault(s => s.Visible);
					if (structure != null) return structure;
					structure = Structures.First();
					structure.Visible = true;
				}
				return structure;
			}
		}

		/// <summary>
		/// The setter discards its value, so the empty string stands until a subclass overrides the
		/// property.
		/// </summary>
		public virtual string Notes { get => string.Empty;  protected set { } }

		public virtual string[] Keywords { get; protected set; }

		public virtual List<string> Formulae { get; protected set; }

		/// <summary>
		/// Returns null, not an empty list, when Formulae is null. Formulae that fail to parse are
		/// skipped, so the result can be shorter than Formulae and its indexes need not line up
		/// with it.
		/// </summary>
		public virtual List<Dictionary<string, double>> FormulaeDictionaries() {
			var formulae = new List<Dictionary<string, double>>();
			if (Formulae == null) return null;
			foreach (var formula in Formulae) {
				var dictionary = CMStructure.DictionaryWithSpaceDelimitedFormulaString(formula);
				if (dictionary != null) {
					formulae.Add(dictionary);
				}
			}
			return formulae;
		}

		public virtual string SpaceGroupString { get => string.Empty; protected set { } }

		public virtual double Density { get => 0.0; protected set { } }

		public virtual double Volume { get => 0.0; protected set { } }

		/// <summary>
		/// Wraps the single PreviewImage in a list and returns null, not an empty list, when there
		/// is no preview.
		/// </summary>
		public virtual List<MemoryStream> PreviewImages() {
			var previewStream = PreviewImage();
			if (previewStream != null) {
				return new List<MemoryStream> { previewStream };
			} else {
				return null;
			}
		}

		public virtual bool HasDocumentPreview() => false;

		public virtual MemoryStream PreviewImage() => null;

		/// <summary>
		/// GetIcon throws KeyNotFoundException for a key that is not in the icon dictionary.
		/// </summary>
		public virtual MemoryStream IconImage() => GetIcon("text");

		/// <summary>
		/// Reads the length from disk on each call.
		/// </summary>
		public long DataSize() => new FileInfo(FilePath).Length;

		public bool HideErrors { get; set; } = false;

		public abstract bool Import(Stream stream, string name);

		/// <summary>
		/// Get-only virtual auto-properties, so the base class can set them only in its
		/// constructor.
		/// </summary>
		public virtual bool ContainsCrystal { get; }

		public virtual bool ContainsMolecule { get; }

		/// <summary>
		/// Loaded on first access and then shared by all importers.
		/// </summary>
		protected static readonly Lazy<Preferences<CMPreferences>> LazyPreferences = new Lazy<Preferences<CMPreferences>>(
			() => Preferences<CMPreferences>.Load(false)
		);

		protected static Preferences<CMPreferences> Preferences => LazyPreferences.Value;

		protected static CMPreferences UserPreferences => Preferences.UserPreferences;

		protected static readonly char[] LineSeparators = { ' ', '\t' };

		public static readonly char[] TrimCharacters = { ' ', '\t' };

		/// <summary>
		/// "\r\n" comes before "\r", so string.Split treats a CRLF pair as one line break rather
		/// than leaving an empty line.
		/// </summary>
		public static readonly string[] NewLineSeparators = { "\n", "\r\n", "\r" };

		protected string FileName;

		/// <summary>
		/// Same signature as Import, so a subclass can hand its parsing method to
		/// ImportWithProgress.
		/// </summary>
		protected delegate bool ImportDataFunction(Stream stream, string name);

		/// <summary>
		/// Without withProgress, Progress stays null, every progress helper does nothing and
		/// UserCancelledImport returns false.
		/// </summary>
		public FileImporter(string path = null, bool withProgress = false) {
			FilePath = path;
			Structures = new List<CMStructure>();
			WindowState = null;
			Formulae = null;
			ContainsCrystal = false;
			ContainsMolecule = false;
			DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
			if (withProgress) {
				Progress = ContainerLocator.Container.Resolve<IProgressBarService>();
				ImportCancelled = false;
				// Cancelling only raises a flag. The parse stops only if it polls
				// UserCancelledImport.
				CancelCommand = new DelegateCommand(() => ImportCancelled = true);
			} else Progress = null;
			HideErrors = false;
		}

		/// <summary>
		/// Gives the crystal the cell of three lattice vectors a, b, c (Cartesian, in Angstroms):
		/// their lengths and angles, and an orientation matrix whose columns are the vectors, so
		/// that the inverse of OriMat turns the file's Cartesian coordinates into fractional ones.
		/// Returns false when the vectors make no cell.
		/// </summary>
		protected static bool ApplyLatticeVectors(CMVector[] lattice, CMCrystal crystal) {
			// A zero-length vector is rejected here, before the angle function would divide by
			// zero.
			double[] lengths = lattice.Select(v => Math.Sqrt(CMVectorMath.Dot(v, v))).ToArray();
			if (lengths.Any(length => length <= 0.0)) return false;
			// Returns degrees. For example, a pair of perpendicular vectors gives acos(0) × 180/π
			// = 90. Alpha uses b and c, beta uses a and c, and gamma uses a and b.
			Func<int, int, double> angle = (i, j) => Math.Acos(CMVectorMath.Dot(lattice[i], lattice[j]) / (lengths[i] * lengths[j])) * 180.0 / Math.PI;
			CMMatrix matrix = new CMMatrix();
			for (int row = 0; row < 3; row++) {
				for (int column = 0; column < 3; column++) {
					// Transposes the input, so the lattice vectors become the matrix's columns.
					matrix[row, column] = lattice[column][row];
				}
			}
			// A near-zero determinant means the vectors are coplanar. The test comes before any
			// field is written, so a false result leaves the crystal untouched.
			if (Math.Abs(CMVectorMath.Determinant(matrix)) < 1.0e-8) return false;
			crystal.A = lengths[0];
			crystal.B = lengths[1];
			crystal.C = lengths[2];
			crystal.Alpha = angle(1, 2);
			crystal.Beta = angle(0, 2);
			crystal.Gamma = angle(0, 1);
			// Runs after A, B, C and the angles are set, because the reciprocal cell is derived
			// from them.
			crystal.CalculateReciprocalCell();
			crystal.OriMat = matrix;
			return true;
		}

		protected CMCrystal NewCrystal() {
			return FactoryService.NewCrystal();
		}

		protected CMMolecule NewMolecule() {
			return FactoryService.NewMolecule();
		}

		/// <summary>
		/// Each PNG is copied into memory once, and GetIcon then hands back that same MemoryStream
		/// instance for its key on every call.
		/// </summary>
		private static readonly Lazy<Dictionary<string, MemoryStream>> LazyIconDictionary = new Lazy<Dictionary<string, MemoryStream>>(() => {
			var dictionary = new Dictionary<string, MemoryStream>();
			dictionary.Add("cmdx", IconNameToMemoryStream("doc-cmdx"));
			dictionary.Add("cmmf", IconNameToMemoryStream("doc-cmmf"));
			dictionary.Add("cmdf", IconNameToMemoryStream("doc-cmdf"));
			dictionary.Add("cmtx", IconNameToMemoryStream("doc-cmtx"));
			dictionary.Add("vasp", IconNameToMemoryStream("doc-vasp"));
			dictionary.Add("text", IconNameToMemoryStream("doc-text"));
			dictionary.Add("cif", IconNameToMemoryStream("doc-cif"));
			dictionary.Add("ccl", IconNameToMemoryStream("doc-ccl"));
			dictionary.Add("cube", IconNameToMemoryStream("doc-cube"));
			dictionary.Add("atoms", IconNameToMemoryStream("doc-atoms"));
			dictionary.Add("chem3d", IconNameToMemoryStream("doc-chem3d"));
			dictionary.Add("xyz", IconNameToMemoryStream("doc-xyz"));
			dictionary.Add("lammps", IconNameToMemoryStream("doc-lammps"));
			dictionary.Add("wien2k", IconNameToMemoryStream("doc-wien2k"));
			dictionary.Add("dmol", IconNameToMemoryStream("doc-dmol"));
			dictionary.Add("cssr", IconNameToMemoryStream("doc-cssr"));
			dictionary.Add("rmc6f", IconNameToMemoryStream("doc-rmc6f"));
			dictionary.Add("den", IconNameToMemoryStream("doc-den"));
			dictionary.Add("dlpoly", IconNameToMemoryStream("doc-dlpoly"));
			dictionary.Add("castep", IconNameToMemoryStream("doc-castep"));
			dictionary.Add("grd", IconNameToMemoryStream("doc-grd"));
			dictionary.Add("gromacs", IconNameToMemoryStream("doc-gromacs"));
			dictionary.Add("gsas", IconNameToMemoryStream("doc-gsas"));
			dictionary.Add("mol", IconNameToMemoryStream("doc-mol"));
			dictionary.Add("icsd", IconNameToMemoryStream("doc-icsd"));
			dictionary.Add("pdb", IconNameToMemoryStream("doc-pdb"));
			dictionary.Add("gulp", IconNameToMemoryStream("doc-gulp"));
			dictionary.Add("fdat", IconNameToMemoryStream("doc-fdat"));
			dictionary.Add("topas", IconNameToMemoryStream("doc-topas"));
			dictionary.Add("vesta", IconNameToMemoryStream("doc-vesta"));
			dictionary.Add("systre", IconNameToMemoryStream("doc-systre"));
			dictionary.Add("shelx", IconNameToMemoryStream("doc-shelx"));
			dictionary.Add("3ed", IconNameToMemoryStream("doc-3ed"));
			dictionary.Add("xsf", IconNameToMemoryStream("doc-xsf"));
			dictionary.Add("voxel", IconNameToMemoryStream("doc-voxel"));
			dictionary.Add("prismatic", IconNameToMemoryStream("doc-prismatic"));
			return dictionary;
		});

		private static Dictionary<string, MemoryStream> IconDictionary => LazyIconDictionary.Value;

		/// <summary>
		/// Filled at type initialisation from the installed font families.
		/// </summary>
		protected static List<string> SystemFontNames = System.Drawing.FontFamily.Families.Select(f => f.Name).ToList();

		protected MemoryStream GetIcon(string type) => IconDictionary[type];

		/// <summary>
		/// Lowercase with a leading dot. IsKnowExtension compares exactly, so callers must pass the
		/// extension in that form.
		/// </summary>
		private static readonly string[] KnownExtensions = {
				".cmdx",".cmdf",".crystal",".cmmf",".molecule",".cmtx",".struplo",
				".3ed",".atoms",".cell",".den_fmt",".elf_fmt",".chdiff_fmt",".castep",".ccl",".chem3d",".cif",".cssr",".xr",".cube",".den",".dlpoly",".config",".dmol3",".dmol",".arc",".car",
				".grd",".fdat",".ccdc",".gromacs",".gro",".gsas",".exp",".gulp",".out",".got",".icsd",".lammps",".dump",
				".mol",".sdf",".pdb",".prismatic",".res",".shlx",".shelx",".rmc6f",".str",".systre",".cgd",".topas",
				".vasp",".poscar",".contcar",".chgcar",".chg",".elfcar",".parchg",".xdatcar",".vesta",".voxel",".vox",
				".wien2k",".struct",".xsf",".axsf",".xyz"
			};

		public virtual bool LoadMetadata() => false;

		/// <summary>
		/// The extension is lowercased first, so ".CIF" matches ".cif". Only DocumentImporter and
		/// CMCrystalFileImporter receive the path; the rest get withProgress or nothing. An
		/// unrecognised file returns null.
		/// </summary>
		public static FileImporter GetFileImporter(string path, bool withProgress = false, bool trySpecialCases = false) {
			var extension = Path.GetExtension(path).ToLower();
			switch (extension) {
			case ".3ed":
				return new CM3EDFileImporter();
			case ".atoms":
				return new CMAtomsFileImporter();
			case ".ccl":
				return new CMCCLFileImporter();
			case ".cell":
				return new CMCASTEPCellFileImporter();
			case ".den_fmt":
			case ".elf_fmt":
			case ".chdiff_fmt":
				return new CMCASTEPDensityFileImporter();
			case ".den":
				return new CMDENFileImporter();
			case ".chem3d":
				return new CMChem3DFileImporter();
			case ".cif":
				return new CMCIFFileImporter(withProgress);
			case ".cmdx":
				return new DocumentImporter(path);
			case ".crystal":
			case ".cmdf":
			case ".cmmf":
			case ".molecule":
				return new CMCrystalFileImporter(path);
			case ".cmtx":
			case ".struplo":
				return new CMTextFileImporter();
			case ".castep":
				return new CMCASTEPOutputFileImporter(withProgress);
			case ".cssr":
			case ".xr":
				return new CMCSSRFileImporter();
			case ".cube":
				return new CMCubeFileImporter();
			case ".dlpoly":
			case ".config":
				return new CMDLPOLYFileImporter(withProgress);
			case ".arc":
			case ".car":
			case ".dmol3":
			case ".dmol":
				return new CMDMolFileImporter(withProgress);
			case ".fdat":
			case ".ccdc":
				return new CMFDATFileImporter();
			case ".grd":
				return new CMGRDFileImporter();
			case ".gromacs":
			case ".gro":
				return new CMGROMACSFileImporter(withProgress);
			case ".gsas":
			case ".exp":
				return new CMGSASFileImporter(withProgress);
			case ".gulp":
			case ".out":
			case ".got":
				return new CMGULPFileImporter(withProgress);
			case ".icsd":
				return new CMICSDFileImporter();
			case ".lammps":
			case ".dump":
				return new CMLAMMPSFileImporter(withProgress);
			case ".mol":
			case ".sdf":
				return new CMMDLFileImporter(withProgress);
			case ".pdb":
				return new CMPDBFileImporter(withProgress);
			case ".prismatic":
				return new CMPrismaticFileImporter();
			case ".res":
			case ".shelx":
			case ".shlx":
				return new CMSHELXFileImporter(withProgress);
			case ".rmc6f":
				return new CMRMCFileImporter(withProgress);
			case ".str":
				// ".str" is ambiguous, so it is resolved only when trySpecialCases is set, by
				// opening the file and trying the ATOMS probe, then the TOPAS probe, and otherwise
				// falling back to the text importer.
				if (!trySpecialCases) return null;
				using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
					if (CMAtomsFileImporter.VerifyData(stream)) {
						return new CMAtomsFileImporter();
					}
					if (CMTOPASFileImporter.VerifyData(stream)) {
						return new CMTOPASFileImporter(withProgress);
					}
					return new CMTextFileImporter();
				}
			case ".systre":
			case ".cgd":
				return new CMSYSTREFileImporter(withProgress);
			case ".topas":
				return new CMTOPASFileImporter(withProgress);
			case ".vasp":
			case ".poscar":
			case ".contcar":
			case ".chgcar":
			case ".chg":
			case ".elfcar":
			case ".parchg":
			case ".xdatcar":
				return new CMVASPFileImporter(withProgress);
			case ".vesta":
				return new CMVESTAFileImporter(withProgress);
			case ".voxel":
			case ".vox":
				return new CMVoxelFileImporter(withProgress);
			case ".wien2k":
			case ".struct":
				return new CMWIEN2kFileImporter();
			case ".xsf":
			case ".axsf":
				return new CMXSFFileImporter(withProgress);
			case ".xyz":
				return new CMXYZFileImporter(withProgress);
			default:
				// Matches extension-free output names case-sensitively. For example, "POSCAR.bak"
				// has the unlisted extension ".bak" and the name "POSCAR", so it gets the VASP
				// importer.
				if (trySpecialCases) {
					var name = Path.GetFileNameWithoutExtension(path);
					if (name.Equals("HISTORY") || name.Equals("REVCON") || name.Equals("CONFIG")) {
						return new CMDLPOLYFileImporter(withProgress);
					} else if (name.Equals("POSCAR") || name.Equals("CONTCAR") || name.Equals("CHGCAR") || name.Equals("CHG") || name.Equals("ELFCAR") || name.Equals("PARCHG") || name.Equals("XDATCAR")) {
						return new CMVASPFileImporter(withProgress);
					}
					// Falls through to return null after logging.
					Logger.Instance.WarnFormat(CultureInfo.InvariantCulture, "Unable to determine file type for file: \" {0}\"", name);
				}
				break;
			}
			return null;
		}

		public static bool IsKnowExtension(string extension) => KnownExtensions.Contains(extension);

		/// <summary>
		/// StreamReader reads ahead, so BaseStream.Position is past the text already returned. This
		/// recovers the byte offset of the next unread character by reading the reader's private
		/// buffers through reflection, and InvokeMember throws if the runtime's StreamReader lacks
		/// those field names.
		/// </summary>
		public static long GetActualPosition(StreamReader reader) {
			var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField;
			var charBuffer = (char[])reader.GetType().InvokeMember("charBuffer", flags, null, reader, null);
			int charPos = (int)reader.GetType().InvokeMember("charPos", flags, null, reader, null);
			int charLen = (int)reader.GetType().InvokeMember("charLen", flags, null, reader, null);
			var byteBuffer = (byte[])reader.GetType().InvokeMember("byteBuffer", flags, null, reader, null);
			int byteLen = (int)reader.GetType().InvokeMember("byteLen", flags, null, reader, null);

			// Characters already decoded but not yet handed out, converted back to the bytes they
			// occupied.
			int numCharsRemaining = reader.CurrentEncoding.GetByteCount(charBuffer, charPos, charLen - charPos);

			int numBytesRead = 0;
			if (byteLen > 0 && !reader.CurrentEncoding.IsSingleByte) {
				if (reader.CurrentEncoding.CodePage == 65001) { // UTF8
					byte mask = 0;
					while ((byteBuffer[byteLen - numBytesRead - 1] >> 6) == 0b10) mask |= (byte)(1 << ++numBytesRead); // Count the byte prefix bits
					if ((byteBuffer[byteLen - numBytesRead - 1] >> 6) == 0b11) mask |= (byte)(1 << ++numBytesRead);
					// This finds bytes of a trailing UTF-8 sequence that are still waiting to be
					// decoded. For a buffer ending E2 82, the pass over 0x82 sets the count to 1
					// and the mask to 0b10, and the pass over 0xE2 sets them to 2 and 0b110. Then
					// 0xE2 >> 5 = 0b111 does not match the mask, so 2 bytes are subtracted. For a
					// complete E2 82 AC, the mask reaches 0b1110 and 0xE2 >> 4 = 0b1110 matches,
					// so nothing is subtracted.
					if ((numBytesRead > 1) && (byteBuffer[byteLen - numBytesRead] >> (7 - numBytesRead)) == mask) numBytesRead = 0; // Check that byte prefix bits match count
				} else if (reader.CurrentEncoding.CodePage == 1200) { // Unicode LE
					// In little-endian UTF-16 the high byte of the last code unit is at the end. A
					// high byte of 0xD8 or above is taken as a held-back surrogate of two bytes.
					if (byteBuffer[byteLen - 1] >= 0b11011000) numBytesRead = 2;
				} else if (reader.CurrentEncoding.CodePage == 1201) { // Unicode BE
					// In big-endian UTF-16 the high byte comes first, so it is one byte earlier.
					if (byteBuffer[byteLen - 2] >= 0b11011000) numBytesRead = 2;
				}
			}

			// The stream position, minus the undelivered characters' bytes, minus any partial
			// sequence.
			return reader.BaseStream.Position - numCharsRemaining - numBytesRead;
		}

		/// <summary>
		/// Pairs with GetActualPosition. Discarding the buffers makes the next read start exactly
		/// at the offset rather than from stale read-ahead.
		/// </summary>
		public static void SetPosition(long offset, StreamReader reader) {
			reader.BaseStream.Seek(offset, SeekOrigin.Begin);
			reader.DiscardBufferedData();
		}

		/// <summary>
		/// Loads the PNG from the AlreDor assembly's resources by pack URI. After CopyTo, the
		/// returned stream's position is at its end.
		/// </summary>
		private static MemoryStream IconNameToMemoryStream(string icon) {
			string uri = "pack://application:,,,/AlreDor;component/Resources/FileIcons/" + icon + ".png";
			var resource = Application.GetResourceStream(new Uri(uri));
			var stream = new MemoryStream();
			resource.Stream.CopyTo(stream);
			return stream;
		}

		private ICommand CancelCommand;

		/// <summary>
		/// Returns the pos-th field (counting from 1) of a line, where any character at or below
		/// the space character separates fields. A field opening with ' or " runs to the matching
		/// quote and keeps its inner spaces, with the quotes dropped. For `a "b c" d` and pos 2,
		/// the chunk is `b c`, and the result is true because three fields were counted. The result
		/// is false when the line has fewer than pos fields.
		/// </summary>
		protected bool GetLineChunk(string line, int pos, out string chunk) {
			short i;
			short part = 0;
			char c;
			bool inPart = false;
			char marker = ' ';
			bool quoted = false;
			chunk = string.Empty;
			for (i = 0; i < line.Length; i++) {
				c = line[i];
				if (c > ' ') {
					if (!inPart) {
						switch (c) {
						case '"':
						case '\'':
							quoted = true;
							marker = c;
							break;
						default:
							quoted = false;
							break;
						}
						inPart = true;
						part += 1;
					} else {
						if (quoted) {
							if (c == marker) inPart = false;
						}
					}
				} else {
					if (inPart && !quoted) inPart = false;
				}
				if (inPart) {
					// Scanning stops as soon as the field after the requested one begins.
					if (part < pos) continue;
					if (part > pos) break;
					// Skips the opening quote, and the closing quote never arrives here because it
					// has already cleared inPart.
					if (quoted && c == marker) continue;
					chunk += c;
				}
			}
			return part >= pos;
		}

		/// <summary>
		/// Converts the tags into inlines in Segoe UI at its default size, puts them in a single
		/// left-aligned paragraph, saves the document as RTF into a memory stream, then rewinds it
		/// and reads it back. The reader's buffer is still empty when the seek happens, so it reads
		/// the RTF from the start.
		/// </summary>
		protected string TaggedTextToRTF(string taggedText) {
			using var stream = new MemoryStream();
			using var streamReader = new StreamReader(stream);
			var defaultFont = new CMFont("Segoe UI");
			var inlines = StringFormatting.ConvertTags(taggedText, defaultFont);
			var document = new FlowDocument();
			document.TextAlignment = TextAlignment.Left;
			document.FontSize = defaultFont.Size;
			var paragraph = new Paragraph();
			paragraph.Inlines.AddRange(inlines);
			document.Blocks.Add(paragraph);
			var range = new TextRange(document.ContentStart, document.ContentEnd);
			range.Save(stream, DataFormats.Rtf);
			streamReader.BaseStream.Seek(0, SeekOrigin.Begin);
			return streamReader.ReadToEnd();
		}

		/// <summary>
		/// With HideErrors set, alerts are dropped silently, so failures show up only through the
		/// return value and the Error properties.
		/// </summary>
		protected void ShowAlert(string title, string message) {
			if (HideErrors) return;
			DisplayMessage.ShowAlert(title, message);
		}

		/// <summary>
		/// With progress on, the parse runs in a continuation of a 100 ms delay on a pool thread,
		/// and ShowSync runs on the calling thread. The finally block hides the dialog even when
		/// the parse throws. The result and any captured exception are read after ShowSync returns,
		/// and the exception is rethrown on the caller's thread with its original stack trace.
		/// Without progress, the parse runs directly.
		/// </summary>
		protected bool ImportWithProgress(ImportDataFunction import, Stream stream, string name) {
			bool imported = false;
			if (Progress != null) {
				var task = Task.Delay(100);
				ExceptionDispatchInfo importError = null;
				task.ContinueWith(_ => {
					try {
						imported = import(stream, name);
					} catch (Exception e) {
						importError = ExceptionDispatchInfo.Capture(e);
					} finally {
						Progress.Hide();
					}
				});
				Progress.ShowSync(string.Empty, CancelCommand);
				importError?.Throw();
			} else imported = import(stream, name);
			return imported;
		}

		protected void SetProgressMessage(string message) => Progress?.Show(message);

		/// <summary>
		/// Takes a fraction and passes a percentage, so 0.25 becomes 25.
		/// </summary>
		protected void SetProgressAmount(double amount) => Progress?.SetProgress(amount * 100);

		protected bool UserCancelledImport() {
			if (Progress == null) return false;
			return ImportCancelled;
		}

		protected void IncrementProgress(double maximum) => Progress?.IncrementProgress(maximum);

		protected void ResetProgress() => Progress?.Reset();

		/// <summary>
		/// Null unless the importer was built with withProgress.
		/// </summary>
		private IProgressBarService Progress;

		/// <summary>
		/// Set only by CancelCommand, and read through UserCancelledImport.
		/// </summary>
		private bool ImportCancelled;

	}

}
