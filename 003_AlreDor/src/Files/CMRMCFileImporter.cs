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
		/// File name kept for this import; it is stored here instead of the base FileName.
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

		/// <summary>
		/// Reads the whole stream and closes it; exceptions are logged and turned into false.
		/// </summary>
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
				Logger.Instance.Warn($"Error importing CSSR file: {exc.Message}");
			}

			return false;
		}
		
		public override System.IO.MemoryStream IconImage()
		{
			return GetIcon("rmc6f");
		}
    }
}
