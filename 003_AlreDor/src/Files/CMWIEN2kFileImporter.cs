using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Globalization;
using System.Text;

using CMUtils;

using AlreDor.Model;
using AlreDor.Utils;

namespace AlreDor.Files
{

	partial class CMWIEN2kFileImporter : FileImporter
	{

		private StreamReader DataFile = null;

		/// <summary>
		/// Shared with ReadLatticeInfo, ReadSite and ReadGEPs, which fill it in file order.
		/// </summary>
		private CMCrystal Crystal = null;
		/// <summary>
		/// Set by ReadLatticeInfo; it fixes how many site blocks ReadSite reads next.
		/// </summary>
		private int NumAtomTypes = 0;



		public CMWIEN2kFileImporter() : base(null, false)
		{
			Crystal = null;
			NumAtomTypes = 0;
		}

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
			catch (Exception e)
			{
				Logger.Instance.Warn(string.Format("Error importing wien2k file: {0}", e.Message));
			}

			return false;
		}

		public override MemoryStream IconImage()
		{
			return GetIcon("wien2k");
		}



		private bool LoadData()
		{
			if (DataFile.BaseStream.Length == 0)
				return false;

			if (DataFile.CurrentEncoding != Encoding.UTF8)
			{
				Error = "Unable to read file!";
				ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");

				return false;
			}



			Crystal = NewCrystal();
			Crystal.Name = FileName;



			//
			// First line is the crystal name. 
			//
			string lineString = DataFile.ReadLine();

			// The escaped "\\n" puts a literal backslash-n into the notes, not a newline.
			string chemName = lineString + "\\n(Imported from WIEN2k file)\\n";
			Crystal.Notes = chemName;



			//
			// Next: the lattice information, which also gives the number of atom types.
			//
			if (!ReadLatticeInfo())
				return false;


			//
			// Now we read each atom type.
			//
			var theSites = new List<CMSite>();

			// Each site block must parse, or the whole import fails.
			for (int n = 0; n < NumAtomTypes; n++)
			{
				var newSite = ReadSite();
				if (newSite == null)
					return false;

				theSites.Add(newSite);
			}

			Crystal.SetSites(theSites);



			//
			// Finally there's the symmetry operators (GEPS)
			//
			if (!ReadGEPs())
				return false;


			// Construct the crystal...
			Crystal.PreviewImage = new CMImage(PreviewImage());
			// The preview is captured before Generate and bonding here, unlike the CSSR importer.
			Crystal.Generate();

			if (UserPreferences.AutoGenerateBondsOnFileImport)
			{ 
				Crystal.AutoGenerateBonds();
			}


			Structures.Add(Crystal);

			return true;
		}


		//----------------------------------------------------------------

		//
		// Subroutines
		//


		//
		// The three lines after the title: the lattice type with the number of inequivalent
		// atoms ("F   LATTICE,NONEQUIV.ATOMS:  2 225_Fm-3m"), the calculation mode
		// with the length unit, then a b c alpha beta gamma in six 10-character columns (lengths in
		// bohr unless the unit says ang).
		//
		private bool ReadLatticeInfo()
		{
			string lineString = DataFile.ReadLine();
			if (string.IsNullOrEmpty(lineString))
				return false;

			string utf8String = StringUtils.ToUTF8(lineString, true);
			string latticeName = utf8String.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0].ToUpperInvariant();
			// WIEN2k names the centrings B (body), CXY, CYZ, CXZ (base), F, R and H (hexagonal, primitive)
			switch (latticeName)
			{
				case "B": Crystal.LatticeType = 'I'; break;
				case "CXY": Crystal.LatticeType = 'C'; break;
				case "CYZ": Crystal.LatticeType = 'A'; break;
				case "CXZ": Crystal.LatticeType = 'B'; break;
				case "F": Crystal.LatticeType = 'F'; break;
				case "R": Crystal.LatticeType = 'R'; break;
				default: Crystal.LatticeType = 'P'; break;
			}

			// the count follows the colon, or else sits in the fixed columns 28-30 (format A4,23X,I3)
			int colon = utf8String.IndexOf(':');
			int countStart = colon >= 0 ? colon + 1 : 27;
			if (utf8String.Length <= countStart)
				return false;
			string[] afterColon = utf8String.Substring(countStart).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (afterColon.Length < 1 || !int.TryParse(afterColon[0], out NumAtomTypes) || NumAtomTypes < 1)
				return false;

			lineString = DataFile.ReadLine();
			if (lineString == null)
				return false;
			double lengthScale = lineString.ToLowerInvariant().Contains("unit=ang") ? 1.0 : CMMath.BohrToAngstrom;

			lineString = DataFile.ReadLine();
			if (string.IsNullOrEmpty(lineString))
				return false;
			utf8String = StringUtils.ToUTF8(lineString, true);
			var values = new double[6];
			for (int i = 0; i < 6; i++)
			{
				if (utf8String.Length < 10 * (i + 1))
					return false;
				if (!double.TryParse(utf8String.Substring(10 * i, 10), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
					return false;
			}

			Crystal.A = values[0] * lengthScale;
			Crystal.B = values[1] * lengthScale;
			Crystal.C = values[2] * lengthScale;
			Crystal.Alpha = values[3];
			Crystal.Beta = values[4];
			Crystal.Gamma = values[5];

			return true;
		}


		private CMSite ReadSite()
		{
			string lineString = DataFile.ReadLine();

			if (string.IsNullOrEmpty(lineString))
				return null;


			CMVector fracPos = new CMVector();



			// Get the atom's positions: these are all formatted across a single line,
			// at fixed columns.
			//
			string utf8String = StringUtils.ToUTF8(lineString, true);

			// x, y and z sit in fixed 10-character columns starting at 12, 25 and 38; a line
			// shorter than 48 characters throws, caught in Import.
			string coordString = utf8String.Substring(12, 10);
			double coordValue;
			if (!double.TryParse(coordString, out coordValue))
				return null;
			fracPos.X = coordValue;

			coordString = utf8String.Substring(25, 10);
			if (!double.TryParse(coordString, out coordValue))
				return null;
			fracPos.Y = coordValue;

			coordString = utf8String.Substring(38, 10);
			if (!double.TryParse(coordString, out coordValue))
				return null;
			fracPos.Z = coordValue;



			//-------------------------------------------------------------------
			//
			// Next line gives the number of further lines to skip for this atom type.
			//
			lineString = DataFile.ReadLine();

			int functionCode = 0;
			float atomicNumber = 0;

			if (string.IsNullOrEmpty(lineString))
				return null;

			utf8String = StringUtils.ToUTF8(lineString, false);

			coordString = utf8String.Substring(15, 2);
			// The count at columns 15 to 16 includes this line, so a value of 3 skips two more
			// lines.
			if (!int.TryParse(coordString, out functionCode))
				return null;

			// Skip the other terms...
			for (int n = 1; n < functionCode; n++)
			{
				DataFile.ReadLine();
			}



			//
			// Another line, giving the label and the atomic number. We work out the element
			// symbol from the atomic number rather than from the label.
			//
			lineString = DataFile.ReadLine();

			if (string.IsNullOrEmpty(lineString))
				return null;

			utf8String = StringUtils.ToUTF8(lineString, false);

			string[] linecomps = utf8String.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string label = linecomps[0];

			// The atomic number is read from columns 55 to 59, ignoring the label for the element.
			coordString = utf8String.Substring(55, 5);
			if (!float.TryParse(coordString, out atomicNumber))
				return null;


			string elementSymbol = Model.CMElements.SymbolForAtomicNumber((int)atomicNumber);
			if (string.IsNullOrEmpty(elementSymbol))
			{
				Logger.Instance.WarnFormat(CultureInfo.InvariantCulture, "Unable to find element symbol for atomic number {0:F0}", atomicNumber);

				// Placeholder atom
				elementSymbol = "Xx";
			}



			var newSite = new CMSite(elementSymbol);
			newSite.Label = string.Format(CultureInfo.InvariantCulture, "{0}", label);
			newSite.FracCoordinates = fracPos;



			// OK, so now we have to ignore ANOTHER 3 lines...
			DataFile.ReadLine();
			DataFile.ReadLine();
			DataFile.ReadLine();

			return newSite;
		}


		private bool ReadGEPs()
		{
			string lineString = DataFile.ReadLine();

			if (string.IsNullOrEmpty(lineString))
				return false;

			string utf8String = StringUtils.ToUTF8(lineString, true);
			int numberOfSymops = 0;


			string[] linecomps = utf8String.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			if (linecomps.Length < 1)
				return false;

			if (!int.TryParse(linecomps[0], out numberOfSymops))
				return false;



			var theSymops = new List<CMSymmetryOperator>();

			for (int n = 0; n < numberOfSymops; n++)
			{
				CMIntMatrix tmat = new CMIntMatrix();
				CMVector tvec = new CMVector();

				// Format of next three lines: "-1  0  0   0.0000000" (three 2-character integers, then a F10.7)
				//

				for (int listIndex = 0; listIndex < 3; listIndex++)
				{
					lineString = DataFile.ReadLine();

					if (string.IsNullOrEmpty(lineString))
						return false;

					utf8String = StringUtils.ToUTF8(lineString, false);


					// Each rotation row is three 2-character integers in columns 0 to 5, then a
					// translation in columns 7 to 16.
					string cellString = utf8String.Substring(0, 2);
					if (!int.TryParse(cellString, out int val1))
						return false;

					cellString = utf8String.Substring(2, 2);
					if (!int.TryParse(cellString, out int val2))
						return false;

					cellString = utf8String.Substring(4, 2);
					if (!int.TryParse(cellString, out int val3))
						return false;


					string cellString1 = utf8String.Substring(7, 10);
					if (!double.TryParse(cellString1, out double val4))
						return false;


					tmat[listIndex, 0] = val1;
					tmat[listIndex, 1] = val2;
					tmat[listIndex, 2] = val3;

					tvec[listIndex] = val4;
				}


				// Skips the line closing each operator block.
				DataFile.ReadLine();



				var theSymop = new CMSymmetryOperator();
				theSymop.Rotation = tmat;
				theSymop.Transformation = tvec;

				theSymops.Add(theSymop);
			}


			Crystal.Geps = theSymops;

			if (Crystal.Geps.Count > 0)
			{
				// Centring operators are appended before detection so the detected group includes
				// lattice centring.
				Crystal.AppendLatticeCentringGeps();
				Crystal.SpaceGroupSymbol = "";  // force a calculation the next time the sg is requested

				Crystal.DetectSpaceGroup();
			}
			else
			{
				// Can't define the spacegroup, but we at least define the lattice type.
				//

				Crystal.SpaceGroupSymbol = string.Format(CultureInfo.InvariantCulture, "{0} 1", Crystal.LatticeType);
			}


			return true;
		}



	}

}
