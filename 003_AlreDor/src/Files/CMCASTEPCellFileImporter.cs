/*
 * Reads a CASTEP .cell text file and builds one crystal from it, added to Structures. Import wraps
 * the stream in a reader, and LoadData splits the text into Lines. IsCellFile then checks that at
 * least one lattice block and one positions block exist. A second pass hands each recognised
 * %block to its reader. Every reader shares the LineIndex cursor and returns it just past its own
 * %endblock, so the main loop continues after the block. Lengths are converted to Angstroms
 * through ScaleFactorFromUnits. Absolute positions are turned into fractions using the orientation
 * matrix set by an earlier lattice_abc block. After parsing, the cell tensors are computed, the
 * crystal is generated and bonds are optionally added.
 */
namespace AlreDor.Files
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Collections.Generic;

	using AlreDor.Model;	// makes this easier to read...
	using AlreDor.Utils;
	using CMUtils;


	// .cell files in CASTEP format
	// latest spec is here: http://www.castep.org/CellIO/Overview
	// http://www.tcm.phy.cam.ac.uk/castep/documentation/WebHelp/CASTEP.html

	public partial class CMCASTEPCellFileImporter : FileImporter
	{
		/// <summary>
		/// Reader over the caller's stream, valid only inside Import's using block; LoadData reads
		/// it once, through ReadToEnd.
		/// </summary>
		private StreamReader		DataFile;

		/// <summary>
		/// The crystal being built. LoadData creates it only after IsCellFile succeeds, and every
		/// block reader writes into it, so no reader may run before that.
		/// </summary>
		CMCrystal					Crystal;
		
		/// <summary>
		/// Cursor into Lines shared by IsCellFile, LoadData and every block reader; each reader
		/// leaves it just past its %endblock line.
		/// </summary>
		private int					LineIndex;
		private string[]			Lines;
		private int					NumLines;

		public CMCASTEPCellFileImporter() : base(null, false)
		{
			Crystal = null;
		}

		// import a .cell file
		
		public override bool Import(System.IO.Stream stream, string name)
		{
			// Exceptions are logged and reported as a failed import; parse errors found by
			// LoadData instead return false with Error and ErrorDetail set.
			try
			{
				FileName = name;
				
				// Both the reader and the caller's stream are disposed when the import ends.
				using (stream)
				{	
					using (DataFile = new System.IO.StreamReader(stream))
					{
						return LoadData();
					}
				}
			}
			catch (Exception exc)
			{
				Logger.Instance.Warn($"Error importing CASTEP Cell file: {exc.Message}");
			}
			
			return false;
		}

		public override System.IO.MemoryStream IconImage()
		{
			return GetIcon("castep");
		}

		private bool LoadData()
		{
			// An empty stream fails without setting Error.
			if (DataFile.BaseStream.Length == 0)
			{
				return false;
			}

			if (DataFile.CurrentEncoding != System.Text.Encoding.UTF8)
			{
				Error = "Unable to read file!";
				ErrorDetail = $"This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)";
				return false;
			}
			
			// divide into lines
			string	data = DataFile.ReadToEnd();

			// StringSplitOptions.None keeps blank lines, so each entry of Lines is one line of the
			// file.
			Lines = data.Split(NewLineSeparators, StringSplitOptions.None);

			NumLines = Lines.Count();

			LineIndex = 0;

			// is this a .cell file?
			
			if (!IsCellFile())
			{
				return false;
			}

			// new crystal
			
			Crystal = NewCrystal();
			Crystal.Name = FileName;
			
			// IsCellFile moved LineIndex, possibly to the end, so it is rewound before the parsing
			// pass.
			LineIndex = 0;

			while (LineIndex < NumLines)
			{
				string line = Lines[LineIndex++];
				
				// Only leading TrimCharacters are stripped, so indented keywords are still found;
				// lines outside a block that are not % directives are skipped.
				line = line.TrimStart(TrimCharacters);
				
				if (line.Length < 1)
				{
					continue;
				}

				if (line.StartsWith("!"))
				{
					// ignore comments
					continue;
				}

				if (line.StartsWith("%"))
				{
					// Keywords are matched case-insensitively on the lowered line. A block not
					// listed below is passed over line by line, because neither its contents nor
					// its %endblock match any branch.
					string linetrim = line.ToLower();
					
					if (linetrim.StartsWith("%block lattice_cart"))
					{
						// unit cell as vectors: ax ay az bx by bz cx cy cz

						if (!ReadUnitCellMatrix())
						{
							Error = "Error reading CASTEP \".cell\" file:";
							ErrorDetail = "Error reading unit cell matrix";
							return false;
						}
					}
					else if (linetrim.StartsWith("%block lattice_abc"))
					{
						// unit cell parameters

						if (!ReadUnitCellABC())
						{
							Error = "Error reading CASTEP \".cell\" file:";
							ErrorDetail = "Error reading unit cell values";
							return false;
						}
					}
					else if (linetrim.StartsWith("%block positions_frac"))
					{
						// fractional coordinates
						
						if (!ReadFractionalCoordinates())
						{
							Error = "Error reading CASTEP \".cell\" file:";
							ErrorDetail = "Error reading fractional coordinates";
							return false;
						}
					}
					else if (linetrim.StartsWith("%block positions_abs"))
					{
						// orthogonal coordinates
						
						if (!ReadOrthogonalCoordinates())
						{
							Error = "Error reading CASTEP \".cell\" file:";
							ErrorDetail = "Error reading orthogonal coordinates";
							return false;
						}
					}
					else if (linetrim.StartsWith("%block symmetry_ops"))
					{
						if (!ReadSymmetryOperators())
						{
							Error = "Error reading CASTEP \".cell\" file:";
							ErrorDetail = "Error reading symmetry operators";
							return false;
						}
					}
				}
			}
			
			Crystal.PreviewImage = new CMUtils.CMImage(PreviewImage());

			// Post-import tasks
			Crystal.CalculateReciprocalCell();
			Crystal.CalculateMetricTensor();
			Crystal.Generate();

			if (UserPreferences.AutoGenerateBondsOnFileImport)
			{
				Crystal.AutoGenerateBonds();
			}

			// Add to our list of structures, although there will be only one
			Structures.Add(Crystal);

			return true;
		}

		/// <summary>
		/// Reads the numbers of a lattice block up to its %endblock line: an optional units line
		/// first, then whitespace-separated values, which are scaled to Angstroms when scaleLengths
		/// holds for them. Returns null on a bad value or when the block does not close.
		/// </summary>
		private List<double> ReadLatticeBlockValues(string endBlock, Func<int, bool> scaleLengths)
		{
			// Starts in Angstroms; a units line at the start of the block replaces this for the
			// values after it.
			double scaleFactor = 1.0;	// Angstroms
			var values = new List<double>();

			while (LineIndex < NumLines)
			{
				string line = Lines[LineIndex++].TrimStart(TrimCharacters);

				if (line.Length < 1 || line.StartsWith("!") || line.StartsWith("#"))
				{
					continue;
				}

				// Any % line ends the block: the expected %endblock returns the values collected,
				// and any other directive aborts with null.
				if (line.StartsWith("%"))
				{
					return line.ToLower().StartsWith(endBlock) ? values : null;
				}

				string linetrimmed = StringUtils.ToUTF8(line, stripAccents:true);
				string[] items = linetrimmed.Split(new char[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);

				// A units line is recognised only before the first number, as a single token not
				// starting with a digit. For example, "bohr" makes later scaled values be
				// multiplied by CMMath.BohrToAngstrom.
				if (values.Count == 0 && items.Length == 1 && !char.IsDigit(items[0][0]))
				{
					scaleFactor = ScaleFactorFromUnits(items[0].ToLower());
					continue;
				}

				foreach (string item in items)
				{
					double value;
					if (!double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
					{
						return null;
					}
					// values.Count before the add is this value's index, so the lattice_abc
					// predicate (index < 3) scales the three lengths only. For example, "bohr",
					// "10 10 10", "90 90 90" gives lengths of 10 × BohrToAngstrom and angles of
					// 90. Values may span any number of lines; the caller checks the total.
					values.Add(scaleLengths(values.Count) ? value * scaleFactor : value);
				}
			}

			return null;
		}

		// %block lattice_cart: the three cell vectors a, b and c, one per line
		private bool ReadUnitCellMatrix()
		{
			List<double> values = ReadLatticeBlockValues("%endblock lattice_cart", index => true);

			// Exactly nine numbers are needed, three each for a, b and c in that order; any other
			// count rejects the block.
			if (values == null || values.Count != 9)
			{
				return false;
			}

			var lattice = new CMVector[] {
				new CMVector(values[0], values[1], values[2]),
				new CMVector(values[3], values[4], values[5]),
				new CMVector(values[6], values[7], values[8])
			};

			return ApplyLatticeVectors(lattice, Crystal);
		}

		// %block lattice_abc: the lengths a b c on one line, the angles alpha beta gamma on the next
		private bool ReadUnitCellABC()
		{
			List<double> values = ReadLatticeBlockValues("%endblock lattice_abc", index => index < 3);

			if (values == null || values.Count != 6)
			{
				return false;
			}

			// Six values: the three scaled lengths, then the three angles as read.
			Crystal.A = values[0];
			Crystal.B = values[1];
			Crystal.C = values[2];
			Crystal.Alpha = values[3];
			Crystal.Beta = values[4];
			Crystal.Gamma = values[5];
			// Computed here already because the orientation matrix below is derived from
			// DirectMetricTensor.
			Crystal.CalculateReciprocalCell();
			Crystal.CalculateMetricTensor();
			// positions_abs, if it follows, reads its coordinates through this orientation
			Crystal.OriMat = CMMatrixMath.OrientationMatrixWithMetricTensor(new CMMatrix(Crystal.DirectMetricTensor));

			return true;
		}

		private bool ReadSymmetryOperators()
		{
			// Counts the rotation rows read for the current operator. Rows 0 to 2 fill R, and the
			// next line is the translation that completes the operator, so each operator takes
			// four data lines.
			int row = 0;

			// rotation matrix as integers
			CMUtils.CMIntMatrix R = new CMUtils.CMIntMatrix();
			
			// translation component as fraction {i,j,k} of cell lengths
			CMUtils.CMVector T = null;

			List<CMSymmetryOperator> sym = new List<CMSymmetryOperator>();

			while (LineIndex < NumLines)
			{
				string line = Lines[LineIndex++];

				line = line.TrimStart(TrimCharacters);
				
				if (line.Length < 1 || line.StartsWith("!"))
				{
					// ignore comments
					continue;
				}

				if (line.StartsWith("#"))
				{
					// ignore labels
					continue;
				}

				if (line.StartsWith("%"))
				{
					string linetrim = line.ToLower();
					
					if (linetrim.StartsWith("%endblock symmetry_ops"))
					{
						break;
					}
					else
					{
						// unexpected
						return false;
					}
				}
				
				string linetrimmed = StringUtils.ToUTF8(line, stripAccents:true);

				// After three rotation rows, e.g. "-1 0 0", "0 -1 0", "0 0 1", the fourth line
				// such as "0.5 0 0.5" is read as the translation.
				if (row > 2)
				{
					// this is the translation record
					
					row = 0;

					string[]	items = linetrimmed.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
				
					if (items.Length < 3)
					{
						return false;
					}

					double	tx, ty, tz;

					if (!double.TryParse(items[0], out tx))
					{
						return false;
					}
					
					if (!double.TryParse(items[1], out ty))
					{
						return false;
					}

					if (!double.TryParse(items[2], out tz))
					{
						return false;
					}
					
					T = new CMVector(tx, ty, tz);

					CMSymmetryOperator	op = new CMSymmetryOperator();

					op.Rotation = R;
					op.Transformation = T;
					
					sym.Add(op);

					// the next operator's rows go into a matrix of its own
					R = new CMUtils.CMIntMatrix();
				}
				else
				{
					// this is a rotation record
				
					string[]	items = linetrimmed.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
				
					if (items.Length < 3)
					{
						return false;
					}

					double	val;

					if (!double.TryParse(items[0], out val))
					{
						return false;
					}
					
					// Rotation entries are rounded to the nearest integer, so a value written as
					// 0.9999999 is stored as 1.
					R[row,0] = MathExtension.NearestInteger(val);
					
					if (!double.TryParse(items[1], out val))
					{
						return false;
					}

					R[row,1] = MathExtension.NearestInteger(val);
					
					if (!double.TryParse(items[2], out val))
					{
						return false;
					}
					
					R[row,2] = MathExtension.NearestInteger(val);
					
					++row;
				}
			}

			// The operators replace Crystal.Geps. Rotation rows with no translation line before
			// %endblock are never added, and an empty block leaves an empty list.
			Crystal.Geps = sym;
			Crystal.SpaceGroupSymbol = "";  // the group comes from the operators read, not the default P 1
			Crystal.DetectSpaceGroup();
			return true;
		}
		
		private bool ReadFractionalCoordinates()
		{
			var	sites = new List<CMSite>();

			while (LineIndex < NumLines)
			{
				string line = Lines[LineIndex++];

				line = line.TrimStart(TrimCharacters);
				
				if (line.Length < 1 || line.StartsWith("!"))
				{
					// ignore comments
					continue;
				}

				if (line.StartsWith("%"))
				{
					string linetrim = line.ToLower();
					
					if (linetrim.StartsWith("%endblock positions_frac"))
					{
						break;
					}
					else
					{
						// unexpected
						return false;
					}
				}
				
				string linetrimmed = StringUtils.ToUTF8(line, stripAccents:true);
				string	atom = string.Empty;

				string[]	items = linetrimmed.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
				
				if (items.Length < 4)
				{
					return false;
				}

				atom = items[0];

				double	x;
				
				if (!double.TryParse(items[1], out x))
				{
					return false;
				}

				double	y;

				if (!double.TryParse(items[2], out y))
				{
					return false;
				}

				double	z;

				if (!double.TryParse(items[3], out z))
				{
					return false;
				}

				var	v = new CMVector(x, y, z);
				
				string s;
				
				// could be a symbol or an atomic number
				if (atom[0] > '0' && atom[0] <= '9')
				{
					int atomicNumber;

					if (!int.TryParse(atom, out atomicNumber))
					{
						return false;
					}
					
					s = AlreDor.Model.CMElements.SymbolForAtomicNumber(atomicNumber);
				}
				else
				{
					s = StringUtils.FromUTF8(atom);
				}
							
				// create atom

				var site = new CMSite(s);
				
				site.FracCoordinates = v;
				
				// Sites are numbered from 1 in file order, so the third site, if its symbol is O,
				// is labelled O3.
				site.Label = string.Format(CultureInfo.InvariantCulture, "{0}{1}", s, 1 + sites.Count);
			
				sites.Add(site);
			}

			// A block with no atoms counts as a failure, so LoadData reports an error.
			if (sites.Count > 0)
			{
				Crystal.SetSites(sites);
				
				return true;
			}

			return false;
		}
		
		private bool ReadOrthogonalCoordinates()
		{
			double		scaleFactor = 1.0;	// Angstroms

			List<CMSite>	sites = new List<CMSite>();

			CMMatrix invOrientationMatrix;
			// Inverted once, from Crystal.OriMat as it is when the block starts; a lattice block
			// later in the file does not change these coordinates.
			CMMatrixMath.Invert(Crystal.OriMat, out invOrientationMatrix);
			
			while (LineIndex < NumLines)
			{
				string line = Lines[LineIndex++];
				line = line.TrimStart(TrimCharacters);
				
				if (line.Length < 1 || line.StartsWith("!"))
				{
					// ignore comments
					continue;
				}

				if (line.StartsWith("%"))
				{
					string linetrim = line.ToLower();
					
					if (linetrim.StartsWith("%endblock positions_abs"))
					{
						break;
					}
					else
					{
						// unexpected
						return false;
					}
				}
				
				string linetrimmed = StringUtils.ToUTF8(line, stripAccents:true);
				string	atom = string.Empty;

				string[]	items = linetrimmed.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
				
				// Lines of four or more fields are atoms; any other line is taken as a units line
				// and sets the scale for the atoms after it.
				if (items.Length >= 4)
				{
					atom = items[0];

					double	x;
				
					if (!double.TryParse(items[1], out x))
					{
						return false;
					}

					double	y;

					if (!double.TryParse(items[2], out y))
					{
						return false;
					}

					double	z;

					if (!double.TryParse(items[3], out z))
					{
						return false;
					}

					var	v = new CMVector(x, y, z);
				
					string s;
					
					// could be a symbol or an atomic number
					if (atom[0] > '0' && atom[0] <= '9')
					{
						int atomicNumber;

						if (!int.TryParse(atom, out atomicNumber))
						{
							return false;
						}
						
						s = AlreDor.Model.CMElements.SymbolForAtomicNumber(atomicNumber);
					}
					else
					{
						s = StringUtils.FromUTF8(atom);
					}

					// scale coordinates

					v = CMVectorMath.CopyWithScale(v, scaleFactor);

					// create atom
					var site = new CMSite(s);
					// The scaled Cartesian position is mapped into cell fractions by the inverse
					// orientation matrix; with units bohr, x is first multiplied by
					// BohrToAngstrom.
					site.FracCoordinates = CMMatrixMath.MultiplyVector(invOrientationMatrix, v);
					site.Label = string.Format(CultureInfo.InvariantCulture, "{0}{1}", s, 1 + sites.Count);
				
					sites.Add(site);
				}
				else
				{
					// The whole lowered line is matched by prefix, so any line with fewer than
					// four fields is read as units; an unrecognised one sets the scale back to
					// Angstroms.
					scaleFactor = ScaleFactorFromUnits(line.ToLower());
				}
			}

			if (sites.Count > 0)
			{
				Crystal.SetSites(sites);
				return true;
			}
			
			return false;
		}

		// read the file, looking for both lattice and positions blocks

		private bool IsCellFile()
		{
			// The file is accepted only if a lattice block (cart or abc) and a positions block
			// (frac or abs) both appear, in any order; the scan stops once both are seen.
			bool foundLattice = false;
			bool foundPositions = false;
			
			while (LineIndex < NumLines)
			{
				string line = Lines[LineIndex++];

				string lineTrimmed = line.Trim();
				
				if (lineTrimmed.Length < 1)
				{
					continue;
				}

				if (lineTrimmed.StartsWith("!"))
				{
					continue;
				}

				if (lineTrimmed.StartsWith("%"))
				{
					lineTrimmed = lineTrimmed.ToLower();
					
					if (lineTrimmed.StartsWith("%block lattice_cart"))
						foundLattice = true;
					else if (lineTrimmed.StartsWith("%block lattice_abc"))
						foundLattice = true;
					else if (lineTrimmed.StartsWith("%block positions_frac"))
						foundPositions = true;
					else if (lineTrimmed.StartsWith("%block positions_abs"))
						foundPositions = true;
					
					if (foundLattice && foundPositions)
					{
						break;
					}
				}
			}

			return (foundLattice && foundPositions);
		}

		double ScaleFactorFromUnits(string units)
		{
			// Units are matched by the prefix of the lowered text: "nm" gives 10 (1 nm = 10 Å),
			// "cm" gives 1e8, and "bohr" or "a0" gives CMMath.BohrToAngstrom. Anything unmatched
			// keeps 1.0, meaning Angstroms.
			double scaleFactor = 1.0;	// Angstroms

			if (units.StartsWith("ang"))
			{
				scaleFactor = 1.0;
			}
			else if (units.StartsWith("bohr") || units.StartsWith("a0"))
			{
				scaleFactor = CMMath.BohrToAngstrom;
			}
			else if (units.StartsWith("m"))
			{
				scaleFactor = 1e10;
			}
			else if (units.StartsWith("cm"))
			{
				scaleFactor = 1e8;
			}
			else if (units.StartsWith("nm"))
			{
				scaleFactor = 10.0;
			}

			return scaleFactor;
		}
	}
}
