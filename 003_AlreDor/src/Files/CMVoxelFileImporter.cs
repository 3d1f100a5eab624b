/*
 * Reads a voxel text file into a volumetric dataset and attaches it to a placeholder crystal added
 * to Structures. ImportData opens the reader and LoadData splits the text into lines and hands
 * them to CMVolumetricDataset. When that parse yields data, LoadData builds a 10 by 10 by 10 cubic
 * cell with one hidden site to carry the dataset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using CMUtils;
using CMUtils.Internal;

namespace AlreDor.Files
{
	public class CMVoxelFileImporter : FileImporter
	{
		private StreamReader DataFile;

		private string[] Lines;
		private int NumLines;

		private const string CMXSFFileImporterNoteString = "Imported from an XCrysDen Structure File (XSF)";
		private const string CMXSFFileImporterErrorString = "Error reading XCrystDen file!";

		public CMVoxelFileImporter(bool withProgress) : base(null, withProgress)
		{
		}

		public override bool Import(Stream stream, string name)
		{
			return ImportWithProgress(new FileImporter.ImportDataFunction(ImportData), stream, name);
		}

		public bool ImportData(Stream stream, string name)
		{
			try
			{
				FileName = name;
				using (stream)
				{
					using (var entryStream = DataFile = new StreamReader(stream))
					{
						return LoadData();
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Warn(string.Format("Error importing Voxel file: {0}", e.Message));
			}

			return false;
		}

		public override MemoryStream IconImage()
		{
			return GetIcon("voxel");
		}

		private bool LoadData()
		{
			// An empty stream fails without an error message; a reader not reporting UTF-8 fails
			// with one.
			if (DataFile.BaseStream.Length == 0) return false;

			SetProgressMessage("Preparing to read from a Voxel file...");

			if (DataFile.CurrentEncoding != Encoding.UTF8)
			{
				Error = "Unable to read file!";
				ErrorDetail = $"This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)";
				return false;
			}

			string fileText = DataFile.ReadToEnd();

			Lines = fileText.Split(NewLineSeparators, StringSplitOptions.None);
			NumLines = Lines.Length;

			var volumeData = new CMVolumetricDataset();

			// A null result means the lines could not be read as voxel data, and nothing is added.
			double[] newData = volumeData.ImportDataFromVoxelFileData(Lines);
			if (newData == null)
				return false;

			volumeData.InputData = newData;


            CMCrystal crystal = FactoryService.NewCrystal();
            // A fixed cubic cell of edge 10 with right angles.
            crystal.A = crystal.B = crystal.C = 10;
            crystal.Alpha = crystal.Beta = crystal.Gamma = 90;

            // A crystal needs at least one site, so one invisible site is set.
            CMSite origin = new CMSite();
            origin.Visible = false;

            crystal.SetSites(new List<CMSite> { origin });

            crystal.Datasets.Add(volumeData);
            crystal.Name = FileName;

            // Builds the lattice for the new cell and asks for automatic scaling before the
            // crystal is handed over.
            crystal.GenerateLatticeForCellChanged(true);
            crystal.RequestAutoScale();

            Structures.Add(crystal);

			return true;
		}
	}
}
