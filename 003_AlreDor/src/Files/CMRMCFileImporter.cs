/*
 * Reads an RMCProfile configuration into a single crystal, added to Structures. LoadData first
 * scans the header lines up to "Atoms:" for the unit cell, then reads the atom lines after it as
 * fractional sites, reporting progress by line. Atom lines it cannot use are skipped. An import
 * without a cell, or without any usable atom, fails.
 */
#region using

using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using System.Windows.Forms;

#endregion

namespace AlreDor.Files
{
	using AlreDor.Model;	// makes this easier to read...


	using CMUtils;

	using AlreDor.Utils;


	internal partial class CMRMCFileImporter : FileImporter
	{
		private StreamReader	DataFile;
		
		/// <summary>
		/// File name passed to Import, used as the crystal's name.
		/// </summary>
		private string			Name;

		private int				LineIndex = 0;
		private string[]		Lines;
		private int				NumLines = 0;

		public CMRMCFileImporter(bool withProgress) : base(null, withProgress)
		{
		}

		public override bool Import(System.IO.Stream stream, string name)
		{
			return ImportWithProgress(ImportData, stream, name);
		}

		public bool ImportData(System.IO.Stream stream, string name)
		{
			try
			{
				using (stream)
				{
					using (DataFile = new System.IO.StreamReader(stream))
					{
						Name = name;

						return LoadData();
					}
				}
			}
			catch (Exception exc)
			{
				Logger.Instance.Warn($"Error importing RMCProfile file: {exc.Message}");
			}

			return false;
		}
		
		/// <summary>
		/// Reads an RMCProfile v6 configuration: header lines up to "Atoms:", of which the cell
		/// ("Cell (Ang/deg):" a b c alpha beta gamma, or the three rows under "Lattice vectors
		/// (Ang):") is needed; then one atom per line, "number element [index] x y z ..." in
		/// fractional coordinates, each atom becoming a site of a P 1 crystal.
		/// </summary>
		private bool LoadData()
		{
			if (DataFile.BaseStream.Length == 0)
				return false;

			Lines = DataFile.ReadToEnd().Split(NewLineSeparators, StringSplitOptions.None);
			NumLines = Lines.Length;
			LineIndex = 0;

			SetProgressMessage("Loading data...");

			CMCrystal crystal = NewCrystal();
			crystal.Name = Name;
			bool hasCell = false;

			while (LineIndex < NumLines)
			{
				// Header lines are trimmed before their labels are matched, and the match is
				// case-sensitive.
				string line = StringUtils.ToUTF8(Lines[LineIndex++], true).Trim();

				if (line.StartsWith("Cell (Ang/deg):"))
				{
					string[] values = line.Substring("Cell (Ang/deg):".Length).Split(TrimCharacters, StringSplitOptions.RemoveEmptyEntries);
					var cell = new double[6];
					if (values.Length < 6)
						return false;
					for (int i = 0; i < 6; i++)
					{
						if (!double.TryParse(values[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out cell[i]))
							return false;
					}
					crystal.A = cell[0];
					crystal.B = cell[1];
					crystal.C = cell[2];
					crystal.Alpha = cell[3];
					crystal.Beta = cell[4];
					crystal.Gamma = cell[5];
					hasCell = true;
				}
				else if (line.StartsWith("Lattice vectors (Ang):") && !hasCell)
				{
					var lattice = new CMVector[3];
					for (int i = 0; i < 3 && LineIndex < NumLines; i++)
					{
						string[] values = StringUtils.ToUTF8(Lines[LineIndex++], true).Split(TrimCharacters, StringSplitOptions.RemoveEmptyEntries);
						if (values.Length < 3)
							return false;
						lattice[i] = new CMVector(
							double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture),
							double.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture),
							double.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture));
					}
					// hasCell takes the result of ApplyLatticeVectors, so a rejected cell leads to
					// the "No unit cell" error unless a Cell line follows.
					hasCell = ApplyLatticeVectors(lattice, crystal);
				}
				else if (line.StartsWith("Atoms:"))
				{
					break;
				}
			}

			if (!hasCell)
			{
				Error = "Error reading RMCProfile file:";
				ErrorDetail = "No unit cell was found before the atoms.";
				return false;
			}

			var sites = new System.Collections.Generic.List<CMSite>();
			while (LineIndex < NumLines)
			{
				SetProgressAmount(1.0 * LineIndex / NumLines);
				string[] words = StringUtils.ToUTF8(Lines[LineIndex++], true).Split(TrimCharacters, StringSplitOptions.RemoveEmptyEntries);
				// Lines that are too short, or whose coordinates do not parse, are skipped instead
				// of failing the import.
				if (words.Length < 5)
					continue;

				// the bracketed index after the element is optional
				int first = words[2].StartsWith("[") ? 3 : 2;
				if (words.Length < first + 3)
					continue;

				double x, y, z;
				if (!double.TryParse(words[first], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x) ||
					!double.TryParse(words[first + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y) ||
					!double.TryParse(words[first + 2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z))
					continue;

				string symbol = StringUtils.FromUTF8(words[1]);
				var site = new CMSite(symbol);
				site.Label = symbol + words[0];
				site.FracCoordinates = new CMVector(x, y, z);
				sites.Add(site);
			}

			// If no atom line was usable, the import fails without setting Error.
			if (sites.Count == 0)
				return false;

			crystal.SetSites(sites);
			crystal.Notes = StringUtils.PlainTextToRtf("Imported from an RMCProfile file");
			crystal.PreviewImage = new CMImage(PreviewImage());
			crystal.Generate();

			if (UserPreferences.AutoGenerateBondsOnFileImport)
			{
				crystal.AutoGenerateBonds();
			}

			Structures.Add(crystal);
			return true;
		}

		public override System.IO.MemoryStream IconImage()
		{
			return GetIcon("rmc6f");
		}
    }
}
