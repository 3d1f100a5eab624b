/*
 * Exports the main window's structures as images, XPS, AVI movies, 3D meshes and structure text
 * formats, and saves the document itself. Each export asks for a target path through
 * DisplayMessage.SaveFile and returns quietly when the path is empty. Data exports go through
 * ExportData, which reports any failure of the writer action. The two movie exports share a
 * viewport backup: SaveViewportSize must run before frames are rendered and RestoreViewportSize in
 * the finally block, together with the saved fast-rotation mode and the wait cursor. Saving writes
 * through SaveFile, and OnSaveAsCommand toggles SaveAs around OnSaveCommand to force the file
 * dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.Generic;
using Prism.Commands;
using Prism.Ioc;
using CMUtils;
using MelteVan;
using AlreDor.Model;
using AlreDor.CMGraphics;
using AlreDor.Files;
using AlreDor.Services;
using AlreDor.Utils;
using System.Windows.Threading;
using WindowState = System.Windows.WindowState;
using System.Threading;
using Microsoft.Win32;
using CMDragDrop.Wpf;
using System.Globalization;
using Prism.Regions;
using SharpAvi;

namespace AlreDor.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
	{
		/// <summary>
		/// Exports the visible structures as one image. The dialog receives the graph view's pixel
		/// size and fills param with format, background and magnification. The command stops when
		/// nothing is visible, when the dialog is not confirmed, or in the demo version, where the
		/// dialog is still shown first. XPS is written by a vector exporter on a worker thread;
		/// every other format is rendered to a bitmap on the UI thread.
		/// </summary>
		private void OnExportGraphicsCommand()
		{
			if (!VMUtils.VisibleStructures(GetStructures()).Any())
			{
				return;
			}

			NavigationParameters param = new NavigationParameters();

			NavigationParameters query = new NavigationParameters();
			query.Add("Width", GraphView.ActualWidth);
			query.Add("Height", GraphView.ActualHeight);

			bool? result = NavigationService.ShowExportGraphics(query, param);
			if (result == true)
			{
				if (IsDemoVersion)
				{
					return;
				}

				// These unboxing casts need each key to be present and to hold exactly this type;
				// otherwise they throw, and no handler surrounds them.
				ExportFormat exportFormat = (ExportFormat)param["ExportFormat"];
				bool transparentBackground = (bool)param["TransparentBackground"];
				double magnification = (double)param["Magnification"];

                // The filter label and extension come from the enum name, e.g. ExportFormat.PNG
                // gives "PNG Files" with extension "png"; DocumentName is the suggested file name.
                string filePath = DisplayMessage.SaveFile(new[] { new FileInformation($"{exportFormat.ToString().ToUpper()} Files", exportFormat.ToString().ToLower()) }, DocumentName);
                if (string.IsNullOrEmpty(filePath))
				{
					return;
				}

				// A deferred query, so visibility is read when the exporter or renderer enumerates
				// it, not here.
				IEnumerable<CMStructure> structures = Structures.Select(v => v.Structure).Where(s => s.Visible);

				if (exportFormat == ExportFormat.XPS)
				{
					CMXPSFileExporter exporter = new CMXPSFileExporter();

					// The old file is removed before the export starts, so it is gone even if the
					// export then fails.
					if (File.Exists(filePath))
					{
						File.Delete(filePath);
					}

					// Plot specs and view size are read here on the UI thread and captured by the
					// worker lambda, which itself reads nothing from GraphView.
					CMPlotSpecs plotSpecs = GraphView.GraphicsEngine.ActivePlotSpecs;
					Size scale = new Size(GraphView.ActualWidth, GraphView.ActualHeight);

					IProgressBarService progress = ContainerLocator.Container.Resolve<IProgressBarService>();
					// The worker thread runs the XPS export while the UI thread blocks in
					// ShowSync, so progress.Hide inside the thread is what releases the UI; the
					// short sleep lets the progress window appear before work starts. A failure is
					// kept and reported here once the window is gone.
					Exception exportError = null;
					Thread thread = new Thread(() => {
						Thread.Sleep(100);
						try
						{
							exporter.ExportStructures(structures, filePath, plotSpecs, scale, transparentBackground, progress);
						}
						catch (Exception exc)
						{
							exportError = exc;
						}
						progress.Hide();
					})
					{
						// A background thread does not keep the process alive if the application
						// exits during the export.
						IsBackground = true,
						Name = "ExportThread"
					};

					// Must be called before Start; WPF objects created on the worker need a
					// single-threaded apartment.
					thread.SetApartmentState(ApartmentState.STA);
					thread.Start();
					// The exporter's CancelCommand is handed to the progress window.
					progress.ShowSync("", exporter.CancelCommand);

					if (exportError != null)
					{
						Logger.Instance.ErrorFormat("Could not save the exported image {0}: {1}", filePath, exportError.ToString());
						DisplayMessage.ShowError("Error saving the file", "There was an unexpected error saving the file, check the log for more information.");
					}
				}
				else
				{
					Mouse.OverrideCursor = Cursors.Wait;

					// The preference is floored at 72 dpi: a preference of 50 gives 72, while 300
					// stays 300.
					float resolution = (float)Math.Max(UserPreferences.ExportGraphicsResolution, 72D);

					// Plot specs come from the primary selection when there is one, otherwise from
					// the first visible structure; First has an element as long as the visibility
					// check at the top still holds.
					System.Drawing.Bitmap bitmap = GraphView.GraphicsEngine.ImageForExport(structures, (PrimarySelection?.Structure ?? structures.First()).PlotSpecs, magnification, transparentBackground);

					// A failed SetResolution only logs a warning, and the image is still saved
					// without the requested dpi.
					try
					{
						bitmap.SetResolution(resolution, resolution);
					}
					catch (Exception)
					{
						Logger.Instance.WarnFormat("Could not set {0} dpi resolution to the exported image", resolution);
					}

					// PNG is the fallback. The XPS case is listed only for completeness, because
					// XPS takes the other branch.
					System.Drawing.Imaging.ImageFormat format = System.Drawing.Imaging.ImageFormat.Png;
					switch (exportFormat)
					{
						case ExportFormat.XPS:
							break;
						case ExportFormat.TIFF:
							format = System.Drawing.Imaging.ImageFormat.Tiff;
							break;
						case ExportFormat.PNG:
							format = System.Drawing.Imaging.ImageFormat.Png;
							break;
						case ExportFormat.JPEG:
							format = System.Drawing.Imaging.ImageFormat.Jpeg;
							break;
						case ExportFormat.BMP:
							format = System.Drawing.Imaging.ImageFormat.Bmp;
							break;
						case ExportFormat.GIF:
							format = System.Drawing.Imaging.ImageFormat.Gif;
							break;
					}

					try
					{
						bitmap.Save(filePath, format);
					}
					catch (Exception exc)
					{
						Logger.Instance.ErrorFormat("Could not save the exported image {0}: {1}", filePath, exc.ToString());
						DisplayMessage.ShowError("Error saving the file", "There was an unexpected error saving the file, check the log for more information.");
					}

					Mouse.OverrideCursor = null;
				}
			}
		}

		/// <summary>
		/// Stores the exact viewport size in ViewportWidthBackup and ViewportHeightBackup, then
		/// sets both dimensions to VMUtils.RoundUp(value, 4). Call it once per export and pair it
		/// with RestoreViewportSize. A second call without a restore would overwrite the backup
		/// with the already rounded values.
		/// </summary>
		private void SaveViewportSize()
		{
			ViewportWidthBackup = GraphView.GraphicsEngine.ViewportWidth;
			ViewportHeightBackup = GraphView.GraphicsEngine.ViewportHeight;

			GraphView.GraphicsEngine.ViewportWidth = VMUtils.RoundUp(ViewportWidthBackup, 4);
			GraphView.GraphicsEngine.ViewportHeight = VMUtils.RoundUp(ViewportHeightBackup, 4);
		}

		/// <summary>
		/// Writes back the exact values kept by SaveViewportSize, so it is only meaningful after
		/// that call.
		/// </summary>
		private void RestoreViewportSize()
		{
			GraphView.GraphicsEngine.ViewportWidth = ViewportWidthBackup;
			GraphView.GraphicsEngine.ViewportHeight = ViewportHeightBackup;
		}

		/// <summary>
		/// Records a rotation movie. The dialog is given the current spin angles and frame size,
		/// and returns the frame count, duration, angular increments and scale. Each frame renders
		/// the structures and then rotates the view by the increments.
		/// </summary>
		private void OnExportRotationMovieCommand()
		{
			if (!VMUtils.VisibleStructures(GetStructures()).Any()) // At least 1 visible diagram.
			{
				return;
			}

            string format = "avi";
			NavigationParameters param = new NavigationParameters();

			NavigationParameters query = new NavigationParameters();
			query.Add("SpinAngles", GraphView.SpinAngles);
			query.Add("FrameSize", new Size(GraphView.GraphicsEngine.ViewportWidth, GraphView.GraphicsEngine.ViewportHeight));

			bool? result = NavigationService.ShowExportRotationMovie(query, param);
			if (result == true)
			{
				if (IsDemoVersion)
				{
					return;
				}

				int numberOfFrames = Convert.ToInt32(param["NumberOfFrames"]);
                double duration = Convert.ToDouble(param["Duration"]);
				CMVector increments = param["AngularIncrements"] as CMVector;
				double scale = Convert.ToDouble(param["Scale"]);
				// Frame rate is frames over seconds: 90 frames over 6 s gives 15 fps. A zero
				// duration makes the division infinite, and the cast to decimal then throws.
				decimal fps = (decimal)(numberOfFrames / duration);

                // Get the file.
                string filePath = DisplayMessage.SaveFile(new[] { new FileInformation($"{format.ToString().ToUpper()} Files", format.ToString().ToLower()) }, DocumentName);
                if (string.IsNullOrEmpty(filePath))
                {
                    return;
                }

                // Try to do rotation
                SaveViewportSize();
				// Kept so the finally block can put the engine back into its previous rotation
				// mode.
				bool oldRotationMode = GraphView.GraphicsEngine.UseFastRotationMode;

				try
				{
					NavigationParameters encoderParams = new NavigationParameters();
					// The codec dialog follows the file dialog. Cancelling it skips recording, and
					// the finally block still restores the viewport.
					result = NavigationService.ShowVideoExport(null, encoderParams);
					if (result == true)
					{
						int quality = Convert.ToInt32(encoderParams["Quality"]);
						// The as-cast yields null for a missing key or another type. That case is
						// turned into an exception so the catch below logs it and alerts the user.
						FourCC? encoder = encoderParams["Encoder"] as FourCC?;
						if (encoder == null)
						{
							throw new Exception("Codec not valid");
						}

                        Mouse.OverrideCursor = Cursors.Wait;
						// Fast rotation mode is switched off while frames are rendered, and
						// restored in finally.
						GraphView.GraphicsEngine.UseFastRotationMode = false;
						
						CMVector newIncrements = increments.Clone();
						double magnitude = increments.Magnitude();

						// The recorder's frame size is the viewport, already rounded by
						// SaveViewportSize, scaled and truncated: 801 px at scale 1.5 gives 1201.
						// The using block closes the recorder even when a frame fails.
						using (var recorder = new SharpAviRecorder(filePath, encoder.Value, quality, (int)(GraphView.GraphicsEngine.ViewportWidth * scale), (int)(GraphView.GraphicsEngine.ViewportHeight * scale), fps))
						{
							for (int i = 0; i < numberOfFrames; i++)
							{
								// All structures are passed, with no visibility filter at this
								// call. Plot specs come from the primary selection, or else from
								// the first visible structure.
								System.Drawing.Bitmap bitmap = GraphView.GraphicsEngine.ImageForExport
								   (
									   Structures.Select(s => s.Structure),
									   (PrimarySelection?.Structure ?? VMUtils.VisibleStructures(GetStructures()).First()).PlotSpecs,
									   scale,
									   false
								   );

								recorder.WriteFrame(bitmap);

								// The rotation comes after the frame is written, so the first
								// frame shows the starting orientation and the last rotation is
								// never recorded.
								GraphView.RotateAboutOrthoVector(newIncrements, magnitude);
							}
						}
					}
				}
				catch (Exception e)
				{
					Logger.Instance.ErrorFormat("ExportRotationMovie Exception: {0}", e);
					DisplayMessage.ShowAlert("Error", "There was an unexpected error exporting the movie, check the log for more information.");
				}
				finally
				{
					RestoreViewportSize();
					Mouse.OverrideCursor = null;
					GraphView.GraphicsEngine.UseFastRotationMode = oldRotationMode;
				}
			}
		}

		/// <summary>
		/// Records one frame per structure, in list order. The dialog is prefilled from the
		/// animation timer: 0.5 s per structure with 10 structures proposes 2 fps and 5 s. Frame
		/// rate, loop flag and scale come back in param, and the frames are rendered through the
		/// same viewport, cursor and rotation-mode handling as the rotation movie.
		/// </summary>
		private void OnExportAnimationMovieCommand()
		{
			if (!VMUtils.VisibleStructures(GetStructures()).Any()) // At least 1 visible diagram.
			{
				return;
			}

            string format = "avi";
			NavigationParameters param = new NavigationParameters();

			NavigationParameters query = new NavigationParameters();
			query.Add("NumberOfFrames", Structures.Count);
			query.Add("FramesPerSecond", 1 / GraphView.AnimationTimerPerStructure);
			query.Add("Duration", GraphView.AnimationTimerPerStructure * Structures.Count);
			query.Add("FrameSize", new Size(GraphView.GraphicsEngine.ViewportWidth, GraphView.GraphicsEngine.ViewportHeight));

			bool? result = NavigationService.ShowExportAnimationMovie(query, param);
			if (result == true)
			{
				if (IsDemoVersion)
				{
					return;
				}

                double fps = Convert.ToDouble(param["FramesPerSecond"]);
				double duration = Convert.ToDouble(param["Duration"]);
				bool loop = Convert.ToBoolean(param["LoopBackAndForth"]);
				double scale = Convert.ToDouble(param["Scale"]);
                int numberOfFrames = (int)(fps * duration);

                // Get the file.
                string filePath = DisplayMessage.SaveFile(new[] { new FileInformation($"{format.ToString().ToUpper()} Files", format.ToString().ToLower()) }, DocumentName);
                if (string.IsNullOrEmpty(filePath))
                {
                    return;
                }

				SaveViewportSize();
				bool oldRotationMode = GraphView.GraphicsEngine.UseFastRotationMode;

				try
				{
					NavigationParameters encoderParams = new NavigationParameters();
					result = NavigationService.ShowVideoExport(null, encoderParams);
					if (result == true)
					{
						int quality = Convert.ToInt32(encoderParams["Quality"]);
						FourCC? encoder = encoderParams["Encoder"] as FourCC?;
						if (encoder == null)
						{
							throw new Exception("Codec not valid");
						}

						Mouse.OverrideCursor = Cursors.Wait;
						GraphView.GraphicsEngine.UseFastRotationMode = false;

                        // The recorder's frame size is the viewport scaled by the dialog scale, as
                        // the frames are rendered.
                        using (var recorder = new SharpAviRecorder(filePath, encoder.Value, quality, (int)(GraphView.GraphicsEngine.ViewportWidth * scale), (int)(GraphView.GraphicsEngine.ViewportHeight * scale), Convert.ToDecimal(fps)))
						{
							GraphView.PauseAnimation();

							List<CMStructure> list = Structures.Select(s => s.Structure).ToList();
							// Appends the sequence in reverse without its ends. For structures
							// A,B,C,D, the trimmed copy is B,C, reversed to C,B, giving
							// A,B,C,D,C,B. With two structures nothing is trimmed, giving A,B,B,A.
							if (loop)
							{
								List<CMStructure> loopedList = Structures.Select(s => s.Structure).ToList();
								if (loopedList.Count > 2) // Optimization to avoid repeating the front and back structures
								{
									loopedList.RemoveAt(0);
									loopedList.RemoveAt(loopedList.Count - 1);
								}
								loopedList.Reverse();
								list.AddRange(loopedList);
							}

							foreach (CMStructure s in list)
							{
								// Each structure is made visible just for its own render, so
								// hidden ones still appear in the movie, and its flag is put back
								// before the next one.
								bool visible = s.Visible;
								s.Visible = true;

								System.Drawing.Bitmap bitmap = GraphView.GraphicsEngine.ImageForExport
									(
										new[] { s },
										s.PlotSpecs,
										scale,
										false
									);

								s.Visible = visible;
								recorder.WriteFrame(bitmap);
							}
							GraphView.PauseAnimation();
							GraphView.DrawAnnotations();
						}
						}
				}
				catch (Exception e)
				{
					Logger.Instance.ErrorFormat("OnExportAnimationMovieCommand Exception: {0}", e);
					DisplayMessage.ShowAlert("Error", "There was an unexpected error exporting the movie, check the log for more information.");
				}
				finally
				{
					RestoreViewportSize();
					Mouse.OverrideCursor = null;
					GraphView.GraphicsEngine.UseFastRotationMode = oldRotationMode;
				}
			}
		}

		/// <summary>
		/// Needs at least one structure in the list, visible or not. It writes only the visible
		/// ones, using the plot specs of the first structure in the list regardless of selection.
		/// Errors are shown with the full exception text, and the cursor is reset in finally.
		/// </summary>
		private void OnExportColladaCommand()
		{
			if (Structures != null && Structures.Count > 0)
			{
				string fileName = DisplayMessage.SaveFile(new[] { new FileInformation("COLLADA File", "dae") }, $"{DocumentName}");

                if (string.IsNullOrEmpty(fileName))
				{
					return;
				}

                try
				{
					CMCOLLADAFileExporter exporter = new CMCOLLADAFileExporter();
                    if (File.Exists(fileName))
					{
						File.Delete(fileName);
					}

					Mouse.OverrideCursor = Cursors.Wait;

					exporter.ExportStructures(Structures.Select(v => v.Structure).Where(s => s.Visible), fileName, AppData.Version, Structures.First().Structure.PlotSpecs);
				}
				catch (Exception exp)
				{
					DisplayMessage.ShowAlert("Error exporting data: ", exp.ToString());
				}
				finally
				{
					Mouse.OverrideCursor = null;
				}
			}
		}

		/// <summary>
		/// Same flow as the COLLADA export, with the STL exporter and extension.
		/// </summary>
		private void OnExportSTLCommand()
		{
			if (Structures != null && Structures.Count > 0)
			{
                string fileName = DisplayMessage.SaveFile(new[] { new FileInformation("STL File", "stl") }, $"{DocumentName}");

                if (string.IsNullOrEmpty(fileName))
				{
					return;
				}

                try
				{
					CMSTLFileExporter exporter = new CMSTLFileExporter();
					if (File.Exists(fileName))
					{
						File.Delete(fileName);
					}

					Mouse.OverrideCursor = Cursors.Wait;

					exporter.ExportStructures(Structures.Select(v => v.Structure).Where(s => s.Visible), fileName, AppData.Version, Structures.First().Structure.PlotSpecs);
				}
				catch (Exception exp)
				{
					DisplayMessage.ShowAlert("Error exporting data: ", exp.ToString());
				}
				finally
				{
					Mouse.OverrideCursor = null;
				}
			}
		}

		/// <summary>
		/// The text-report commands pass ExportData a suggested name built from the selection, e.g.
		/// "Quartz Visible Coordination". PrimarySelection.Name is read before ExportData runs, so
		/// a null selection throws outside its handler.
		/// </summary>
		private void OnExportVisibleCoordinationCommand()
		{
			ExportData("txt", "Visible Coordination", path => OnExportStructureData(path, CurrentStructure.VisibleCoordinationString()), $"{PrimarySelection.Name} Visible Coordination");
		}

		private void OnExportCoordinatesCommand()
		{
			ExportData("txt", "Coordinates", path => OnExportStructureData(path, CurrentStructure.CoordinatesString()), $"{PrimarySelection.Name} Coordinates");
		}

		private void OnExportCrystalCoordinationCommand()
		{
			ExportData("txt", "Crystal Coordination", path => OnExportStructureData(path, CurrentStructure.CrystalCoordinationString()), $"{PrimarySelection.Name} Crystal Coordination");
		}

		private void OnExportDistancesAndAnglesCommand()
		{
			ExportData("txt", "Distances And Angles", path => OnExportStructureData(path, CurrentStructure.DistancesAndAnglesString()), $"{PrimarySelection.Name} Distances And Angles");
		}

		/// <summary>
		/// Writes one header line with the application version, two blank lines, then the report
		/// text. FileMode.Create truncates an existing file, and Encoding.UTF8 makes the writer
		/// emit a byte-order mark first.
		/// </summary>
		private void OnExportStructureData(string path, string text)
		{
            Stream stream = new FileStream(path, FileMode.Create);

			using (stream)
			using (StreamWriter writer = new StreamWriter(stream, System.Text.Encoding.UTF8))
			{
				writer.WriteLine("Generated by ZalsaTor {0} for Windows (https://vendor.example)", AppData.Version.ToUTF8(true));
				writer.WriteLine();
				writer.WriteLine();

				writer.WriteLine(text);
			}
		}

		/// <summary>
		/// With no fileName argument, ExportData suggests PrimarySelection.Name. The writing itself
		/// is left to CurrentStructure's format writer.
		/// </summary>
		private void OnExportHTMLCommand()
		{
			ExportData("html", "HTML", path => CurrentStructure.WriteHTML(path, PrimarySelection.Name));
		}

		private void OnExportCASTEPCellCommand()
		{
			ExportData("cell", "CASTEP Cell", path => CurrentStructure.WriteCASTEPCell(path, PrimarySelection.Name, AppData.Version));
		}

		private void OnExportChem3DCommand()
		{
			ExportData("chem3d", "Chem3D Cartesian", path => CurrentStructure.WriteChem3D(path, PrimarySelection.Name));
		}

		private void OnExportCIFCommand()
		{
			ExportData("cif", "CIF", path => CurrentStructure.WriteCIF(path, PrimarySelection.Name));
		}

		private void OnExportCMTXCommand()
		{
			ExportData("cmtx", "CMTX", path => CurrentStructure.WriteCMTX(path, PrimarySelection.Name, AppData.Version));
		}

		private void OnExportDLPOLYCommand()
		{
			ExportData("dlpoly", "DL_POLY Config", path => CurrentStructure.WriteDLPOLY(path, PrimarySelection.Name));
		}

		private void OnExportDMol3Command()
		{
			ExportData("car", "DMol3", path => CurrentStructure.WriteDMol3(path, PrimarySelection.Name));
		}

		private void OnExportPDBMoleculeCommand()
		{
			ExportData("pdb", "PDB", path => CurrentStructure.WritePDB(path, PrimarySelection.Name));
		}

		private void OnExportPDBCrystalCommand()
		{
			// Unlike the molecule variant, this one writes from CurrentCrystal, under the same
			// extension and filter label.
			ExportData("pdb", "PDB", path => CurrentCrystal.WritePDBCrystal(path, PrimarySelection.Name));
		}

		private void OnExportVASPCommand()
		{
			ExportData("vasp", "VASP", path => CurrentStructure.WriteVASP(path, PrimarySelection.Name));
		}

		/// <summary>
		/// Every visible structure is appended through one writer into a single file. The plain
		/// StreamWriter writes UTF-8 without a byte-order mark, unlike the text reports.
		/// </summary>
		private void OnExportXYZVisibleCommand()
		{
			ExportData("xyz", "XZY", path =>
			{
                Stream stream = new FileStream(path, FileMode.Create);

				using (stream)
				using (var writer = new StreamWriter(stream))
				{
					foreach (CMStructure structure in VMUtils.VisibleStructures(GetStructures()))
					{
						structure.WriteXYZ(writer);
					}
				}
			});
		}

		/// <summary>
		/// Same as the visible variant but for every structure, and it suggests DocumentName rather
		/// than the selection name.
		/// </summary>
		private void OnExportXYZAllCommand()
		{
			ExportData("xyz", "XZY", path =>
			{
                Stream stream = new FileStream(path, FileMode.Create);

				using (stream)
				using (StreamWriter writer = new StreamWriter(stream))
				{
					foreach (CMStructure structure in GetStructures())
					{
						structure.WriteXYZ(writer);
					}
				}
			}, DocumentName);
		}

		private void OnExportRMCCommand()
		{
			ExportData("rmc6f", "RMCProfile", path => CurrentStructure.WriteRMC(path, PrimarySelection.Name, AppData.Version));
		}

        /// <summary>
        /// Shows a save dialog with one filter built from description and extension. It suggests
        /// fileName, or PrimarySelection.Name when fileName is null. Any exception from
        /// exportAction is logged and shown as a warning, and is not rethrown to the command.
        /// </summary>
        private void ExportData(string format, string description, Action<string> exportAction, string fileName = null)
        {
            string filePath = DisplayMessage.SaveFile(new[] { new FileInformation(description, format) }, fileName ?? PrimarySelection.Name);
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            try
            {
                exportAction(filePath);
            }
            catch (Exception exc)
            {
                DisplayMessage.ShowWarning("Error exporting", string.Format(CultureInfo.InvariantCulture, "There was an error exporting the file: {0}, check the log for more information", filePath));
                Logger.Instance.ErrorFormat(CultureInfo.InvariantCulture, "Error exporting the file {0}: {1}", filePath, exc.ToString());
            }
        }

		/// <summary>
		/// With SaveAs set, the user picks a path, and on success that path becomes the document
		/// path, name and title and joins the recent files. Otherwise the document is saved in
		/// place, or sent to Save As when there is no usable path. SaveFile reports its own
		/// failures, so the catches here handle stream and file errors.
		/// </summary>
		private void OnSaveCommand()
		{
			if (SaveAs)
			{
                string sFileName = DisplayMessage.SaveFile(new[] { new FileInformation("ZalsaTor X Document", "cmdx") }, DocumentName);

                if (string.IsNullOrEmpty(sFileName))
				{
					return;
				}

                try
				{
                    // This writes straight into the chosen file, unlike the in-place path below,
                    // which goes through memory first.
                    FileStream fs = new FileStream(sFileName, FileMode.Create);
					if (SaveFile(fs))
					{
						// Success, save the info of the file.
						DocumentPath = sFileName;
						// The name drops folder and extension: "sample.cmdx" gives "sample".
						DocumentName = Path.GetFileNameWithoutExtension(sFileName);

						SetDocumentTitle();
						SaveAs = false;

						RecentFilesManager.AddEntry(sFileName);
					}
				}
				catch (Exception exp)
				{
					DisplayMessage.ShowAlert("Error exporting data: ", exp.ToString());
				}
			}
			else
			{
				// A document without a path that was never saved, or one whose path IsBundleFile
				// accepts, is routed to Save As.
				if ((DocumentPath == null && !Saved) || IsBundleFile(DocumentPath))
				{
					OnSaveAsCommand();
				}
				else
				{
					// The document is exported to memory and written over the original only once
					// the export has succeeded, so a failed export leaves the original whole.
					try
					{
						MemoryStream buffer = new MemoryStream();
						if (SaveFile(buffer))
							File.WriteAllBytes(DocumentPath, buffer.ToArray());
					}
					catch (Exception exp)
					{
						// SaveFile already set Saved after writing to memory. This resets it when
						// writing the bytes to disk fails.
						Saved = false;
						DisplayMessage.ShowAlert("Error exporting data: ", exp.ToString());
					}
				}
			}
		}

		/// <summary>
		/// OnSaveCommand reads SaveAs on entry, so setting it forces the dialog branch. The flag is
		/// cleared again afterwards whatever the outcome.
		/// </summary>
		private void OnSaveAsCommand()
		{
			SaveAs = true;
			OnSaveCommand();
			SaveAs = false;
		}

		/// <summary>
		/// Builds a preview image only when something is visible, sized to the graph view in whole
		/// pixels, and otherwise passes null. It then exports all structures, the window state and
		/// the preview into the stream. Returns true and sets Saved on success. On any exception it
		/// logs, shows an error and returns false, so callers only check the result. The stream is
		/// not closed here and stays owned by the caller.
		/// </summary>
		private bool SaveFile(Stream stream)
		{
			try
			{
				CMImage diagram = null;

				List<CMStructure> visible = VMUtils.VisibleStructures(GetStructures()).ToList();
				if (visible.Count > 0)
				{
					GraphView.RequestUpdateViewDistance();
					diagram = new CMImage(CMPreviewGraphicsEngine.Instance.ImageForStructures
						(
							visible,
							GraphView.GraphicsEngine.ActivePlotSpecs, 
							new System.Drawing.Size((int)GraphView.ActualWidth, (int)GraphView.ActualHeight)
						));
				}

                DocumentExporter export = new DocumentExporter(GetStructures().ToList(), ToWindowState(), diagram)
                {
                    Version = Version
                };
                
                export.Export(stream);

				Saved = true;

				return true;
			}
			catch (Exception e)
			{
				Logger.Instance.ErrorFormat("File could not be saved: {0}", e.ToString());
				DisplayMessage.ShowError("Error saving the file", "File could not be saved, check the log for more information");
				return false;
			}
		}

		/// <summary>
		/// The ellipsis marks that saving will open a dialog; the underscore sets the WPF access
		/// key.
		/// </summary>
		private void OnDocumentPathChanged()
		{
			SaveCommandHeader = DocumentPath == null ? "_Save..." : "_Save";
		}

		/// <summary>
		/// Needs a selection. ShowSpinPopup is raised only when auto-rotation is off and showPopup
		/// is true. GraphView.AutoRotate receives a callback that reruns this command with the same
		/// argument, and afterwards the spin panel and command header are refreshed.
		/// </summary>
		private void OnSpinCommand(bool? showPopup)
		{
			if (PrimarySelection == null)
			{
				return;
			}

			if (AutoRotate)
			{

			}
            else
            {
                if (showPopup == true)
                    ShowSpinPopup = true;
            }

			GraphView.AutoRotate(() => OnSpinCommand(showPopup));
			VMSpin.Update();

			UpdateSpinCommandHeader();
		}

		private void OnPlaybackControlsCommand()
		{
			NavigationService.ShowPlaybackControlsWindow(false);
		}

		/// <summary>
		/// Toggles playback. Stopping restores the sidebar and inspector when their cached flags
		/// are set, and passes the primary selection to live powder diffraction. Starting needs
		/// more than one structure. The header is updated in both cases.
		/// </summary>
		private void OnAnimateCommand()
		{
			if (GraphView.IsAnimating)
			{
				GraphView.StopAnimation();

				if (CacheSidebarVisible)
					SidebarVisible = true;
				if (CacheInspectorVisible)
					InspectorVisible = true;

				NoteStructureChangedForLivePowderDiffraction(PrimarySelection.Structure);
			}
			else
			{
				if (Structures.Count > 1)
				{
					Logger.Instance.Info("Start animation.");
					GraphView.StartAnimation(OnShowNextFrameAnimation);
				}
			}

			UpdateAnimateCommandHeader();
		}

		/// <summary>
		/// Clears only the first selected structure found, then selects the structure at index and
		/// makes it primary on the UI thread. Dispatcher.Invoke waits until that is done, and index
		/// must be within Structures.
		/// </summary>
		private void OnShowNextFrame(int index)
		{
			foreach (VMStructure structureVM in Structures)
			{
				if (structureVM.Selected)
				{
					structureVM.Selected = false;
					break;
				}
			}

			// Invoke dispatcher to call SelectedStructure.
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				VMStructure structureVM = Structures[index];
				structureVM.Selected = true;
				PrimarySelection = structureVM;
			}));
		}

		private void OnShowNextFrameAnimation(CMStructure structure)
		{
			NoteStructureChangedForLivePowderDiffraction(structure);
		}

		private void OnClusterCommand()
		{
			VMCluster.Update(PrimarySelection.Structure, true);
		}

		/// <summary>
		/// Each step scales by 2%, so 1.0 becomes 1.02. Zoom in and out are not exact inverses:
		/// 1.02 × 0.98 = 0.9996.
		/// </summary>
		private void OnZoomInCommand()
		{
			CMPlotSpecs plotSpecs = GraphView.PlotSpecs;
			if (plotSpecs != null)
			{
				plotSpecs.Scale *= 1.02F;
				ReplotAndUpdatePreview(null);
			}
		}

		private void OnZoomOutCommand()
		{
			CMPlotSpecs plotSpecs = GraphView.PlotSpecs;
			if (plotSpecs != null)
			{
				plotSpecs.Scale *= 0.98F;
				ReplotAndUpdatePreview(null);
			}
		}

		/// <summary>
		/// PrimarySelection must be set; IsMolecule chooses between the molecule editor and the
		/// crystal editor.
		/// </summary>
		private void OnEditStructureCommand()
		{
			if (PrimarySelection.IsMolecule)
			{
				OnEditMoleculeCommand(PrimarySelection);
			}
			else
			{
				OnEditCrystalCommand(PrimarySelection);
			}
		}
	}
}
