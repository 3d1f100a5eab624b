/*
 * Keeps a file-backed undo and redo history for the main window's structure list. Reported edits
 * wake a background thread, which waits briefly and then exports the document, or only its
 * selected structures, to a temp file. That file becomes the current snapshot, and the previous
 * one is pushed onto the undo stack. Undo and Redo swap the current snapshot with one from the
 * other stack and import it back into the window. Every snapshot file is tracked in creation order
 * with a running byte total, and the oldest are deleted when a new one would exceed the per-window
 * size preference. Init must run first: until then IsRunning is false, so change notes are
 * ignored, and the save path reads the window that Init stores.
 */
using AlreDor.Files;
using AlreDor.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using CMUtils;
using Prism.Commands;
using AlreDor.Utils;
using AlreDor.ViewModel;

namespace AlreDor.ViewModel
{
	public class VMUndo
    {
		/// <summary>
		/// A single shared instance, reached through Instance, so every caller works on the same
		/// stacks, files and worker thread.
		/// </summary>
		private static readonly VMUndo instance = new VMUndo();
		private VMUndo()
		{
			UserPreferences = Preferences<CMPreferences>.Load(false).UserPreferences;

			FileBuffer = new List<String>();
			FileBufferSize = 0;

			UndoBuffer = new List<String>();
			RedoBuffer = new List<String>();

			CurrentBufferPath = null;
			SavedContents = null;
			StructuresListChanged = false;
			IsPaused = false;

			UndoStack = new Stack<string>();
			RedoStack = new Stack<string>();
			// The commands are enabled only while their stack holds a path, so every push or pop
			// is followed by RaiseCanExecuteChanged to refresh the buttons.
			this.UndoCommand = new DelegateCommand(Undo, () => UndoStack.Count > 0);
			this.RedoCommand = new DelegateCommand(Redo, () => RedoStack.Count > 0);
			this.IsRunning = false;
			this.UndoThread = null;
        }
		public static VMUndo Instance { get => instance; }
		public ICommand UndoCommand { get; private set; }
		public ICommand RedoCommand { get; private set; }
		public bool IsRunning { get; set; }

		/// <summary>
		/// The snapshot that matches what the window shows; it sits on neither stack until an undo,
		/// a redo or a newer save moves it.
		/// </summary>
		string CurrentBufferPath;
		/// <summary>
		/// The structure list as of the last save or restore; a change in its count marks the list
		/// as changed, which forces a full snapshot.
		/// </summary>
		List<CMStructure> SavedContents;
		/// <summary>
		/// Running byte total of the snapshot files in FileBuffer, compared against the size
		/// preference by MakeRoomForDataSize.
		/// </summary>
		long FileBufferSize;
		/// <summary>
		/// Every snapshot file written, oldest first, so eviction can take from the front.
		/// </summary>
		List<String> FileBuffer;
		List<String> UndoBuffer;
		List<String> RedoBuffer;
		bool StructuresListChanged;
		bool IsPaused;
		VMMainWindow MainWindow;
		CMPreferences UserPreferences;
		Stack<string> UndoStack;
		Stack<string> RedoStack;
		private Thread UndoThread;
		/// <summary>
		/// Milliseconds the worker waits after a change before saving, so a burst of edits
		/// collapses into one snapshot.
		/// </summary>
		private static int kUndoTimerInterval = 200;
		private AutoResetEvent UndoTimerEvent = new AutoResetEvent(false);
		// Taken by the worker's saves and the UI's undo and redo, which share the stacks, the file
		// lists and the current path.
		private readonly object UndoLock = new object();

		/// <summary>
		/// Only the first call starts the worker; later calls only replace the window reference.
		/// </summary>
		public void Init(VMMainWindow vmMainWindow)
		{
			this.MainWindow = vmMainWindow;

			if (this.UndoThread == null)
			{
				IsRunning = true;
				this.UndoThread = new System.Threading.Thread(DoUndoThread) { IsBackground = true, Name = "UndoThread" };
				this.UndoThread.SetApartmentState(ApartmentState.STA);
				this.UndoThread.Start();
			}
		}
		public void Pause(Boolean pause)
		{
			// While paused, change notes schedule nothing and the worker skips its save; saves and
			// restores also set this themselves so their own edits are not recorded.
			IsPaused = pause;
		}

		/// <summary>
		/// A snapshot is scheduled only when there is at least one structure; an empty window marks
		/// nothing unsaved.
		/// </summary>
		public void NoteDocumentChanged()
		{
			if (!IsRunning)
				return;

			if (!IsPaused)
			{
				if (MainWindow.Structures.Count > 0)
				{
					MainWindow.Saved = false;

					this.UndoTimerEvent.Set();
				}
			}
		}
		/// <summary>
		/// Writes a full snapshot at once on the caller's thread: setting the flag makes every
		/// structure count as changed.
		/// </summary>
		public void SaveUndoDocument()
		{
			try
			{
				lock (UndoLock)
				{
					StructuresListChanged = true;
					SaveUndoLevel();
				}
			}
			catch (Exception e)
			{
				// SaveUndoLevel sets IsPaused at its start, so an exception would otherwise leave
				// change notes ignored from then on.
				IsPaused = false;
				Logger.Instance.WarnFormat("Exception saving undo file: {0}", e.ToString());
			}
		}
		public void NoteStructuresListChanged()
		{
			// The flag makes the next snapshot include every structure, not just the selected
			// ones.
			StructuresListChanged = true;
			NoteDocumentChanged();
		}

		public void Undo()
		{
			lock (UndoLock)
			{
				if (UndoStack.Count == 0)
					return;

				// The popped path is the state to show, and the current one moves to the redo
				// side; holding the lock keeps the worker from saving partway through.
				var fileURL = UndoStack.Pop();
				RedoStack.Push(CurrentBufferPath);

				RestoreDocumentState(fileURL);

				VMUtils.RaiseCanExecuteChanged(UndoCommand);
				VMUtils.RaiseCanExecuteChanged(RedoCommand);
			}
		}
		public void Redo()
		{
			lock (UndoLock)
			{
				if (RedoStack.Count == 0)
					return;

				var fileURL = RedoStack.Pop();
				UndoStack.Push(CurrentBufferPath);

				RestoreDocumentState(fileURL);

				VMUtils.RaiseCanExecuteChanged(UndoCommand);
				VMUtils.RaiseCanExecuteChanged(RedoCommand);
			}
		}

		~VMUndo()
		{
			// Stops and wakes the worker so that Join can return; the worker only exits its loop
			// once IsRunning is false.
			if (UndoThread != null)
			{
				IsRunning = false;
				UndoTimerEvent.Set();
				UndoThread.Join();
			}

			foreach (String u in FileBuffer)
			{
				try
				{
					File.Delete(u);
				}
				catch (Exception e)
				{
					Logger.Instance.ErrorFormat(CultureInfo.InvariantCulture, "Error deleting undo file ({0}): {1}", u, e.ToString());
				}
			}
		}

		/// <summary>
		/// The event is auto-reset, so WaitOne consumes one signal; the Reset after saving drops
		/// signals raised during the 200 ms sleep. Five edits within that window therefore give one
		/// snapshot.
		/// </summary>
		private void DoUndoThread()
		{
			while (IsRunning)
			{
				UndoTimerEvent.WaitOne();
				if (IsRunning)
				{
					Thread.Sleep(kUndoTimerInterval);
					CheckForUndo(null);
				}
				UndoTimerEvent.Reset();
			}
		}
		private void CheckForUndo(Object state)
		{
			if (IsPaused) return;

			// Snapshots are skipped while the view is animating or rotating, or while the primary
			// selection is relaxing.
			if (MainWindow.GraphView.IsAnimating || MainWindow.GraphView.IsAutoRotating || MainWindow.PrimarySelection != null && MainWindow.PrimarySelection.IsRelaxing)
			{
				return;
			}

			try
			{
				lock (UndoLock)
				{
					SaveUndoLevel();
				}
			}
			catch (Exception e)
			{
				IsPaused = false;
				Logger.Instance.WarnFormat("Exception saving undo file: {0}", e.ToString());
			}
		}

		// try to do this off of the main thread
		private void SaveUndoLevel()
        {
			IsPaused = true;
			// A copy of the list, so the rest of the save works on a stable set of structures.
			var currentStructuresInWindow = MainWindow.Structures.ToList();

			if (SavedContents != null && StructuresListChanged == false)
			{
				if (SavedContents.Count != currentStructuresInWindow.Count)
				{
					StructuresListChanged = true;
				}
			}

			List<CMStructure> structuresToSave = new List<CMStructure>();

			foreach (var t in currentStructuresInWindow)
            {
				// A snapshot normally holds only the selected structures; after a list change it
				// holds all of them, because indices into the old list no longer fit.
				if (t.Selected || StructuresListChanged)
                {
					structuresToSave.Add(t.Structure);
                }
            }

			StructuresListChanged = false;

			SavedContents = currentStructuresInWindow.Select(s => s.Structure).ToList();
			var exporter = new DocumentExporter(SavedContents.ToList(), MainWindow.ToWindowState(), null);
			byte[] data = null;
			// When every structure is included, passing null exports the whole document instead of
			// a partial one.
			if (structuresToSave.Count == currentStructuresInWindow.Count)
			{
				data = exporter.ExportDocument(null);
			}
			else
			{
				data = exporter.ExportDocument(structuresToSave);
			}

			if (data != null)
			{
				using (MemoryStream dataReader = new MemoryStream(data))
				{
					int dataLen = data.Length;
					if (MakeRoomForDataSize(dataLen))
					{
						// The size is counted before the file is written, so a failed write still
						// uses up budget; its eviction gives back only what reached the file.
						FileBufferSize += dataLen;

						string filePath = CreateHistoryPath();
						FileBuffer.Add(filePath);

						using (FileStream dataFile = File.Create(filePath))
						{
							dataReader.CopyTo(dataFile);
						}

						// The very first snapshot has no predecessor, so it only becomes the
						// baseline and nothing is pushed.
						if (CurrentBufferPath != null)
						{
							// Push the current URL onto the undo stack
							UndoStack.Push(CurrentBufferPath);
							RedoStack.Clear();

							VMUtils.RaiseCanExecuteChanged(UndoCommand);
							VMUtils.RaiseCanExecuteChanged(RedoCommand);

							UndoBuffer.Add(CurrentBufferPath);

							// as soon as we push content to the undo stack, we delete the redo stack and the redo files
							ClearRedoBuffer();

							Logger.Instance.DebugFormat("saving file: {0}", Path.GetFileNameWithoutExtension(filePath));
						}

						CurrentBufferPath = filePath;
					}
					else
					{
						WindowLogger.Instance.Info("Unable to save undo level: document size too big for window buffer");
					}
				}
			}

			// Reached only on success; if an exception is thrown, the callers clear the pause
			// instead.
			IsPaused = false;
		}

		private void RestoreDocumentState(String fileURL)
        {
			// Also catches paths that are still on a stack after MakeRoomForDataSize deleted their
			// file.
			if (string.IsNullOrEmpty(fileURL) || !File.Exists(fileURL))
			{
				Logger.Instance.DebugFormat("Invalid path detected at RestoreDocumentState: {0}", fileURL);
				System.Console.Beep();
				return;
			}

			Logger.Instance.DebugFormat("restoring file: {0}", Path.GetFileNameWithoutExtension(fileURL));

			// move documents from the undo to the redo stack and vice-versa
			if (IntegerFromPath(CurrentBufferPath) > IntegerFromPath(fileURL))
			{
				RedoBuffer.Add(CurrentBufferPath);
				UndoBuffer.Remove(fileURL);
			}
			else
			{
				RedoBuffer.Remove(fileURL);
				UndoBuffer.Add(CurrentBufferPath);
			}

			CurrentBufferPath = fileURL;
			// Keeps the window changes made below from scheduling a new snapshot.
			IsPaused = true;

			DocumentImporter importer = new DocumentImporter();
			bool importSucceeded = false;
			using (Stream stream = new FileStream(fileURL, FileMode.Open))
			{
				importSucceeded = importer.Import(stream, Path.GetFileNameWithoutExtension(fileURL));
			}

			if (!importSucceeded)
			{
				Logger.Instance.Debug("failed to import buffer file!");
				IsPaused = false;
				return;
			}

			MainWindow.RestoringState = true;

			List<CMStructure> visStructures = new List<CMStructure>();
			foreach (CMStructure s in importer.Structures)
			{
				Logger.Instance.DebugFormat("structure {0} is visible: {1}", s.Name, s.Visible);
				if (s.Visible)
					visStructures.Add(s);
			}

			if (importer.StructureListIndices != null)
			{
				// The imported structures and their slot indices must pair one for one, and each slot
				// must still exist (a structure may have been deleted since), before any slot is
				// overwritten.
				if (importer.StructureListIndices.Count != importer.Structures.Count || importer.StructureListIndices.Any(i => i >= MainWindow.Structures.Count))
				{
					Logger.Instance.Debug("consistency check failed in -restoreDocumentStateWithURL:");
					MainWindow.RestoringState = false;
					IsPaused = false;
					return;
				}

				// A partial snapshot holds only some structures, each paired with its slot. For
				// example, indices [2, 0] put the first imported structure in slot 2 and the
				// second in slot 0, and every other slot keeps its current object.
				List<CMStructure> structures = MainWindow.Structures.Select(s => s.Structure).ToList<CMStructure>();

				int index = 0;

				foreach (CMStructure s in importer.Structures)
				{
					uint whichIndex = importer.StructureListIndices[index++];
					structures[(int)whichIndex] = s;
				}
				MainWindow.ReplaceStructures(structures);
			}
			else
			{
				MainWindow.ReplaceStructures(importer.Structures);
			}

			// Note that the array in document may come from another document, so this ensures that
			// the objects retain the intended visibility
			foreach (VMStructure s in MainWindow.Structures)
			{
				s.Selected = false;
			}

			// Only the structures marked visible in the snapshot end up selected; the match
			// compares the imported objects against the window's structures.
			foreach (VMStructure s in MainWindow.Structures.Where(s => visStructures.Contains(s.Structure)))
			{
				s.Selected = true;
			}

			// Restore the primary selection
			int psIndex = importer.PrimarySelectionIndex;

			// An index outside the current list leaves the primary selection unchanged.
			if (psIndex >= 0 && psIndex < MainWindow.Structures.Count)
			{
				VMStructure primarySelection = MainWindow.Structures[psIndex];
				if (primarySelection != null)
				{
					MainWindow.PrimarySelection = primarySelection;
					MainWindow.GraphView.PrimarySelection = primarySelection.Structure;
					((MainWindow)Application.Current.MainWindow).StructuresListView.ScrollIntoView(primarySelection);
				}
			}

			Application.Current.MainWindow.InvalidateVisual();
			Application.Current.MainWindow.UpdateLayout();
			MainWindow.GraphView.Draw(false);
			MainWindow.GraphView.DrawAnnotations();

			// Resets the baseline for the next save's count comparison, so edits after the restore
			// are compared with the restored list.
			SavedContents = MainWindow.Structures.Select(s => s.Structure).ToList<CMStructure>();

			MainWindow.RestoringState = false;

			IsPaused = false;

			StructuresListChanged = false;
		}

		String CreateHistoryPath()
		{
			// TickCount is milliseconds since system start; multiplied by 1000, a count of 123456
			// gives cmundofile_123456000.cmdx in the temp folder. IntegerFromPath reads that
			// number back to order snapshots.
			int millis = Environment.TickCount;
			string fileName = string.Format(CultureInfo.InvariantCulture, @"cmundofile_{0}.cmdx", 1000L * millis);
			string pathName = Path.Combine(Path.GetTempPath(), fileName);

			return pathName;
		}

		void PrintUndoBuffer()
		{
			Logger.Instance.Debug("-----------------------------");
			Logger.Instance.Debug("         Undo Buffer         ");
			Logger.Instance.Debug("-----------------------------");

			int i = 0;
			foreach (String s in UndoBuffer)
			{
				Logger.Instance.DebugFormat("{0}:  {1}", i++, Path.GetFileNameWithoutExtension(s));
			}
		}
		void PrintRedoBuffer()
		{
			Logger.Instance.Debug("-----------------------------");
			Logger.Instance.Debug("         Redo Buffer         ");
			Logger.Instance.Debug("-----------------------------");

			Int32 i = 0;
			foreach (String s in RedoBuffer)
			{
				Logger.Instance.DebugFormat("{0}:  {1}", i++, Path.GetFileNameWithoutExtension(s));
			}
		}
		/// <summary>
		/// Each redo file is dropped from FileBuffer and its size is subtracted before deletion, so
		/// the byte total stays in step with the files on disk.
		/// </summary>
		void ClearRedoBuffer()
		{
			foreach (String path in RedoBuffer)
			{
				FileBuffer.Remove(path);

				long fileSize = new System.IO.FileInfo(path).Length;
				FileBufferSize -= fileSize;

				try
				{
					File.Delete(path);
				}
				catch (Exception e)
				{
					Logger.Instance.ErrorFormat("Cannot delete file {0}, Error: {1}", path, e);
				}
			}

			RedoBuffer.Clear();
		}
		private bool MakeRoomForDataSize(long dataLen)
        {
            // MaxUndoBufferSizePerWindow is in megabytes, so a limit of 50 gives 50 * 1024 * 1024
            // = 52428800 bytes.
            long maxDataThreshold = (long)UserPreferences.MaxUndoBufferSizePerWindow * 1024 * 1024;

            // A single snapshot larger than the whole budget is refused without evicting anything.
            if (dataLen > maxDataThreshold )
            {
				return false;
            }

			if ((dataLen + FileBufferSize) > maxDataThreshold)
			{
				// Evicts oldest first. For example, with a 52428800-byte limit, a total of
				// 50000000 and a new 3000000-byte snapshot, the sum is 53000000; removing one
				// 1000000-byte file leaves 52000000, which fits. An empty buffer stops the loop,
				// and the call still returns true.
				while ((dataLen + FileBufferSize) > maxDataThreshold)
				{
					if (FileBuffer.Count == 0)
					{
						break;
					}

					string undoToDelete = FileBuffer.First();

					// A snapshot whose write failed may have no file, and then gives back no size.
					long fileSize = File.Exists(undoToDelete) ? new FileInfo(undoToDelete).Length : 0;

					FileBuffer.RemoveAt(0);
					// The evicted path is also removed from whichever side list holds it, so
					// UndoBuffer and RedoBuffer name only files that still exist.
					if (UndoBuffer.Contains(undoToDelete))
						UndoBuffer.Remove(undoToDelete);
					else if (RedoBuffer.Contains(undoToDelete))
						RedoBuffer.Remove(undoToDelete);

					try
					{
						File.Delete(undoToDelete);
					}
					catch (Exception e)
					{
						Logger.Instance.ErrorFormat("Cannot delete file {0}, Error: {1}", undoToDelete, e);
					}

					FileBufferSize -= fileSize;
				}
			}

			return true;
		}

		/// <summary>
		/// Returns 0 for a null or empty path or a name that does not parse. For example, a path
		/// ending in cmundofile_123456000.cmdx gives 123456000.
		/// </summary>
		long IntegerFromPath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return 0;

			string fileName = Path.GetFileNameWithoutExtension(path);
			fileName = fileName.Remove(0, "cmundofile_".Length);

			long val;

			if (!long.TryParse(fileName, out val))
				return 0;

			return val;
		}
	}
}
