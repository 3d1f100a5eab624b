/*
 * Reads a DL_POLY CONFIG or HISTORY text file into one structure per frame. A molecule is used
 * when the header's imcon is zero or below, and a crystal otherwise. LoadData parses the header on
 * the second line. It then splits the remaining lines into frames at each line starting with
 * "timestep" and passes each frame, with the header's atom count and keytrj, to
 * StructureFromLines. The header also sets the shared flags IsMolecule, IsVersion4 and
 * IsHistoryFile, which decide how every frame is read. When all frames are built, later frames
 * share the first frame's plot centre and are hidden. Bonds may then be generated in parallel,
 * with progress and cancellation checked throughout.
 */
namespace AlreDor.Files
{
	using AlreDor.Model;	// makes this easier to read...

	using CMUtils;

	using AlreDor.Utils;

	using System.Xml.Serialization;

	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;


	// http://www.ccp5.ac.uk/DL_POLY/MANUALS/USRMAN4.pdf
	// 21.3.9 CONFIG Configuaration File
	//	[http://www.stfc.ac.uk/CLF/resources/1299/manuals/user/node318.html]

	public partial class CMDLPOLYFileImporter : FileImporter
	{
		private StreamReader		DataFile;

		/// <summary>
		/// Set from the header's imcon (zero or below). It decides for every frame whether atoms
		/// stay Cartesian or become fractional crystal sites.
		/// </summary>
		private bool				IsMolecule;
		/// <summary>
		/// Set when the header has five or more fields; it changes how timestep records and
		/// molecule frames are read.
		/// </summary>
		private bool				IsVersion4;
		/// <summary>
		/// Set once any line starts with "timestep"; every frame is then expected to begin with a
		/// timestep record.
		/// </summary>
		private bool				IsHistoryFile;
		
		private int					LineIndex = 0;
		private string[]			Lines;
		private int					NumLines = 0;

		public CMDLPOLYFileImporter(bool withProgress = false) : base(null, withProgress)
		{
			NumLines = 0;

			IsMolecule = false;
			IsVersion4 = false;
			IsHistoryFile = false;
		}

		public override bool Import(System.IO.Stream stream, string name)
		{
			// ImportWithProgress runs ImportData, which logs any exception in full and returns
			// false.
			return ImportWithProgress(ImportData, stream, name);
		}

		private bool ImportData(System.IO.Stream stream, string name)
		{
			bool succeeded = false;

			try
			{
				FileName = name;

				using (stream)
				{
					using (DataFile = new System.IO.StreamReader(stream))
					{
						succeeded = LoadData();
					}
				}
			}
			catch (Exception exc)
			{
				Logger.Instance.Warn($"Error importing DLPoly file: {exc.ToString()}");
			}

			return succeeded;
		}
		
		public override System.IO.MemoryStream IconImage()
		{
			return GetIcon("dlpoly");
		}

		bool LoadData()
		{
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

			SetProgressMessage("Reading lines of data from a DL_POLY file...");

			// divide into lines
			
			string	data = DataFile.ReadToEnd();
			
			Lines = data.Split(NewLineSeparators, StringSplitOptions.None);

			NumLines = Lines.Length;
			
			LineIndex = 0;

			if (NumLines == 0)
			{
				return false;
			}
			
			// read header line

			SetProgressMessage("Reading header information...");

			LineIndex = 1;

			string	linefile = Lines[LineIndex++];
			string	line = StringUtils.ToUTF8(linefile, stripAccents:true);
			
			string[]	items = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
			int			numitems = items.Length;
			
			int		keytrj, imcon;
			int		numAtoms;
			double	tmptot = 0.0, tmptrg = 0.0;

			if (numitems == 2)
			{
				if (!int.TryParse(items[0], out keytrj))
				{
					return false;
				}
				
				if (!int.TryParse(items[1], out imcon))
				{
					return false;
				}

				// With only two header fields, the atom count is inferred from the file length,
				// assuming a title, a header, three cell rows and two lines per atom. For example,
				// 25 lines give (25 - 5) / 2 = 10 atoms.
				numAtoms = (NumLines - 5) / 2;
			}
			else if ((numitems == 3) || (numitems == 4))
			{
				if (!int.TryParse(items[0], out keytrj))
				{
					return false;
				}
				
				if (!int.TryParse(items[1], out imcon))
				{
					return false;
				}

				if (!int.TryParse(items[2], out numAtoms))
				{
					return false;
				}
			}
			else if (numitems >= 5)
			{
				if (!int.TryParse(items[0], out keytrj))
				{
					return false;
				}
				
				if (!int.TryParse(items[1], out imcon))
				{
					return false;
				}
				
				if (!int.TryParse(items[2], out numAtoms))
				{
					return false;
				}
				
				if (!double.TryParse(items[3], out tmptot))
				{
					return false;
				}
				
				if (!double.TryParse(items[4], out tmptrg))
				{
					return false;
				}

				// Five or more fields also carry two real numbers, read into tmptot and tmptrg,
				// and mark the file as version 4.
				IsVersion4 = true;
			}
			else
			{
				return false;
			}

			// Molecule files should have imcon == 0
			
			IsMolecule = (imcon <= 0);
			
			SetProgressMessage("Counting number of structures...");

			// check how many timesteps ("history" files) are in this file
			// each timestep starts with the timestep record, which starts with "timestep"
			
			var structureLines = new List<List<string>>();
			var structureLinesBuild = new List<string>();

			while (LineIndex < Lines.Count())
			{
				linefile = Lines[LineIndex++];

				if (linefile.StartsWith("timestep"))
				{
					IsHistoryFile = true;
					
					if (structureLinesBuild.Count > 0)
					{
						structureLines.Add(structureLinesBuild);
						
						structureLinesBuild = new List<string>();
					}
				}

				structureLinesBuild.Add(linefile);
			}
			
			// Add last structure
			
			structureLines.Add(structureLinesBuild);
			
			// There is always at least one group, since the last group is added even when empty;
			// an empty group gives a null structure and the import reports failure.
			int numStructures = structureLines.Count;
			
			// load new file
			if (IsHistoryFile)
			{
				SetProgressMessage($"Loading {numStructures} structures...");
			}
			else
			{
				SetProgressMessage("Reading structure...");
			}
		
			// Build structures
			
			bool ok = true;
			
			int structureNumber = 1;
			
			foreach (var lines in structureLines)
			{
				// numAtoms is passed by value, so a timestep record that changes the atom count
				// affects only its own frame.
				CMStructure	structure = StructureFromLines(lines, numAtoms, keytrj);

				if (structure != null)
				{
					// add structure

					Structures.Add(structure);

					if (numStructures > 1)
					{
						structure.Name = string.Format(CultureInfo.InvariantCulture, "{0} - {1}", FileName, structureNumber);
					}
				}
				else
				{
					ok = false;
				}

				structureNumber++;

				IncrementProgress(numStructures);

				// A cancel stops reading further frames and marks the import as failed; frames
				// already added stay in Structures.
				if (UserCancelledImport())
				{
					ok = false;
					break;
				}
			}
			
			// Align frames

			if (ok)
			{
				// Runs only when every frame was built. Later frames take a copy of the first
				// frame's plot centre and start hidden.
				var first = Structures.First();
				
				for (int i = 1; i < numStructures; i++)
				{
					var crystal = Structures[i];

					crystal.PlotCentre = first.PlotCentre.Clone();
					
					crystal.Visible = false;
				}
			}
			
			// regenerate bonds
			
			if (ok && UserPreferences.AutoGenerateBondsOnFileImport)
			{
				ResetProgress();
				
				SetProgressMessage(string.Format(CultureInfo.InvariantCulture, "Generating bonds for {0} structures...", numStructures));

				// Each iteration generates bonds for one structure of its own. An iteration that
				// begins after a cancel does nothing.
				Parallel.For(0, numStructures, iStructure =>
					{
						if (!UserCancelledImport())
						{
							IncrementProgress(numStructures);

							var structure = Structures[iStructure];

							structure.AutoGenerateBonds();
						}
					});
			}

			return ok;
		}

		private CMStructure StructureFromLines(List<string> lines, int numAtoms, int keytrj1)
		{
			CMCrystal		crystal = null;
			CMMolecule		molecule = null;
			CMStructure		structure = null;
			
			if (lines.Count == 0)
			{
				return null;
			}

			int lineIndex = 0;

			// The first line of a group is the timestep record in history files, and otherwise the
			// first cell row.
			string	linefile = lines[lineIndex++];
			string	line = StringUtils.ToUTF8(linefile, true);
			
			// An empty first line rejects the frame.
			if (linefile.Length == 0)
			{
				return null;
			}

			string[]	items = null;
			int			numitems = 0;
			
			string		notes = "Imported from DL_POLY File";

			if (IsHistoryFile)
			{
				string		sTimeStep = string.Empty;
				
				if (IsVersion4)
				{
					items = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
					numitems = items.Length;
					
					// Version 4 timestep records need at least seven fields; the step number goes
					// into the notes, and keytrj must match the header's.
					if (numitems < 7)
					{
						Logger.Instance.ErrorFormat("Error reading DLPoly file: incorrect version 4 file timestep record");
						return null;
					}

					sTimeStep = items[0];

					int stepNumber;
					if (!int.TryParse(items[1], out stepNumber))
					{
						return null;
					}

					int w;
					if (!int.TryParse(items[2], out w))
					{
						return null;
					}

					int file_keytrj;
					if (!int.TryParse(items[3], out file_keytrj))
					{
						return null;
					}

					int file_imcon;			// ignore simulation cell information, use frame zero's
					if (!int.TryParse(items[4], out file_imcon))
					{
						return null;
					}
					
					float	tstep;
					if (!float.TryParse(items[4], out tstep))
					{
						return null;
					}

					float	time;
					if (!float.TryParse(items[4], out time))
					{
						return null;
					}
					
					// The record's atom count is used for this frame when it differs from the
					// header's.
					if (w != numAtoms)
					{
						// should be the same
						numAtoms = w;
					}
					
					notes += string.Format(CultureInfo.InvariantCulture, ": time step = {0}", stepNumber);
					
					 // must be the same
					if (file_keytrj != keytrj1)
					{
						return null;
					}
				}
				else
				{
					items = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
					numitems = items.Length;
					
					// Version 3 records need at least six fields, read the same way, with the
					// frame number placed in the notes.
					if (numitems < 6)
					{
						Logger.Instance.ErrorFormat("Error reading DLPoly file: incorrect version 3 file timestep record");
						return null;
					}

					sTimeStep = items[0];

					int frame;
					if (!int.TryParse(items[1], out frame))
					{
						return null;
					}
					
					int w;
					if (!int.TryParse(items[2], out w))
					{
						return null;
					}
					
					int keytrj2;
					if (!int.TryParse(items[3], out keytrj2))
					{
						return null;
					}
					
					int imcon;
					if (!int.TryParse(items[4], out imcon))
					{
						return null;
					}
					
					float t;
					if (!float.TryParse(items[4], out t))
					{
						return null;
					}
					
					if(w != numAtoms)
					{
						// should be the same
						numAtoms = w;
					}
					
					notes += string.Format(CultureInfo.InvariantCulture, ": time step = {0}", frame);
					
					if (keytrj2 != keytrj1)
					{
						return null;
					}
				}
			}
			else
			{
				--lineIndex;	// no timestep signpost
			}

			// create a molecule or a crystal structure

			if (IsMolecule)
			{
				molecule = NewMolecule();
				molecule.Notes = notes;
			}
			else
			{
				crystal = NewCrystal();
				crystal.Notes = notes;
			}

			// read unit cell, if it exists
			// 3*3 CMMatrix
			
			CMMatrix	invorimat = CMMatrixMath.Identity();

			// Version 4 molecule frames skip three lines without reading them; other molecule
			// frames read no cell lines at all.
			if ((IsVersion4) && (IsMolecule))
			{
				lineIndex += 3;	// ignore extra time in molecule files
			}
			else
			{
				if (!IsMolecule)
				{
					double	nx1 = 0.0, nx2 = 0.0, nx3 = 0.0;
					double	ny1 = 0.0, ny2 = 0.0, ny3 = 0.0;
					double	nz1 = 0.0, nz2 = 0.0, nz3 = 0.0;

					// Three rows follow, one per cell vector, each needing at least three numbers.
					linefile = lines[lineIndex++];
					line = StringUtils.ToUTF8(linefile, stripAccents:true);
				
					items = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
					numitems = items.Length;
				
					if (numitems < 3)
					{
						return null;
					}

					if (!double.TryParse(items[0], out nx1))
					{
						return null;
					}
					
					if (!double.TryParse(items[1], out nx2))
					{
						return null;
					}
					
					if (!double.TryParse(items[2], out nx3))
					{
						return null;
					}

					var nx = new CMVector(nx1, nx2, nx3);

					linefile = lines[lineIndex++];
					line = StringUtils.ToUTF8(linefile, stripAccents:true);
				
					items = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
					numitems = items.Length;
				
					if (numitems < 3)
					{
						return null;
					}

					if (!double.TryParse(items[0], out ny1))
					{
						return null;
					}
					
					if (!double.TryParse(items[1], out ny2))
					{
						return null;
					}
					
					if (!double.TryParse(items[2], out ny3))
					{
						return null;
					}

					var ny = new CMVector(ny1, ny2, ny3);

					linefile = lines[lineIndex++];
					line = StringUtils.ToUTF8(linefile, stripAccents:true);
				
					items = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
					numitems = items.Length;
				
					if (numitems < 3)
					{
						return null;
					}

					if (!double.TryParse(items[0], out nz1))
					{
						return null;
					}
					
					if (!double.TryParse(items[1], out nz2))
					{
						return null;
					}
					
					if (!double.TryParse(items[2], out nz3))
					{
						return null;
					}

					var nz = new CMVector(nz1, nz2, nz3);

					if (!ApplyLatticeVectors(new[] { nx, ny, nz }, crystal))
					{
						return null;
					}

					// The vectors become the columns of ucmat, so ucmat times a fractional vector
					// gives Cartesian coordinates and its inverse maps back. For example, a cubic
					// cell of side 10 turns (5, 0, 0) into (0.5, 0, 0).
					var ucmat = new CMMatrix();
			
					ucmat[0,0] = nx.X;
					ucmat[1,0] = nx.Y;
					ucmat[2,0] = nx.Z;
		
					ucmat[0,1] = ny.X;
					ucmat[1,1] = ny.Y;
					ucmat[2,1] = ny.Z;

					ucmat[0,2] = nz.X;
					ucmat[1,2] = nz.Y;
					ucmat[2,2] = nz.Z;

					crystal.OriMat = ucmat;
		
					crystal.ApplyOrientationMatrix(ucmat);
					
					CMMatrixMath.Invert(ucmat, out invorimat);
				}
			}

			// read atom records
			// line 1: atom symbol and unique atom number
			// line 2: x y z coordinates
			// repeated for each atom

			var syms = new List<CMAtomDescriptor>();

			// Each atom takes a name line (symbol and unique number) and a position line; the loop
			// stops early when the group runs out of lines.
			for (int add = 0; add < numAtoms; add++)
			{
				if (lineIndex >= lines.Count)
				{
					break;
				}

				linefile = lines[lineIndex++];

				line = StringUtils.ToUTF8(linefile, stripAccents:true);
			
				string	sym = string.Empty;

				items = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
				numitems = items.Length;

				// A name line with fewer than two fields is skipped but still counts toward
				// numAtoms.
				if (numitems < 2)
				{
					continue;
				}
				
				sym = items[0];

				int num;
				if (!int.TryParse(items[1], out num))
				{
					return null;
				}

				linefile = lines[lineIndex++];

				line = StringUtils.ToUTF8(linefile, stripAccents:true);
			
				items = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
				numitems = items.Length;
				
				if (numitems < 3)
				{
					Logger.Instance.ErrorFormat($"Error at line {lineIndex} ({line}); expected 3 parameters; found {numitems}");
					return null;
				}
				
				double x;
				if (!double.TryParse(items[0], out x))
				{
					return null;
				}

				double y;
				if (!double.TryParse(items[1], out y))
				{
					return null;
				}
				
				double z;
				if (!double.TryParse(items[2], out z))
				{
					return null;
				}

				var v = new CMVector(x, y, z);
				
				var s = StringUtils.FromUTF8(sym);
							
				if (IsMolecule)
				{
					var atom = new CMAtom(s, 1.0, v, num);	// symbol, occupancy, cart coords, uniqueID
					
					syms.Add(atom);
				}
				else
				{				
					// convert orthogonal coords to fractional coords
					
					var frac = CMMatrixMath.MultiplyVector(invorimat, v);

					var site = new CMSite(s, 1.0, frac, num);	// symbol, occupancy, frac coords, uniqueID
				
					syms.Add(site);
				}

				// ignore velocities and forces
				if (keytrj1 > 0)
				{
					++lineIndex;
				}
				
				// keytrj 1 adds a velocity line, and keytrj 2 adds a force line as well, so with
				// keytrj 2 each atom spans four lines.
				if (keytrj1 > 1)
				{
					++lineIndex;
				}
			}

			if (IsMolecule)
			{
				// syms holds only atoms or only sites, depending on IsMolecule, so the Cast
				// matches every element.
				molecule.SetAtoms(syms.Cast<CMAtom>().ToList());
				
				molecule.Generate();
				
				structure = molecule;
			}
			else
			{
				crystal.SetSites(syms.Cast<CMSite>().ToList());
				
				// Crystal frames are limited to one unit cell before Generate is called.
				crystal.SetRangeLimitsToOneUnitCell();
				
				crystal.Generate();
				
				structure = crystal;
			}

			// Every frame is named after the file here; LoadData adds the frame number when there
			// are several.
			structure.Name = string.Format(CultureInfo.InvariantCulture, "{0}", FileName);
			
			return structure;
		}
	}
}
