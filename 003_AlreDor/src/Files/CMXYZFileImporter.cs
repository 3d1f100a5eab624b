/*
 * Reads an XYZ file that may hold many consecutive structures, building one molecule per block.
 * Each block is an integer atom-count line, a comment line, then atom lines. Import runs
 * ImportData through ImportWithProgress, and LoadData walks the shared Lines array with the
 * LineIndex cursor. The first structure stays visible, and later ones are hidden but copy its plot
 * centre. Once parsing ends, bonds can be generated for all structures in parallel, with progress
 * messages and cancellation checks along the way.
 */
using MelteVan;
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using DryIoc;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace AlreDor.Files
{
    public class CMXYZFileImporter : FileImporter
    {
        private const int kNumXYZFileGlobalHeaderLines = 0;
        private const int kNumXYZFileStructureHeaderLines = 2;

        private StreamReader DataFile;
        private List<CMAtom> Atoms;
        /// <summary>
        /// A cursor into Lines, shared between the block loop and the inner atom loop.
        /// </summary>
        private int LineIndex;
        private string[] Lines;
        private int NumLines;

        public CMXYZFileImporter(bool withProgress) : base(null, withProgress)
        {
        }

        public override bool Import(Stream stream, string name)
        {
            // ImportData is passed as the worker that ImportWithProgress runs.
            return ImportWithProgress(ImportData, stream, name);
        }

        public bool ImportData(Stream stream, string name)
        {
            try
            {
                FileName = name;
                // Disposing here closes the caller's stream when loading finishes.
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
                Logger.Instance.Warn($"Error importing XYZ file: {ex.Message}");
            }

            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("xyz");
        }

        private bool LoadData()
        {
            int numStructures = 0;
            if (DataFile.BaseStream.Length == 0)
                return false;
            SetProgressMessage("Preparing to read from an XYZ file...");
            if (DataFile.CurrentEncoding != Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. " +
                    "(ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            string data = DataFile.ReadToEnd();
            // StringSplitOptions.None keeps blank lines, so the comment line is skipped by
            // position even when it is empty.
            Lines = data.Split(NewLineSeparators, StringSplitOptions.None);
            NumLines = Lines.Length;
            LineIndex = 0;

            SetProgressMessage("Loading data...");

            string line = string.Empty;
            int structureIndex = 0;
            while (LineIndex < NumLines)
            {
                line = Lines[LineIndex++];

                // the XYZ format doesn't actually specify which line is a declaration of the
                // number of atoms in the structure, so I have to detect that by the fact that it contains
                // only an integer...
                string lineUTF8 = StringUtils.ToUTF8(line, true);
                int numAtomsInStructure = 0;
                // The first line that is not a bare integer ends parsing, including a trailing
                // empty line after the last block. Structures read before it are kept.
                if (!int.TryParse(line.Trim(), out numAtomsInStructure))
                {
                    break;
                }

                // The comment line is never read, only stepped over.
                LineIndex++; // skip the comment line

                Atoms = new List<CMAtom>();
                for (int iAtom = 0; iAtom < numAtomsInStructure; ++iAtom)
                {
                    // In a truncated file the block stops early and becomes a molecule with fewer
                    // atoms.
                    if (LineIndex >= NumLines) break;
                    line = Lines[LineIndex++];
                    lineUTF8 = StringUtils.ToUTF8(line, true);
                    string elementSymbol = string.Empty;
                    CMVector coords = new CMVector();
                    var atomKeywords = lineUTF8.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Fields after the fourth are ignored, so extra columns are accepted. For
                    // example, "O 0.0 0.0 0.117" gives an oxygen atom numbered iAtom + 1.
                    if (atomKeywords.Length >= 4)
                    {
                        elementSymbol = atomKeywords[0];
                        try
                        {
                            coords.X = Convert.ToDouble(atomKeywords[1], System.Globalization.CultureInfo.InvariantCulture);
                            coords.Y = Convert.ToDouble(atomKeywords[2], System.Globalization.CultureInfo.InvariantCulture);
                            coords.Z = Convert.ToDouble(atomKeywords[3], System.Globalization.CultureInfo.InvariantCulture);
                            CMAtom newAtom = new CMAtom(StringUtils.FromUTF8(elementSymbol), 1.0, coords, iAtom + 1);
                            Atoms.Add(newAtom);
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    else if (atomKeywords.Length == 0)
                    {
                        // this happens if we encounter trailing empty lines
                        continue;
                    }
                    else
                    {
                        // One to three fields abort the load with false, but structures already
                        // added stay in Structures.
                        return false;
                    }
                }

                var mol = NewMolecule();

                structureIndex++;
                // Names take the form "name - 1", "name - 2" and so on, numbered in file order.
                mol.Name = string.Format("{0} - {1}", FileName, structureIndex);
                if (structureIndex > 1)
                {
                    mol.Visible = false;
                }
                mol.OriMat = CMMatrixMath.Identity();
                mol.SetAtoms(Atoms);
                mol.Notes = "Imported from XYZ file";
                mol.Generate();
                
                if (structureIndex > 1)
                {
                    // Later structures copy the plot centre of the first entry in Structures so
                    // that all frames share one view centre.
                    var structure = Structures.First() as CMMolecule;
                    mol.PlotCentre = structure.PlotCentre.Clone();
                }

                // The preview is the format icon, not a rendered image.
                mol.PreviewImage = new CMImage(IconImage());

                Structures.Add(mol);

                if (Structures.Count == 1)
                {
                    // the structures in this file are of identical size,
                    // so we can predict how many structures we'll encounter.
                    numStructures = (1.0 * NumLines / (mol.Atoms.Count + 2)).NearestInteger();

                    string msg = string.Format("Loading {0} structures...", numStructures);
                    SetProgressMessage(msg);
                }

                // Progress is the fraction of lines consumed so far.
                SetProgressAmount(1.0 * LineIndex / (1.0 * NumLines));
                // Cancelling keeps the structures read so far and still returns true below.
                if (UserCancelledImport())
                {
                    break;
                }
            }

            if (UserPreferences.AutoGenerateBondsOnFileImport)
            {
                // The estimate is replaced by the real number of structures read.
                numStructures = Structures.Count;
                // Each structure's bonds are generated on its own iteration, so progress calls can
                // come from several threads. The index shown in the message starts at 0.
                Parallel.For(0, numStructures, (iStructure) =>
                {
                    if (!UserCancelledImport())
                    {
                        SetProgressMessage($"Generating bonds for structure {iStructure} of {numStructures}...");
                        IncrementProgress(numStructures);
                        CMStructure structure = Structures[iStructure];
                        structure.AutoGenerateBonds();
                    }
                });
            }

            // True is also returned after a cancel, or when parsing stopped at a line that is not
            // an integer.
            return true;
        }
    }
}
