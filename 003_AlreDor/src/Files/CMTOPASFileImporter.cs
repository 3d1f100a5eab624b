/*
 * Reads a plain-text crystal structure input file and builds one crystal for each structure block.
 * A block is opened by a line starting with "str" or "STR". LoadData splits the text into lines
 * and skips blank lines, block comments and apostrophe comment lines. It sends each remaining
 * line, by its first token, to a reader method. Those readers fill shared state: Crystal, the six
 * cell flags, Sites, CurrentSite and StringNotes. Each new block or the end of the text runs
 * FinalizeStructure, which keeps the crystal only if its cell is complete, and then ClearCrystal.
 * Lines starting with "occ" or a thermal keyword apply to the site read most recently, so they
 * must come after a site line. VerifyData is a separate static check that scans only the first
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

using CMUtils;
using CMUtils.Internal;
using AlreDor.Model;

namespace AlreDor.Files
{
	partial class CMTOPASFileImporter : FileImporter
	{
		/// <summary>
		/// Reader over the imported stream; ImportData creates and disposes it, and LoadData reads
		/// the whole text through it.
		/// </summary>
		StreamReader DataFile;

		/// <summary>
		/// Cursor into Lines; LoadData advances it before handling each line.
		/// </summary>
		int LineIndex;
		string[] Lines;
		int NumLines;
		/// <summary>
		/// Crystal being filled for the current block; ClearCrystal sets it to null, so a
		/// NewCrystal call always follows it.
		/// </summary>
		CMCrystal Crystal;

		/// <summary>
		/// Collects phase_name values, one per line, plus a trailer added in FinalizeStructure
		/// before conversion to RTF.
		/// </summary>
		string StringNotes;

		/// <summary>
		/// Each flag is set when its cell parameter is read, or all six at once by a crystal-system
		/// line. FinalizeStructure and HasUnitCell need all six to be set.
		/// </summary>
		bool HasA, HasB, HasC, HasAlpha, HasBeta, HasGamma;
		/// <summary>
		/// Site created by the latest site line; occ and thermal lines attach to it even when it
		/// was not added to Sites.
		/// </summary>
		CMSite CurrentSite;
		/// <summary>
		/// Sites whose x, y and z all parsed; handed to Crystal in FinalizeStructure.
		/// </summary>
		List<CMSite> Sites;

		public CMTOPASFileImporter(bool withProgress) : base(null, withProgress)
		{
			ClearCrystal();
		}

		public override bool Import(Stream stream, string name)
		{
			// ImportData does the work; it is handed to the base class's progress wrapper.
			return ImportWithProgress(ImportData, stream, name);
		}

		public bool ImportData(Stream stream, string name)
		{
			try
			{
				// Set before parsing because LoadData names the kept structures after it.
				FileName = name;
				// Both the stream and the reader are disposed when LoadData returns or throws. Any
				// exception is logged and turned into a false result, including a FormatException
				// from a numeric conversion.
				using (stream)
				using (DataFile = new StreamReader(stream))
					return LoadData();
			}
			catch (Exception e)
			{
				Utils.Logger.Instance.Warn(String.Format("Error importing TOPAS file: {0}", e.ToString()));
			}
			return false;
		}

		public override MemoryStream IconImage()
		{
			return GetIcon("topas");
		}

		bool LoadData()
		{
			var dataLength = DataFile.BaseStream.Length;
			// An empty stream returns false without setting Error.
			if (dataLength == 0)
				return false;

			var encoding = DataFile.CurrentEncoding;
			// Unless the reader reports the UTF8 encoding object, parsing stops with a user-facing
			// error.
			if (encoding != Encoding.UTF8)
			{
				Error = "Unable to read file!";
				ErrorDetail = String.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)", Array.Empty<object>());
				return false;
			}

			var text = DataFile.ReadToEnd();
			// Splitting keeps empty entries; these are skipped by the length check below.
			Lines = text.Split(NewLineSeparators, StringSplitOptions.None);
			NumLines = Lines.Count();
			LineIndex = 0;

			ClearCrystal();
			Crystal = NewCrystal();

			bool isInStructure = false;
			bool isInHashComment = false;
			while (LineIndex < NumLines)
			{
				SetProgressAmount(1.0 * LineIndex / (1.0 * NumLines));
				string nextLine = Lines[LineIndex++];

				if (nextLine.Length == 0)
					continue;

				nextLine = nextLine.Trim();
				if (nextLine.StartsWith("/*"))
				{
					isInHashComment = nextLine.IndexOf("*/", 2) == -1;
					continue;
				}
				if (nextLine.StartsWith("*/"))
				{
					if (isInHashComment)
						isInHashComment = false;
					continue;
				}
				if (isInHashComment)
					continue;

				// Lines starting with an apostrophe and a space are single-line comments.
				if (nextLine.StartsWith("' "))
					continue;

				// Any line starting with these three letters begins a new block. The previous
				// crystal is kept only if FinalizeStructure accepts it, and then the per-block
				// state is reset.
				if (nextLine.StartsWith("str") || nextLine.StartsWith("STR"))
				{
					if (isInStructure)
					{
						if (FinalizeStructure())
							Structures.Add(Crystal);

						ClearCrystal();
						Crystal = NewCrystal();
					}

					isInStructure = true;

					// parse out space group string;
					int i1 = nextLine.IndexOf("(");
					// The space group is the text after "(" up to the first comma, or else up to
					// ")". "STR(Fm-3m)" gives "Fm-3m".
					if (i1 != -1)
					{
						int ia = i1 + 1;
						i1 = nextLine.IndexOf(",");
						if (i1 == -1)
							i1 = nextLine.IndexOf(")");
						if (i1 != -1)
						{
							int n = i1 - ia;
							var sg = nextLine.Substring(ia, n);
							ReadSpacegroupString(sg);
						}
					}
					continue;
				}

				// Lines before the first block are ignored.
				if (!isInStructure)
					continue;

				// Tokens are split on spaces only, so tabs stay inside tokens.
				var components = nextLine.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries).ToList();
				if (components == null)
					continue;

				// Tokens starting with "!" or "@" are dropped so that keyword/value pairs line up.
				// "a @ 5.43" becomes "a", "5.43", and "x !xv 0.25" becomes "x", "0.25".
				var filtComponents = new List<string>();
				foreach(string nextComp in components)
				{
					if (nextComp.StartsWith("!") || nextComp.StartsWith("@"))
						continue;

					filtComponents.Add(nextComp);
				}
				components = filtComponents;

				var firstLine = components.First();
				if (String.IsNullOrEmpty(firstLine))
					continue;

				// Keywords match exactly, while crystal-system words match as a prefix of the
				// first token. space_group and phase_name read the second token, so a line with
				// only the keyword throws and the import returns false.
				if (firstLine.Equals("space_group"))
				{
					var space = components[1];
					ReadSpacegroupString(space);
				}
				else
				if (firstLine.Equals("phase_name"))
				{
					var s = components[1];
					StringNotes += s;
					StringNotes += Environment.NewLine;
				}
				else
				if (firstLine.Equals("a") || firstLine.Equals("b") || firstLine.Equals("c") ||
					firstLine.Equals("al") || firstLine.Equals("be") || firstLine.Equals("ga"))
				{
					ReadCellParameterWithComponents(components);
				}
				else
				if (firstLine.Equals("site"))
				{
					ReadSiteWithComponents(components);
				}
				else
				if (firstLine.Equals("occ"))
				{
					ReadSiteOccupancyWithComponents(components);
				}
				else
				if (firstLine.Equals("ADPs") || firstLine.Equals("u11") || firstLine.Equals("u12") || firstLine.Equals("u13") || firstLine.Equals("u22") || firstLine.Equals("u23") || firstLine.Equals("u33"))
				{
					ReadThermalEllipsoidWithComponents(components);
				}
				else
				if (firstLine.StartsWith("Cubic"))
				{
					// Gets the whole trimmed line rather than the tokens, because
					// ReadConstrainedCell strips parentheses and "@" itself.
					ReadConstrainedCell(nextLine, "Cubic");
				}
				else
				if (firstLine.StartsWith("Tetragonal"))
				{
					ReadConstrainedCell(nextLine, "Tetragonal");
				}
				else
				if (firstLine.StartsWith("Hexagonal"))
				{
					ReadConstrainedCell(nextLine, "Hexagonal");
				}
				else
				if (firstLine.StartsWith("Trigonal"))
				{
					ReadConstrainedCell(nextLine, "Trigonal");
				}
				else
				if (firstLine.StartsWith("Rhombohedral"))
				{
					ReadConstrainedCell(nextLine, "Rhombohedral");
				}
				else
				if (firstLine.StartsWith("Monoclinic"))
				{
					ReadConstrainedCell(nextLine, "Monoclinic");
				}
				else
				if (firstLine.StartsWith("Orthorhombic"))
				{
					ReadConstrainedCell(nextLine, "Orthorhombic");
				}
			}	// while

			// The last block has no following "str" line, so it is finalized here.
			if (FinalizeStructure())
				Structures.Add(Crystal);

			// With several kept crystals, each is named "file - n" from 1 upward and only the
			// first stays visible. Otherwise the current Crystal object is named after the file.
			if (Structures.Count > 1)
			{
				int count = 1;
				foreach (var cs in Structures)
				{
					cs.Name = String.Format(CultureInfo.InvariantCulture, "{0} - {1}", FileName, count++);
					cs.Visible = false;
				}

				var first = Structures.First();
				first.Visible = true;
			}
			else
			{
				Crystal.Name = FileName;
			}

			// Returns true even when no block was kept.
			return true;
		}

		void ClearCrystal()
		{
			Crystal = null;
			StringNotes = String.Empty;
			HasA = HasB = HasC = HasAlpha = HasBeta = HasGamma = false;
			Sites = new List<CMSite>();
			CurrentSite = null;
		}

		/// <summary>
		/// Returns false, so the crystal is discarded, unless all six cell values were read; an
		/// empty site list is still accepted. Duplicates are merged before colors and radii are set
		/// from the element preferences, so every remaining site gets them. Generate runs next, and
		/// bonds are generated afterwards only if the preference is on.
		/// </summary>
		bool FinalizeStructure()
		{
			if (Sites == null)
				return false;

			if (!HasA || !HasB || !HasC ||
				!HasAlpha || !HasBeta || !HasGamma)
				return false;

			StringNotes += Environment.NewLine;
			StringNotes += "Imported from TOPAS 5 file";

			Crystal.Notes = StringUtils.PlainTextToRtf(StringNotes);
			Crystal.SetSites(Sites);

			Crystal.MergeDuplicateSites(UserPreferences.AutoDetectHexagonalFractions);

			// Set element colors according to UserPreferences
			foreach (var site in Crystal.Sites)
			{
				var symbol = site.PrincipalElementSymbol();
				(var color, var radius) = UserPreferences.ColorAndRadiusForElement(symbol);
				site.Color = color.Clone();
				site.Radius = radius;
			}

			Crystal.Generate();
			if (UserPreferences.AutoGenerateBondsOnFileImport)
				Crystal.AutoGenerateBonds();

			return true;
		}

		/// <summary>
		/// Removes the system word, parentheses and "@", then takes up to four positive numbers in
		/// order. Text that does not parse, zero and negatives are skipped. The cell is set only
		/// when the count fits the system; otherwise nothing changes. "Tetragonal(3.905 12.51)"
		/// yields a = b = 3.905, c = 12.51 and all angles 90. Always returns true.
		/// </summary>
		bool ReadConstrainedCell(string line, string system)
		{
			line = line.Replace(system, "");
			line = line.Replace("(", "");
			line = line.Replace(")", "");
			line = line.Replace("@", "");

			string[] vals = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
			if (vals == null || vals.Length == 0)
				return false;

			var doubles = new double[4];

			int ip = 0;
			foreach (var nextVal in vals)
			{
				var d = 0.0;
				// A parse failure leaves d at 0, so the value is dropped by the positive check
				// below.
				double.TryParse(nextVal, out d);
				if (d > 0)
				{
					doubles[ip++] = d;
					if (ip == 4)
						break;
				}
			}

			bool hasDefinedValues = false;
			if (system.Equals("Cubic"))
			{
				// 1 data item
				if (ip == 1)
				{
					hasDefinedValues = true;
					Crystal.A = Crystal.B = Crystal.C = doubles[0];
					Crystal.Alpha = Crystal.Beta = Crystal.Gamma = 90.0;
				}
			}
			else
			if (system.Equals("Tetragonal"))
			{
				// 2 data items
				if (ip == 2)
				{
					hasDefinedValues = true;
					Crystal.A = Crystal.B = doubles[0];
					Crystal.C = doubles[1];
					Crystal.Alpha = Crystal.Beta = Crystal.Gamma = 90.0;
				}
			}
			else
			if (system.Equals("Orthorhombic"))
			{
				// 3 data items
				if (ip == 3)
				{
					hasDefinedValues = true;
					Crystal.A = doubles[0];
					Crystal.B = doubles[1];
					Crystal.C = doubles[2];
					Crystal.Alpha = Crystal.Beta = Crystal.Gamma = 90.0;
				}
			}
			else
			if (system.Equals("Hexagonal") || system.Equals("Trigonal"))
			{
				// 2 data items
				if (ip == 2)
				{
					hasDefinedValues = true;
					Crystal.A = Crystal.B = doubles[0];
					Crystal.C = doubles[1];
					Crystal.Alpha = Crystal.Beta = 90.0;
					Crystal.Gamma = 120.0;
				}
			}
			else
			if (system.Equals("Rhombohedral"))
			{
				// 2 data items
				if (ip == 2)
				{
					hasDefinedValues = true;
					Crystal.A = Crystal.B = Crystal.C = doubles[0];
					// The single angle value is used for alpha, beta and gamma.
					Crystal.Alpha = Crystal.Beta = Crystal.Gamma = doubles[1];
				}
			}
			else
			if (system.Equals("Monoclinic"))
			{
				// 4 data items
				if (ip == 4)
				{
					hasDefinedValues = true;
					Crystal.A = doubles[0];
					Crystal.B = doubles[1];
					Crystal.C = doubles[2];
					// The fourth value is beta; alpha and gamma are fixed at 90.
					Crystal.Beta = doubles[3];
					Crystal.Gamma = Crystal.Alpha = 90.0;
				}
			}

			if (hasDefinedValues)
			{
				// All six flags are set at once, but only when the value count matched the system.
				HasA = HasB = HasC = HasAlpha = HasBeta = HasGamma = true;
			}

			return true;
		}

		// "a 5.431 b 5.431 c 5.431 al 90 be 90 ga 90": keyword and value pairs, any number on a line
		bool ReadCellParameterWithComponents(List<string> components)
		{
			// A pair whose value ConvertString rejects is skipped, unknown keywords are ignored,
			// and a lone trailing token is ignored. Values may be fractions such as "=1/3;".
			int numComponents = components.Count;
			int i = 0;
			while (i + 1 < numComponents)
			{
				string component = components[i++];
				double value;
				if (!ConvertString(components[i++], out value))
					continue;

				switch (component)
				{
					case "a": Crystal.A = value; HasA = true; break;
					case "b": Crystal.B = value; HasB = true; break;
					case "c": Crystal.C = value; HasC = true; break;
					case "al": Crystal.Alpha = value; HasAlpha = true; break;
					case "be": Crystal.Beta = value; HasBeta = true; break;
					case "ga": Crystal.Gamma = value; HasGamma = true; break;
				}
			}
			return true;
		}

		/// <summary>
		/// Needs a current site and a complete cell, because the ellipsoid is built from the
		/// reciprocal axis lengths.
		/// </summary>
		bool ReadThermalEllipsoidWithComponents(List<string> components)
		{
			if (CurrentSite == null)
				return false;

			if (!HasUnitCell())
				return false;

			var u = new CMMatrix();
			if (components[0].Equals("ADPs"))
			{
				// In the ADPs form, with "@" and "!" tokens already removed, positions 4, 6 and 8
				// give u11, u22 and u33, and positions 10, 12 and 14 give u12, u13 and u23. At
				// least 15 tokens are needed.
				if (components.Count < 15)
					return false;

				try
				{
					u[0, 0] = Convert.ToDouble(components[4]);
					u[1, 1] = Convert.ToDouble(components[6]);
					u[2, 2] = Convert.ToDouble(components[8]);
					u[0, 1] = Convert.ToDouble(components[10]);
					u[0, 2] = Convert.ToDouble(components[12]);
					u[1, 2] = Convert.ToDouble(components[14]);
				}
				catch (Exception e)
				{
					Utils.Logger.Instance.ErrorFormat("Error reading thermal ellipsoid components: {0}", e.ToString());
					return false;
				}
			}
			else
			{
				// need 6 components:
				//		u11 u12 u13 u22 u23 u33

				// get components into dictionary keyed by component name
				if (components.Count < 18)
					return false;

				// Each group of three tokens is taken as name, a middle token that is ignored, and
				// a value. Values are keyed by name, so a repeated name can leave one of the six
				// unset, and the lookups below then return false.
				var d = new Dictionary<string, double>();
				try
				{
					var key = components[0];
					var value = components[2];
					d[key] = Convert.ToDouble(value);

					key = components[3];
					value = components[5];
					d[key] = Convert.ToDouble(value);
					key = components[6];
					value = components[8];
					d[key] = Convert.ToDouble(value);

					key = components[9];
					value = components[11];
					d[key] = Convert.ToDouble(value);
					key = components[12];
					value = components[14];
					d[key] = Convert.ToDouble(value);

					key = components[15];
					value = components[17];
					d[key] = Convert.ToDouble(value);
				}
				catch (Exception e)
				{
					Utils.Logger.Instance.ErrorFormat("Error reading thermal ellipsoid components: {0}", e.ToString());
					return false;
				}

				var val = 0.0;
				if (!d.TryGetValue("u11", out val))
					return false;
				u[0, 0] = val;

				if (!d.TryGetValue("u22", out val))
					return false;
				u[1, 1] = val;

				if (!d.TryGetValue("u33", out val))
					return false;
				u[2, 2] = val;

				if (!d.TryGetValue("u12", out val))
					return false;
				u[0, 1] = val;

				if (!d.TryGetValue("u13", out val))
					return false;
				u[0, 2] = val;

				if (!d.TryGetValue("u23", out val))
					return false;
				u[1, 2] = val;
			}

			// symmetrise matrix
			u[1,0] = u[0,1];
			u[2,0] = u[0,2];
			u[2,1] = u[1,2];

			CurrentSite.ThermalEllipsoid = CMAnisotropicThermalEllipsoid.Create(u, Crystal.AStar, Crystal.BStar, Crystal.CStar);
			return true;
		}

		/// <summary>
		/// Token 1 becomes the element symbol and token 2 the occupancy. If the occupancy does not
		/// convert, no occupant is added, but the method still returns true. Each occ line appends,
		/// so repeated lines give several occupants.
		/// </summary>
		bool ReadSiteOccupancyWithComponents(List<string> components)
		{
			if (CurrentSite == null)
				return false;

			if (components.Count < 3)
				return false;

			string elementSymbol = ValidateElementSymbol(components[1]);
			string occupancyString = components[2];

			double occupancy = 0.0;
			if (ConvertString(occupancyString, out occupancy))
			{
				var occupant = new CMSiteOccupant(elementSymbol, occupancy);
				CurrentSite.Occupants.Add(occupant);
			}

			return true;
		}

		/// <summary>
		/// Always replaces CurrentSite, even when the new site is later left out of Sites. Tokens
		/// are read as keyword/value pairs, and "=x" or "=y" copy a coordinate already read earlier
		/// on the line. "site Fe1 x 0.25 y =x; z 0 occ Fe 1" gives (0.25, 0.25, 0) with one Fe
		/// occupant of 1.
		/// </summary>
		bool ReadSiteWithComponents(List<string> components)
		{
			// need atleast "site", label, "x", 0, "y", 0, "z", 0 ("beq", 0, "occ", element, 0)
			int numComponents = components.Count;

			// now we can create a crystal read in the data from this list
			var fractPosn = new CMVector();
			bool hasX = false;
			bool hasY = false;
			bool hasZ = false;
			bool hasBeq = false;

			CurrentSite = new CMSite();
			CurrentSite.Occupants = new List<CMSiteOccupant>();

			int i = 0;
			while (i < numComponents)
			{
				string component = components[i++];
				if (i >= numComponents)
					break;

				string value = components[i++];

				if (component.Equals("site"))
				{
					// The label is lowered and then title-cased, so "FE1" becomes "Fe1".
					CurrentSite.Label = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLower());
					continue;
				}

				if (component.Equals("x"))
				{
					double dx;
					if (ConvertString(value, out dx))
					{
						hasX = true;
						fractPosn.X = dx;
					}
					continue;
				}

				if (component.Equals("y"))
				{
					double dy;
					if (value.StartsWith("=x"))
					{
						// y copies x only if x was already parsed; otherwise y counts as missing.
						hasY = hasX;
						dy = fractPosn.X;
					}
					else
					{
						hasY = ConvertString(value, out dy);
					}

					if (hasY)
						fractPosn.Y = dy;

					continue;
				}

				if (component.Equals("z"))
				{
					double dz;
					if (value.StartsWith("=x"))
					{
						hasZ = hasX;
						dz = fractPosn.X;
					}
					else
					if (value.StartsWith("=y"))
					{
						hasZ = hasY;
						dz = fractPosn.Y;
					}
					else
					{
						hasZ = ConvertString(value, out dz);
					}

					if (hasZ)
						fractPosn.Z = dz;

					continue;
				}

				// If the beq value does not convert, the pair is simply ignored.
				if (component.Equals("beq"))
				{
					if (ConvertString(value, out var dBeq))
					{
						hasBeq = true;
						CurrentSite.ThermalEllipsoid = CMThermalEllipsoid.CreateBIso(dBeq);
						continue;
					}
				}

				// Consumes three tokens (occ, element and occupancy), so the index moves one extra
				// step.
				if (component.Equals("occ"))
				{
					// the following item should be the Element name
					var comps = new List<string>() { component, value, components[i] };
					ReadSiteOccupancyWithComponents(comps);

					i++;
					continue;
				}
			}

			// Coordinates are stored even if the site is then left out.
			CurrentSite.FracCoordinates = fractPosn;

			// add to sites if all info parsed correctly
			if (hasX && hasY && hasZ)
			{
                if (CurrentSite.Occupants != null)
                    Sites.Add(CurrentSite);
			}

			return true;
		}

		/// <summary>
		/// All six cell values must have been read; used before building thermal ellipsoids.
		/// </summary>
		bool HasUnitCell()
		{
			return HasA && HasB && HasC &&
					HasAlpha && HasBeta && HasGamma;
		}

		/// <summary>
		/// The character right after a colon picks origin 1 or 2, and any other character leaves
		/// OriginChoice unchanged. Without a colon the whole string is kept untrimmed.
		/// </summary>
		void ReadSpacegroupString(string inputString)
		{
			// find colon, if present, then use origin choice 2, otherwise or if ':1', then origin choice 1
			var colon = @":";
			int ic = inputString.IndexOf(colon);
			if (ic != -1)
			{
				char originChar = inputString[ic + 1];
				if (originChar == '1')
					Crystal.OriginChoice = 1;
				else
				if (originChar == '2')
					Crystal.OriginChoice = 2;

				// The symbol keeps the text before the colon, trimmed. For
				// example, "Fd-3m :2" becomes "Fd-3m".
				Crystal.SpaceGroupSymbol = inputString.Substring(0, ic).Trim();
			}
			else
			{
				Crystal.SpaceGroupSymbol = inputString;
			}
		}

		bool ConvertString(string inputString, out double outputValue)
		{
			outputValue = 0.0;

			if (String.IsNullOrEmpty(inputString))
				return false;

			bool stringIsValid = false;

			if (inputString.StartsWith("=0;"))
			{
				outputValue = 0.0;
				stringIsValid = true;
			}
			else
			if (inputString.StartsWith("="))
			{
				inputString = inputString.Replace("=", "");
				inputString = inputString.Replace(";", "");

				string[] split = inputString.Split(new char[]{'/'});
				if (split.Length > 1)
				{
					double dd = Convert.ToDouble(split[0]);
					double ud = Convert.ToDouble(split[1]);

					outputValue = dd / ud;
					stringIsValid = true;
				}
			}
			else
			{
				outputValue = Convert.ToDouble(inputString);
				stringIsValid = true;
			}

			return stringIsValid;
		}

		/// <summary>
		/// The text is lowered, title-cased and cut to two characters, and the second character is
		/// dropped unless it is a lowercase letter. "FE3+" becomes "Fe", and "O2-" becomes "O".
		/// </summary>
		string ValidateElementSymbol(string inputString)
		{
			string elementSymbol = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(inputString.ToLower());
			if (elementSymbol.Length > 2)
				elementSymbol = elementSymbol.Substring(0, 2);

			if (elementSymbol.Length == 2)
			{
				char lastChar = elementSymbol[1];
				if (lastChar < 'a' || lastChar > 'z')
					elementSymbol = elementSymbol.Substring(0, 1);
			}

			return elementSymbol;
		}

		/// <summary>
		/// Rewinds the stream and looks only at the first block, stopping at a second "str" line.
		/// It needs "a ", "b " and "c " lines (each with a space) plus lines starting with "al",
		/// "be", "ga" and "site". A line naming a crystal system counts as all six cell values. It
		/// returns true as soon as everything is found, and exceptions are logged and give false.
		/// </summary>
		public static bool VerifyData(Stream stream)
		{
			try
			{
				var dataFile = new StreamReader(stream);

				SetPosition(0, dataFile);

				if (dataFile.BaseStream.Length == 0)
					return false;

				var encoding = dataFile.CurrentEncoding;
				if (encoding != Encoding.UTF8)
					return false;

				var text = dataFile.ReadToEnd();
				var lines = text.Split(NewLineSeparators, StringSplitOptions.None);
				var numLines = lines.Count();

				int count = 0;
				if (numLines == 0)
					return false;

				var isOK = false;
				var isInHashComment = false;
				var hasStructure = false;
				var hasSites = false;
				var hasA = false;
				var hasB = false;
				var hasC = false;
				var hasAlpha = false;
				var hasBeta = false;
				var hasGamma = false;

				while (count < numLines)
				{
					string nextLine = lines[count++];

					if (nextLine.Length == 0)
						continue;

					nextLine = nextLine.Trim();
					if (nextLine.StartsWith("/*"))
					{
						isInHashComment = nextLine.IndexOf("*/", 2) == -1;
						continue;
					}
					if (nextLine.StartsWith("*/"))
					{
						if (isInHashComment)
							isInHashComment = false;
						continue;
					}
					if (isInHashComment)
						continue;

					if (nextLine.StartsWith("' "))
						continue;

					if (nextLine.StartsWith("str") || nextLine.StartsWith("STR"))
					{
						if (hasStructure)
							break;

						hasStructure = true;
						continue;
					}

					if (!hasStructure)
						continue;

					bool valid = true;
					if (nextLine.StartsWith("a "))
						hasA = true;
					else
					if (nextLine.StartsWith("b "))
						hasB = true;
					else
					if (nextLine.StartsWith("c "))
						hasC = true;
					else
					if (nextLine.StartsWith("al"))
						hasAlpha = true;
					else
					if (nextLine.StartsWith("be"))
						hasBeta = true;
					else
					if (nextLine.StartsWith("ga"))
						hasGamma = true;
					else
					if (nextLine.StartsWith("site"))
						hasSites = true;
					else
						valid = false;

					if (!valid)
					{
						if (nextLine.Contains("Cubic") || nextLine.Contains("Tetragonal") ||
							nextLine.Contains("Hexagonal") || nextLine.Contains("Trigonal") ||
							nextLine.Contains("Rhombohedral") || nextLine.Contains("Monoclinic") ||
							nextLine.Contains("Orthorhombic"))
						{
							hasA = hasB = hasC = hasAlpha = hasBeta = hasGamma = true;
							isOK = true;
						}
					}

					// Recomputed after every line, so the result also needs a site line in the
					// first block.
					isOK = hasStructure && hasA &&
							hasB && hasC &&
							hasAlpha && hasBeta && hasGamma && hasSites;

					if (isOK)
						break;
				}

				return isOK;
			}
			catch (Exception e)
			{
				Utils.Logger.Instance.Warn(String.Format("Error verifying TOPAS file: {0}", e.Message));
			}

			return false;
		}
	}

}
