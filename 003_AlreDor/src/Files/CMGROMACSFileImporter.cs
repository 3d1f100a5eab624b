/*
 * Reads one or more consecutive structures from a GROMACS-style text stream into separate
 * CMCrystal objects. Each structure is a title line, an atom count, that many fixed-column atom
 * lines and a box line. Import hands ImportData to the inherited ImportWithProgress. LoadData
 * loops once per structure: ReadAtoms fills the shared Crystal field with sites in Å, then
 * ReadCellParameters applies the box. After that, positions are rewritten with the inverse
 * orientation matrix. Reading stops at the first structure that fails or when the user cancels,
 * and LoadData returns true if Structures holds any crystal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;

namespace AlreDor.Files
{
    partial class CMGROMACSFileImporter: FileImporter
    {
		StreamReader DataFile;
		/// <summary>
		/// The crystal currently being built; ReadAtoms and ReadCellParameters write into whichever
		/// one LoadData created last.
		/// </summary>
		CMCrystal Crystal;

		public CMGROMACSFileImporter(bool withProgress = false) : base(null, withProgress) 
        {
            Crystal = null;
        }

		public override bool Import(Stream stream, string name)
		{
			return ImportWithProgress(ImportData, stream, name);
		}

		public bool ImportData(Stream stream, string name)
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
				Logger.Instance.Warn(string.Format("Error importing GROMACS file: {0}", ex.ToString()));
			}

			return false;
		}

        public override System.IO.MemoryStream IconImage()
        {
            return GetIcon("gromacs");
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

			int structIndex = 0;

			// read (possibly multiple) structures
			while (!DataFile.EndOfStream)
			{
				structIndex++;

				SetProgressMessage(string.Format("Reading structure {0}", structIndex));
				// Progress is the fraction of the underlying stream consumed; because the reader
				// buffers ahead, it can run ahead of the lines actually parsed.
				SetProgressAmount(1.0 * DataFile.BaseStream.Position / DataFile.BaseStream.Length);

				Crystal = NewCrystal();
				Crystal.Name = string.Format("{0} - {1}", FileName, structIndex);

				var firstLine = DataFile.ReadLine();
				var notes = "";
				if (firstLine.Length > 0) notes += string.Format("{0}{1}", firstLine, Environment.NewLine);
				notes += string.Format("Structure {0}{1}", structIndex, Environment.NewLine);
				Crystal.Notes = notes.PlainTextToRtf();


				// ReadAtoms
				if (!ReadAtoms())
				{
					// A failed read ends the loop but keeps structures already added, so a
					// trailing partial block does not discard earlier ones.
					break;
				}

				// read cell params
				if (!ReadCellParameters())
				{
					break;
				}

				// GROMACS positions are relative to the structure's origin with -any- orientation
				// so we need to correct them to be relative to the real origin
				CMMatrix oriMat = Crystal.OriMat;
				// ReadAtoms stored Å positions in FracCoordinates. Each is multiplied by the
				// inverse of OriMat, which is read only after the box has been applied, so the
				// positions are expressed against this structure's cell.
				CMMatrix invMat;
				CMMatrixMath.Invert(oriMat, out invMat);

				foreach (var site in Crystal.Sites)
				{
					CMVector v = site.FracCoordinates;
					site.FracCoordinates = CMMatrixMath.MultiplyVector(invMat, v);
				}


				// generate preview before calling Generate() as the preview will be saved to the file store
                Crystal.PreviewImage = new CMImage(PreviewImage());
                Crystal.Generate();

                if (UserPreferences.AutoGenerateBondsOnFileImport)
				{
					Crystal.AutoGenerateBonds();
				}

				Crystal.RequestAutoScale();

				Structures.Add(Crystal);

				// keep the first structure in register in a multiple-structures import cycle
				if (Structures.Count > 1)
				{
					// Later structures are hidden and given a clone of the first structure's plot
					// centre, so they share its position without sharing the object.
					Crystal.Visible = false;
					var firstCrystal = Structures.First() as CMCrystal;
					Crystal.PlotCentre = firstCrystal.PlotCentre.Clone();
				}

				if (UserCancelledImport())
				{
					break;
				}
			}

			if (Structures.Count > 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// The box line after the atoms, in nm: v1(x) v2(y) v3(z), then optionally v1(y) v1(z)
		/// v2(x) v2(z) v3(x) v3(y) for a triclinic box. The box vectors, in Angstroms, become the
		/// cell.
		/// </summary>
		bool ReadCellParameters()
		{
			// Up to nine values are parsed and missing ones stay 0. A three-value line "2 3 4"
			// therefore gives an orthogonal box with vectors (20,0,0), (0,30,0) and (0,0,40) Å.
			// Any unparsable value fails the structure.
			if (DataFile.EndOfStream) return false;
			var s8 = StringUtils.ToUTF8(DataFile.ReadLine(), true);
			var bits = s8.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (bits.Length < 3) return false;

			var values = new double[9];
			for (var i = 0; i < bits.Length && i < 9; i++)
			{
				if (!double.TryParse(bits[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
			}

			var lattice = new CMVector[]
			{
				new CMVector(values[0], values[3], values[4]).CopyWithScale(10.0),
				new CMVector(values[5], values[1], values[6]).CopyWithScale(10.0),
				new CMVector(values[7], values[8], values[2]).CopyWithScale(10.0)
			};
			return ApplyLatticeVectors(lattice, Crystal);
		}

		bool ReadAtoms()
		{
			// first line holds the atom count
			if (DataFile.EndOfStream) return false;
			var s = DataFile.ReadLine();
			var s8 = StringUtils.ToUTF8(s, true);
			int numAtoms;

			var bits = s8.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (bits.Length < 1) return false;
			// The count comes from the first token; a line not starting with an integer fails the
			// structure.
			if (!int.TryParse(bits[0], out numAtoms)) return false;

			var sites = new List<CMSite>();
			for (var i = 0; i < numAtoms; i++)
			{
				if (DataFile.EndOfStream) return false;
				s = DataFile.ReadLine();
				s8 = StringUtils.ToUTF8(s, false);
				int atomNumber = 0;
				int residueNo = 0;

				bits = s8.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				// Columns are fixed: characters 0–4 must be an integer, 10–14 are the atom name
				// and 15–19 are an integer used in the label. Whitespace-separated x y z follow
				// from character 20. A line shorter than 20 characters makes Substring throw,
				// which ImportData catches and logs.
				if (!int.TryParse(s8.Substring(0, 5), out atomNumber))
				{
					ShowAlert("Error reading from GROMACS file at line:", s);
					return false;
				}

				string aName = s8.Substring(10, 5).Trim();

				if (!int.TryParse(s8.Substring(15, 5), out residueNo))
				{
					ShowAlert("Error reading from GROMACS file at line:", s);
					return false;
				}

				bits = s8.Substring(20).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (bits.Length < 3)
				{
					ShowAlert("Error reading from GROMACS file at line:", s);
					return false;
				}

				CMVector pos, vel;
				double x, y, z;

				if (!(double.TryParse(bits[0], out x) && double.TryParse(bits[1], out y)) || !double.TryParse(bits[2], out z))
				{
					ShowAlert("Error reading from GROMACS file at line:", s);
					return false;
				}

				pos = new CMVector(x, y, z);

				// Exactly six numbers means velocities follow the position; they must parse for
				// the line to be accepted.
				if (bits.Length == 6)
				{
					if (!(double.TryParse(bits[3], out x) && double.TryParse(bits[4], out y)) || !double.TryParse(bits[5], out z))
					{
						ShowAlert("Error reading from GROMACS file at line:", s);
						return false;
					}

					vel = new CMVector(x, y, z);

				}

				// convert nm to Å

				pos = pos.CopyWithScale(10.0);

				// The element is only the first character of the atom name, so "OW" gives O. The
				// label joins the full name and the column-15 integer, e.g. "OW_3".
				var el = string.Empty;
				el += aName[0].ToString();
				var s16 = StringUtils.FromUTF8(el);

				var site = new CMSite(s16);
				site.Label = string.Format("{0}_{1}", aName, residueNo);
				site.FracCoordinates = pos;

				sites.Add(site);
			}

			// A zero atom count leaves no sites and fails the structure.
			if (sites.Count > 0)
			{
				Crystal.SetSites(sites);
				return true;
			}

			return false;
		}
	}
}
