/*
 * Reads DMol3 text data into one or more molecules, one per frame. Import passes ImportData to the
 * base ImportWithProgress helper; ImportData opens a reader into the shared DataFile field and
 * calls LoadData. LoadData first counts frames with CountNumStructures, which reads to the end of
 * the stream, then rewinds and parses each frame in turn. A frame is two header lines and then
 * atom lines up to an "end" record. After the first molecule is added, each later one is hidden
 * and takes a copy of the first one's PlotCentre.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;

using CMUtils;

using AlreDor.Model;
using AlreDor.Utils;

namespace AlreDor.Files
{

	class CMDMolFileImporter : FileImporter
	{
		/// <summary>
		/// Set only inside ImportData's using block; LoadData and CountNumStructures both read
		/// through it, so they must run while it is open.
		/// </summary>
		private StreamReader DataFile = null;


		public CMDMolFileImporter(bool withProgress) : base(null, withProgress)
		{ }



		//-------------------------------------------------------------------

		public override bool Import(Stream stream, string name)
		{
			return ImportWithProgress(ImportData, stream, name);
		}



		private bool ImportData(Stream stream, string name)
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
				Logger.Instance.Warn(string.Format("Error importing DMol file: {0}", e.ToString()));
			}

			return false;
		}


		public override MemoryStream IconImage()
		{
			return GetIcon("dmol");
		}



		//-------------------------------------------------------------------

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


			// A file with no frame counted (for example, one never followed by a second "end"
			// line) is still parsed as a single frame.
			int numStructures = CountNumStructures();
			if (numStructures == 0)
				numStructures = 1;


			// The count left the reader at end of stream, so the base stream is rewound, and the
			// two lines before the first frame are skipped.
			DataFile.BaseStream.Seek(0, SeekOrigin.Begin);
			DataFile.ReadLine();
			DataFile.ReadLine();


			for (int n = 0; n < numStructures; n++)
			{
				if (numStructures > 1)
				{
					SetProgressMessage(string.Format(CultureInfo.InvariantCulture, "Reading structure {0} of {1}", 1 + n, numStructures));
					// The fraction is taken before the frame is read, so three frames report 0,
					// 0.333 and 0.667.
					SetProgressAmount(1.0 * n / (numStructures * 1.0));
				}

				CMMolecule theMolecule = NewMolecule();


				//-------------------
				// The notes are purely informative at this stage, as we don't have the atom info
				// available at this point to show the list.
				//

				string dataString = "Imported from a DMol3 file" + Environment.NewLine;

				if (numStructures > 1)
				{
					dataString += string.Format(CultureInfo.InvariantCulture, "Frame {0} of {1}\n", 1 + n, numStructures);
					theMolecule.Name = string.Format(CultureInfo.InvariantCulture, "{0} - {1}", FileName, 1 + n);
				}


				//
				// First line: chemical name, data, time, and <energy kcal>
				//
				string lineString = DataFile.ReadLine();

				string utf8String = StringUtils.ToUTF8(lineString, false);
				string energyString = string.Empty;

				// The energy is read only from characters 60 to 79 of lines at least 80 long; if
				// it fails to parse, the Energy note is left out and nothing else changes.
				if (utf8String.Length >= 80)
				{
					energyString = utf8String.Substring(60, 20);

					double energy = 0;
					if (double.TryParse(energyString, out energy))
					{
						dataString += string.Format(CultureInfo.InvariantCulture, "Energy: {0:F4} kcal\n", energy);
					}
				}


				//
				// Second line: the date
				lineString = DataFile.ReadLine();
				// An empty or missing date line makes the whole import return false, even when
				// earlier frames are already in Structures.
				if (string.IsNullOrEmpty(lineString))
					return false;

				lineString = lineString.Replace("!DATE", "");
				dataString += string.Format("Date: {0}{1}", lineString, Environment.NewLine);


				theMolecule.Notes = StringUtils.PlainTextToRtf(dataString);



				//
				// Now the atoms
				//
				var theAtoms = new List<CMAtom>();

				while (!DataFile.EndOfStream)
				{
					lineString = DataFile.ReadLine();
					if (string.IsNullOrEmpty(lineString))
						return false;

					// The match is case-sensitive and checks the raw line, so an indented "end" is
					// read as an atom line and fails the eight-field check.
					if (lineString.StartsWith("end"))	// relies on "end" being at the start of a line
						break;

					utf8String = StringUtils.ToUTF8(lineString, true);

					// Format: atom_name, x y z, atom_core ("dmol"), atom_type (e.g. 4), atomic symbol ("C"), last value
					string labelName = "";
					int atomType = 0;
					string elementSymbol = "";

					float val4 = 0;
					double x = 0, y = 0, z = 0;


					string[] linecomps = utf8String.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

					// Needs exactly eight fields, e.g. "C1 0.5 1.2 -0.3 dmol 4 C 0.0"; the fifth
					// must be the literal "dmol". The type and last value are parsed but only used
					// as checks.
					if (linecomps.Length != 8)
						return false;

					labelName = linecomps[0];
					if (!double.TryParse(linecomps[1], out x))
						return false;
					if (!double.TryParse(linecomps[2], out y))
						return false;
					if (!double.TryParse(linecomps[3], out z))
						return false;

					if (linecomps[4] != "dmol")
						return false;

					if (!int.TryParse(linecomps[5], out atomType))
						return false;

					elementSymbol = linecomps[6];

					if (!float.TryParse(linecomps[7], out val4))
						return false;


					//
					// Create the atom...
					//
					var theCoords = new CMVector(x, y, z);
					string chemSymbol = StringUtils.FromUTF8(elementSymbol);

					var newAtom = new CMAtom(chemSymbol);
					newAtom.Label = StringUtils.FromUTF8(labelName);
					newAtom.OrthoCoordinates = theCoords;
					// Both properties get the same CMVector instance built from the x y z fields.
					newAtom.FracCoordinates = theCoords;
					theAtoms.Add(newAtom);
				}

				// The loop stops on the first "end"; this consumes the second "end" that
				// CountNumStructures counts for each frame.
				DataFile.ReadLine();  // assume this is the "end" record



				theMolecule.SetAtoms(theAtoms);



				// Construct the molecule...
				theMolecule.Generate();

				if (UserPreferences.AutoGenerateBondsOnFileImport)
				{
					theMolecule.AutoGenerateBonds();
				}


				Structures.Add(theMolecule);

				if (Structures.Count > 1)
				{
					theMolecule.Visible = false;

					var firstMolecule = this.Structures.First() as CMMolecule;
					// Every later frame gets its own clone of the first frame's centre, so all
					// frames share one plotting centre.
					theMolecule.PlotCentre = firstMolecule.PlotCentre.Clone();
				}
			}

			return true;
		}


		/// <summary>
		/// Attempt to count the number of structures in the file, so that 
		/// we can size the progress-bar appropriately when loading.
		/// 
		/// Doesn't do much except walk through the file.
		/// </summary>

		private int CountNumStructures()
		{
			// Counts a frame for each line starting with "end" that is directly followed by
			// another such line. Lines shorter than three characters are skipped, and a lone "end"
			// adds nothing.
			int numstructs = 0;

			while (!DataFile.EndOfStream)
			{
				string lineString = DataFile.ReadLine();
				if (lineString.Length < 3)
					continue;

				else if (lineString.StartsWith("end"))
				{
					if (!DataFile.EndOfStream)
					{
						lineString = DataFile.ReadLine();
						if (!string.IsNullOrEmpty(lineString))
						{
							if (lineString.StartsWith("end"))
							{
								numstructs++;
							}
						}
					}
				}
			}


			return numstructs;
		}

	}


}
