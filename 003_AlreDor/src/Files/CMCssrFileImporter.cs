using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

using CMUtils;

using AlreDor.Model;
using AlreDor.Utils;


namespace AlreDor.Files
{

	/// <summary>
	/// Imports a CSSR crystal file into one crystal: cell lengths on line 1, angles and space-group
	/// number on line 2, two skipped lines, then one site per line.
	/// </summary>
	class CMCSSRFileImporter : FileImporter
	{

		private StreamReader DataFile = null;

		public CMCSSRFileImporter() : base(null, false)
		{ }

		public override bool Import(Stream stream, string name)
		{
			try
			{
				FileName = name;

				// Disposing the reader also closes the stream, so the caller must not reuse the
				// stream after Import returns.
				using (stream)
				{
					using (DataFile = new StreamReader(stream))
					{
						return LoadData();
					}
				}
			}
			catch (Exception e)
			{
				// Any exception while parsing is logged and reported as a failed import (false)
				// rather than thrown.
				Logger.Instance.Warn(string.Format("Error importing CSSR file: {0}", e.Message));
			}

			return false;
		}

		public override MemoryStream IconImage()
		{
			return GetIcon("cssr");
		}



		//-------------------------------------------------------------------

		//
		// We can't count characters in a file if it has a UTF16 byte-order-marker at the 
		// start. So we stick to 8-bit chars here.
		//
		private bool LoadData()
		{
			if (DataFile.BaseStream.Length == 0)
				return false;

			// StreamReader defaults to UTF-8 and only changes CurrentEncoding when it detects a
			// different byte-order mark, so a UTF-16 file is rejected here before any line is
			// parsed.
			if (DataFile.CurrentEncoding != Encoding.UTF8)
			{
				Error = "Unable to read file!";
				ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");

				return false;
			}

			CMCrystal theCrystal = NewCrystal();
			theCrystal.Name = FileName;



			//
			// Get the lattice constants
			//
			string lineString = DataFile.ReadLine();
			// Letters, signs and separators become spaces, so "a= 5.43 b= 5.43" splits into
			// numbers; a minus sign is dropped too, so negative values read as positive.
			lineString = RemoveNonNumeralsFromString(lineString);

			string utf8String = StringUtils.ToUTF8(lineString, true);

			double a1 = 0, a2 = 0, a3 = 0, a4 = 0;


			string[] linecomps = utf8String.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			if (linecomps.Length < 3)
				return false;

			// With four values the first is taken as a leading field and skipped, so a, b and c
			// are always the last three.
			if (linecomps.Length == 4)
			{
				// The first value is read but not used.
				//
				if (!double.TryParse(linecomps[0], out a1))
					return false;

				if (!double.TryParse(linecomps[1], out a2))
					return false;
				if (!double.TryParse(linecomps[2], out a3))
					return false;
				if (!double.TryParse(linecomps[3], out a4))
					return false;
			}
			else if (linecomps.Length == 3)
			{
				if (!double.TryParse(linecomps[0], out a2))
					return false;
				if (!double.TryParse(linecomps[1], out a3))
					return false;
				if (!double.TryParse(linecomps[2], out a4))
					return false;
			}


			// Cell lengths under 0.1 reject the file; this also catches a two-value line where a4
			// stays 0.
			if (a2 < 0.1 || a3 < 0.1 || a4 < 0.1)
				return false;


			theCrystal.A = a2;
			theCrystal.B = a3;
			theCrystal.C = a4;


			//
			// Angles and space-group
			//
			lineString = DataFile.ReadLine();
			lineString = RemoveNonNumeralsFromString(lineString);

			utf8String = StringUtils.ToUTF8(lineString, true);


			int spacegroupnum = 0;
			double b1 = 0, b2 = 0, b3 = 0;

			linecomps = utf8String.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			// With fewer than three values the cell defaults to 90/90/90 in space group 1 and the
			// import continues after the alert.
			if (linecomps.Length < 3)
			{
				// Fall back to default angles and spacegroup when the line is incomplete
				//
				b1 = 90;
				b2 = 90;
				b3 = 90;
				spacegroupnum = 1;

				ShowAlert("Error reading line 2:", "Expected three angles plus spacegroup number. Will use default settings instead.");
			}
			else
			{

				if (!double.TryParse(linecomps[0], out b1))
					return false;
				if (!double.TryParse(linecomps[1], out b2))
					return false;
				if (!double.TryParse(linecomps[2], out b3))
					return false;

				// A line with exactly three angles leaves spacegroupnum at 0, in which case the
				// lookup below may not set a symbol.
				if (linecomps.Length >= 4)
				{
					if (!int.TryParse(linecomps[3], out spacegroupnum))
						return false;
				}
			}


			// Angles outside 1 to 180 degrees reject the whole file.
			if (b1 < 1 || b1 > 180 || b2 < 1 || b2 > 180 || b3 < 1 || b3 > 180)
				return false;


			theCrystal.Alpha = b1;
			theCrystal.Beta = b2;
			theCrystal.Gamma = b3;



			string spacegroup = string.Empty;
			if (CMSpaceGroups.GetSpacegroupWithNumber(spacegroupnum, ref spacegroup))
			{
				theCrystal.SpaceGroupSymbol = StringUtils.FromUTF8(spacegroup);
			}



			//
			// Skip to the atom list
			//
			DataFile.ReadLine();
			DataFile.ReadLine();



			//
			// Atom coordinates...
			//
			var theSites = new List<CMSite>();

			while (!DataFile.EndOfStream)
			{
				lineString = DataFile.ReadLine();
				utf8String = StringUtils.ToUTF8(lineString, true);

				double n1;
				double x = 0, y = 0, z = 0;
				string symbol = string.Empty;

				linecomps = utf8String.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				// Fewer than four fields ends the atom list; later lines are ignored.
				if (linecomps.Length < 4)
				{
					// Probably reached the end of the file here
					break;
				}

				// A numeric first field is a serial number, so the label, x, y, z move one column
				// right; that layout needs five fields and a four-field line throws
				// IndexOutOfRange, caught in Import.
				if (double.TryParse(linecomps[0], out n1))
				{
					symbol = linecomps[1];

					if (!double.TryParse(linecomps[2], out x))
						return false;
					if (!double.TryParse(linecomps[3], out y))
						return false;
					if (!double.TryParse(linecomps[4], out z))
						return false;
				}
				else
				{
					symbol = linecomps[0];

					if (!double.TryParse(linecomps[1], out x))
						return false;
					if (!double.TryParse(linecomps[2], out y))
						return false;
					if (!double.TryParse(linecomps[3], out z))
						return false;
				}


				string elementType = string.Empty;
				// Element type is built from the label's first one or two letters, e.g. "Si1" and
				// "SI2" give "Si" and "O1" gives "O".
				elementType += symbol[0];

				if (symbol.Length > 1)
				{
					// Symbol *may* have an index letter on the end instead of a number, e.g. O1a
					// Take account of that, and append to the element type

					if (symbol[1] >= 'A' && symbol[1] <= 'Z')
						elementType += char.ToLower(symbol[1]);
					else if (symbol[1] >= 'a' && symbol[1] <= 'z')
						elementType += symbol[1];
				}


				var newSite = new CMSite(StringUtils.FromUTF8(elementType));
				newSite.Label = StringUtils.FromUTF8(symbol);
				newSite.FracCoordinates = new CMVector(x, y, z);

				theSites.Add(newSite);
			}


			theCrystal.SetSites(theSites);



			// Construct the crystal...
			theCrystal.Generate();

			if (UserPreferences.AutoGenerateBondsOnFileImport)
			{
				theCrystal.AutoGenerateBonds();
			}


			// The preview is taken after Generate and bonding so it shows the finished structure.
			theCrystal.PreviewImage = new CMImage(PreviewImage());

			Structures.Add(theCrystal);

			return true;
		}


		/// <summary>
		/// Replaces anything that isn't a digit or a decimal point with a space, looking
		/// at no more than the first 256 characters of the line.
		/// 
		/// The file layout is: first line applies to lattice constants (a, b, c). 
		/// The second line applies to angles (alpha, beta, gamma), and the 
		/// space-group. A pair of ignored lines then precede the named-
		/// site fractional coordinates (label, x, y, z), which are separated by whitespace.
		/// </summary>
		private string RemoveNonNumeralsFromString(string inputString)
		{
			string utf8String = StringUtils.ToUTF8(inputString, true);

			string numberString = string.Empty;

			// load only the first 256 chars (which is typically enough for the used lines, assuming there is a reasonable newline...)
			//
			for (int i = 0; i < 256 && i < utf8String.Length; i++)
			{
				if (utf8String[i] == 0)
					break;

				if (utf8String[i] >= '0' && utf8String[i] <= '9')
					numberString += utf8String[i];
				else if (utf8String[i] == '.')		// note: does not account for comma separation!
					numberString += utf8String[i];
				else
					numberString += " ";
			}

			return StringUtils.FromUTF8(numberString);
		}



	}

}
