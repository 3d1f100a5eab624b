/*
 * Reads a single phase from a GSAS-style file of fixed-width records, keyed by CRS1 prefixes, into
 * one CMCrystal. LoadData splits the text into records, cutting it into 80-character pieces when
 * there are no line breaks. It then handles each record by key: phase name, atom count, cell
 * lengths and their sigmas, angles, spacegroup and atom records. ReadAtomLine adds a site on an A
 * record and attaches thermal parameters to the latest site on a B record, using the reciprocal
 * cell computed so far. A crystal is produced only if cell lengths and at least one site were
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;

namespace AlreDor.Files
{
    class CMGSASFileImporter: FileImporter
    {
		StreamReader DataFile;
		CMCrystal Crystal;
		/// <summary>
		/// Sites accumulate here across records, and a B record changes the last one added, so each
		/// atom's B record must follow its A record.
		/// </summary>
		List<CMSite> Sites;
		/// <summary>
		/// Declared atom count from the NATOM record; it is used only to log a warning and stays 0
		/// if that record is absent.
		/// </summary>
		int NumSites;

		/// <summary>
		/// Keys are matched as prefixes after leading trim characters are removed, and the embedded
		/// spaces are part of each key.
		/// </summary>
		const string kPhaseNameKey = "CRS1    PNAM";
		const string kNumberOfAtomsKey = "CRS1   NATOM";
		const string kCellLengthsKey = "CRS1  ABC   ";
		const string kCellLengthErrorsKey = "CRS1  ABCSIG";
		const string kCellAnglesKey = "CRS1  ANGLES";
		const string kAtomicCoordinatesKey = "CRS1  AT";
		const string kSpacegroupKey = "CRS1  SG SYM";

		const int kGSASRecordLength = 80;

		public CMGSASFileImporter(bool withProgress = false) : base(null, withProgress) 
        {
            Crystal = null;
        }

		/// <summary>
		/// Any exception is logged and reported as false. This includes an index error from a
		/// record too short for the fixed columns ReadAtomLine reads.
		/// </summary>
		public override bool Import(Stream stream, string name)
		{
			try
			{
				FileName = name;

				using (stream)
				{
					using (DataFile = new StreamReader(stream))
					{
						return LoadData();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Warn(string.Format("Error importing GROMACS file: {0}", ex.Message));
			}

			return false;
		}

        public override System.IO.MemoryStream IconImage()
        {
            return GetIcon("gsas");
        }

        bool LoadData()
		{
			if (DataFile.BaseStream.Length == 0) return false;

			if (DataFile.CurrentEncoding != System.Text.Encoding.UTF8)
			{
				Error = "Unable to read file!";
				ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
				return false;
			};

			var data = DataFile.ReadToEnd();
			var lines = data.Split(NewLineSeparators, StringSplitOptions.RemoveEmptyEntries);
			var lineCount = lines.Count();

			int ptr = 0;
            
			if (lineCount == 1)
			{
				// There's a bug in the GSAS file generator that appends all records with no newline terminator
				// so simulate a line-break at the record length (80 chars)

				var length = DataFile.BaseStream.Length;
				// Each piece takes up to 80 characters, so 200 characters give records of 80, 80
				// and 40; text shorter than one record is rejected.
				if (length < kGSASRecordLength) return false;

				var pos = 0;
                var records = new List<string>(); 
				while (pos < length)
				{
					var recordLength = Math.Min(kGSASRecordLength, data.Length - pos);
					var record = data.Substring(pos, recordLength);
					pos += kGSASRecordLength;
					records.Add(record);
				}

				lines = records.ToArray();
				lineCount = lines.Count();
			}

			Crystal = NewCrystal();
			Crystal.Name = FileName;
			Sites = new List<CMSite>();
			bool hasCellParameters = false;

			while (ptr < lineCount)
			{
				var s = lines[ptr++];
				s = s.TrimStart(TrimCharacters);

				if (s.StartsWith(kPhaseNameKey))
				{
					s = s.Replace(kPhaseNameKey, "");
					var s8 = StringUtils.ToUTF8(s, true);

					var name = s8;
					if (!string.IsNullOrEmpty(name))
                    {
						var notes = string.Format("{0} loaded from GSAS file", name);
						Crystal.Notes = notes;
					}
                    else
                    {
						Crystal.Notes = "Unknown phase from GSAS file";
					}
				}
				else if (s.StartsWith(kNumberOfAtomsKey))
				{
					s = s.Replace(kNumberOfAtomsKey, "");
                    var s8 = StringUtils.ToUTF8(s, true);

                    if (!int.TryParse(s8, out NumSites))
					{
						Error = "Error reading GSAS file";
						ErrorDetail = string.Format("Unable to read number of atoms at line {0}", ptr);
						return false;
					}
				}
				else if (s.StartsWith(kCellLengthsKey))
				{
					s = s.Replace(kCellLengthsKey, "");
					var s8 = StringUtils.ToUTF8(s, true);

					double a = 0, b = 0, c = 0;
					var parts = s8.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

					bool ok = false;
					if (parts.Length >= 3)
					{
						ok = true;
						if (!double.TryParse(parts[0], out a)) ok = false;
						if (!double.TryParse(parts[1], out b)) ok = false;
						if (!double.TryParse(parts[2], out c)) ok = false;
					}

					if (!ok)
					{
						Error = "Error reading GSAS file";
						ErrorDetail = string.Format("Unable to read cell lengths at line {0}", ptr);
						return false;
					}

					Crystal.A = a;
					Crystal.B = b;
					Crystal.C = c;
					// Only the lengths record marks the cell as present; an angles record is not
					// required.
					hasCellParameters = true;

					// The reciprocal cell is recomputed after the lengths and again after the
					// angles, so AStar, BStar and CStar reflect whatever cell values were read
					// before a later B record.
					Crystal.CalculateReciprocalCell();
				}
				else if (s.StartsWith(kCellLengthErrorsKey))
				{
					s = s.Replace(kCellLengthErrorsKey, "");
					var s8 = StringUtils.ToUTF8(s, true);

					double a = 0;
					double b = 0;
					double c = 0;
					var parts = s8.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

					if (parts.Length >= 3)
					{
						// Sigmas are optional: a bad value skips the record through continue
						// instead of failing, and HasErrors is set only when all three parse.
						if (!double.TryParse(parts[0], out a)) continue;
						if (!double.TryParse(parts[1], out b)) continue;
						if (!double.TryParse(parts[2], out c)) continue;

						Crystal.HasErrors = true;
						Crystal.SigmaA = a;
						Crystal.SigmaB = b;
						Crystal.SigmaC = c;
					}
				}
				else if (s.StartsWith(kCellAnglesKey))
				{
					s = s.Replace(kCellAnglesKey, "");
					var s8 = StringUtils.ToUTF8(s, true);

					double alpha = 0, beta = 0, gamma = 0;
					var parts = s8.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

					bool ok = false;
					if (parts.Length >= 3)
					{
						ok = true;
						if (!double.TryParse(parts[0], out alpha)) ok = false;
						if (!double.TryParse(parts[1], out beta)) ok = false;
						if (!double.TryParse(parts[2], out gamma)) ok = false;
					}

					if (!ok)
					{
						Error = "Error reading GSAS file";
						ErrorDetail = string.Format("Unable to read cell angles at line {0}", ptr);
						return false;
					}

					Crystal.Alpha = alpha;
					Crystal.Beta = beta;
					Crystal.Gamma = gamma;

					Crystal.CalculateReciprocalCell();
				}
				else if (s.StartsWith(kAtomicCoordinatesKey))
				{
					s = s.Replace(kAtomicCoordinatesKey, "");

					if (!ReadAtomLine(s))
					{
						Error = "Error reading GSAS file";
						ErrorDetail = string.Format("Unable to read atom at line {0}", ptr);
						return false;
					}
				}
				else if (s.StartsWith(kSpacegroupKey))
				{
					s = s.Replace(kSpacegroupKey, "");
					var s8 = StringUtils.ToUTF8(s, true);
					var spaceGroupSymbol = s8;

					int originChoice = 0;
					// The symbol and origin choice are assigned only when ConvertSpacegroupSymbol
					// accepts the symbol; otherwise the record has no effect.
					if (CMUtils.CMSpaceGroups.ConvertSpacegroupSymbol(ref spaceGroupSymbol, ref originChoice))
					{
						Crystal.SpaceGroupSymbol = CMUtils.StringUtils.FromUTF8(spaceGroupSymbol);
						Crystal.OriginChoice = originChoice;
					}
				}
			}

			// A missing NATOM, angles or spacegroup record does not block the import, but missing
			// sites or cell lengths do.
			if (Sites.Count > 0 && hasCellParameters)
			{
				Crystal.SetSites(Sites);
                Crystal.PreviewImage = new CMImage(PreviewImage());
                Crystal.Generate();

				if (UserPreferences.AutoGenerateBondsOnFileImport)
				{
					Crystal.AutoGenerateBonds();
				}

				Structures.Add(Crystal);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Parses one atom record with the key removed. The first word is the atom number with a
		/// record letter appended, e.g. "12A" is atom 12 of kind A and gives index 11. An index at
		/// or past NumSites only logs a warning. An empty record makes words[0] throw, which Import
		/// catches.
		/// </summary>
		bool ReadAtomLine(string line)
		{
			var s8 = StringUtils.ToUTF8(line, false);
			int tokenCount;
			char lastChar;

			var words = s8.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			var firstTokenCount = words.Length;

			var atomNumberS = words[0].Substring(0, words[0].Length - 1);
			if (!int.TryParse(atomNumberS, out tokenCount)) 
				return false;

			lastChar = words[0].Last();
			int anum = tokenCount - 1;

			if (anum >= NumSites)
				Logger.Instance.Warn("Warning: GSAS file contains more sites than specified by its numAtoms parameter!");

			if (lastChar == 'A')
			{
				double x, y, z;
				float occupancy;
				int serial;

				var label = string.Empty;
				var legacyELLPSD = string.Empty;
				var symbol = string.Empty;

				// atom-coordinate definition
				if (firstTokenCount < 8) 
					return false;

				label = words[1];

				if (!double.TryParse(words[2], out x)) return false;
				if (!double.TryParse(words[3], out y)) return false;
				if (!double.TryParse(words[4], out z)) return false;
				
				// The occupancy may run into trailing letters. The leading non-letter characters
				// are parsed and the rest is kept, so "1.000I" gives 1.000 and "I".
				var so = words[5];
				so = new string(so.TakeWhile(c => !char.IsLetter(c) ).ToArray());
				if (!float.TryParse(so, out occupancy)) return false;
				
				legacyELLPSD = words[5].Substring(so.Length);

				if (!int.TryParse(words[6], out serial)) return false;
				symbol = words[7];

				var s16 = StringUtils.FromUTF8(label);
				// The element comes from words[1] via ValidateElementSymbol, while the site label
				// is set to the letters that followed the occupancy.
				var validSymbol = AlreDor.Model.CMElements.ValidateElementSymbol(s16);
				CMSite site = new CMSite(validSymbol);
				site.Label = StringUtils.FromUTF8(legacyELLPSD);

				site.FracCoordinates = new CMVector(x, y, z);

				// the type and thermal parameter values are deferred to the next read-cycle, when the associated ELLPSD line is parsed

				var so0 = site.Occupants.First();
				so0.Occupancy = (double)occupancy;
				
				Sites.Add(site);
			}
			else if (lastChar == 'B')
			{
				// With no site added yet, a B record returns false and LoadData fails the import.
				var site = Sites.LastOrDefault();
				if (site == null) return false;

				var typeCodeS = "";
				var values = new float[6];
				var substr = "";

				// Offsets index the record after the key was removed. Characters 66–69 hold the
				// type code, and values are 10-character fields starting at 4.
				for (var i = 0; i < 4; i++)
				{
					typeCodeS += s8[66 + i]; //type-position of 'ellipsoid type' token in ATOM-record
				}

				// Code I: one isotropic value from characters 4–13; an unparsable value leaves the
				// site without an ellipsoid rather than failing.
				if (typeCodeS[0] == 'I')
				{
					// temperature factors
					for (var i = 0; i < 10; i++)
					{
						substr += s8[4 + i]; //B-iso value field of ELLPSD-record
					}

					if (float.TryParse(substr, out values[0]))
					{
						site.ThermalEllipsoid = CMThermalEllipsoid.CreateUIso(values[0]);
						Crystal.HasEllipsoids = true;
					}
				}
				else if (typeCodeS[0] == 'A')
				{
					// thermal ellipsoid
					int i1 = 0;
					// Code A: field i1 starts at 4 + 10·i1, e.g. the third at 24, giving six
					// fields from 4–13 to 54–63. Parsing stops at the first bad field, and then no
					// ellipsoid is set.
					for (; i1 < 6; i1++)
					{
						substr = "";
						for (var i2 = 0; i2 < 10; i2++)
						{
							substr += s8[4 + 10 * i1 + i2]; //B-ij value fields of ELLPSD-record
						}

						if (!float.TryParse(substr, out values[i1]))
						{
							break;
						}
					}

					if (i1 == 6)
					{
						// The six values arrive as b11, b22, b33, b23, b13, b12, so values[3], [4]
						// and [5] fill the off-diagonal pairs of the symmetric matrix.
						var Bij = new CMMatrix(values[0], values[5], values[4], //[b11] [b12] [b13])
                                               values[5], values[1], values[3], //[b12] [b22] [b23]
                                               values[4], values[3], values[2]); //[b13] [b23] [b33]

						site.ThermalEllipsoid = CMAnisotropicThermalEllipsoid.Create(Bij, Crystal.AStar, Crystal.BStar, Crystal.CStar);
						Crystal.HasEllipsoids = true;
					}
				}
			}
            
			// Records with a letter other than A or B are accepted and ignored.
			return true;
		}
	}
}
