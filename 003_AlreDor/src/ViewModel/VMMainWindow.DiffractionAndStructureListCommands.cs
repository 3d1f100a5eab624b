/*
 * Sends crystals to external diffraction programs and handles the document's structure-list,
 * inspector-panel, snapshot and clipboard commands. Powder and single-crystal patterns start by
 * writing the crystal to a temporary .cmtx file and launching the external program. When a
 * single-crystal process is already running, the crystal is instead serialized and sent to its
 * window with WM_COPYDATA. The live modes are boolean flags toggled by commands, and
 * NoteStructureChangedForLivePowderDiffraction re-sends changed structures while they are on; a
 * non-empty LiveRotationSessionId marks an active rotation link. List commands select, lock,
 * delete, duplicate, merge and export the VMStructure items in Structures.
 */
using AlreDor.Files;
using AlreDor.Model;
using AlreDor.Utils;
using CMDragDrop.Wpf;
using CMUtils;
using VelriRia;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using static CMUtils.CMWin32;
namespace AlreDor.ViewModel
{
  public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
  {
    /// <summary>
    /// Finds the executable in three steps: the saved preference, then the path from
    /// RegistryHelper, then a file dialog opened on Program Files. Each step runs only when the
    /// previous result is empty or names a missing file. If all three fail, the user is alerted and
    /// nothing is launched.
    /// </summary>
    void PowderDiffractionPattern(CMCrystal crystal)
    {
      try
      {
        string path = UserPreferences.CrystalDiffractPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) path = RegistryHelper.GetCrystalDiffractPath();
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
          OpenFileDialog open = new OpenFileDialog();
          open.Filter = "Application (*.exe)|*.exe";
          open.FilterIndex = 0;
          
          open.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

          if (open.ShowDialog() == true)
          {
            path = open.FileName;
          }
        }
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
          DisplayMessage.ShowAlert("CrystalDiffract not found", "You must have CrystalDiffract installed in order to use this feature.");
          return;
        }


        // Storing the resolved path lets later calls skip the registry lookup and the dialog; the
        // finally block persists whatever value is here on exit.
        UserPreferences.CrystalDiffractPath = path;

        // The temp file name comes from the crystal name passed through PathUtilities.CleanPath,
        // so repeated calls for the same crystal name use the same path in the temp folder.
        string tempFilePath = Path.Combine(Path.GetTempPath(), PathUtilities.CleanPath($"{crystal.Name}.cmtx"));
        crystal.WriteCMTX(tempFilePath, crystal.Name, AppData.Version);

        // The path is wrapped in quotes so that a temp path containing spaces reaches the program
        // as one argument.
        Process.Start(path, $"\"{tempFilePath}\"");
      }
      catch (Exception e)
      {
        // Clearing the stored path means the next call repeats the registry and dialog lookup
        // instead of reusing the path that was in use when this call failed.
        UserPreferences.CrystalDiffractPath = null;
        Logger.Instance.WarnFormat("Exception calculating power diffraction: {0}", e);
        DisplayMessage.ShowWarning("Unable to calculate powder diffraction structure", "There was an error trying to calculate the power diffraction.");
      }
      finally
      {
        // Finally also runs on the early return above, so the preference store always receives the
        // current value: the new path, the unchanged old one, or null after an exception.
        Preferences.UpdateUserPreference(StaticReflection.GetMemberName<CMPreferences>(UserPreferences, p => p.CrystalDiffractPath), UserPreferences.CrystalDiffractPath);
      }

    }


    /// <summary>
    /// Flips live powder mode and keeps the menu header text in step with it. Only switching it on
    /// triggers an immediate AddPowderDiffractionPatternWithMessage call, with true and a null
    /// crystal.
    /// </summary>
    void OnLivePowderDiffractionPatternCommand()
    {
      LivePowderDiffractionMode = !LivePowderDiffractionMode;

      if (LivePowderDiffractionMode)
      {
        LivePowderDiffractionHeader = "Disable Live Diffraction";
        AddPowderDiffractionPatternWithMessage(true, null);
      }
      else LivePowderDiffractionHeader = "Enable Live Diffraction";
    }

    /// <summary>
    /// Ignores null structures and molecules. Powder updates are sent for any changed crystal. Live
    /// intensities are re-sent only when the changed structure is the primary selection, so editing
    /// another crystal leaves the single-crystal pattern alone.
    /// </summary>
    void NoteStructureChangedForLivePowderDiffraction(CMStructure structure)
    {
      if (LivePowderDiffractionMode)
      {
        if (structure != null)
        {
          if (!structure.IsMolecule)
          {
            AddPowderDiffractionPatternWithMessage(true, structure as CMCrystal);
          }
        }
      }
      if (LiveSingleCrystalIntensitiesMode)
      {
        if (structure != null)
        {
          // If the cast yields null, AddSingleCrystalDiffractionPattern falls back to
          // CurrentCrystal.
          if (!structure.IsMolecule && structure == PrimarySelection.Structure)
            AddSingleCrystalDiffractionPatternWithMessage(true, structure as CMCrystal);
        }
      }
    }

    /// <summary>
    /// Launches the single-crystal program with the crystal, locating it through the same
    /// preference, registry and dialog chain as the powder command. The executable's product major
    /// version chooses how it is started. Below 4, the program gets a new session id on its command
    /// line and live rotation starts at once. From 4 up, a companion executable in the same folder
    /// is started without a window and receives only the file.
    /// </summary>
    void SingleCrystalDiffractionPattern(CMCrystal crystal)
    {

      try
      {
        string path = UserPreferences.SingleCrystalPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) path = RegistryHelper.GetSingleCrystalPath();
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
          OpenFileDialog open = new OpenFileDialog();
          open.Filter = "Application (*.exe)|*.exe";
          open.FilterIndex = 0;
          open.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
          if (open.ShowDialog() == true)
          {
            path = open.FileName;
          }
        }
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
          DisplayMessage.ShowAlert("SingleCrystal not found", "You must have SingleCrystal installed - and licensed - in order to use this feature.");
          return;
        }


        UserPreferences.SingleCrystalPath = path;


        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        // For example, product version 3.x gives ProductMajorPart 3 and takes the legacy branch,
        // while 4.0 and later do not.
        bool isLegacy = info.ProductMajorPart < 4;


        string tempFilePath = Path.Combine(Path.GetTempPath(), PathUtilities.CleanPath($"{crystal.Name}.cmtx"));
        crystal.WriteCMTX(tempFilePath, crystal.Name, AppData.Version);

        if (isLegacy)
        {
          //legacy mode
          LiveRotationSessionId = Guid.NewGuid();
          // The session id is created just above and passed as /CMX=, so LiveRotationSessionId is
          // already non-empty when StartLiveRotationMode runs.
          // OnLiveRotationDiffractionPatternCommand reads a non-empty id as an active link.
          Process.Start(path, $"/CMX={LiveRotationSessionId.ToString()} \"{tempFilePath}\"");
          LiveSingleCrystalRotationLegacy = true;
          StartLiveRotationMode();
        }
        else
        {
          //in parallel
          LiveSingleCrystalRotationLegacy = false;

          // The working directory is the chosen program's folder, and the companion executable is
          // named there by its bare file name. No session id is created in this branch.
          ProcessStartInfo info2 = new ProcessStartInfo();
          info2.WorkingDirectory = Path.GetDirectoryName(path);
          info2.FileName = "WinSC.exe";
          info2.Arguments = $"\"{tempFilePath}\"";
          info2.CreateNoWindow = true;
          Process serverProcess = Process.Start(info2);

        }


      }
      catch (Exception e)
      {
        // As in the powder command, a failure clears the stored path so the next call looks it up
        // again.
        UserPreferences.SingleCrystalPath = null;
        Logger.Instance.WarnFormat("Exception opening SingleCrystal: {0}", e);
        DisplayMessage.ShowWarning("Unable to open SingleCrystal", "There was an error trying to open SingleCrystal.");
      }
      finally
      {
        Preferences.UpdateUserPreference(StaticReflection.GetMemberName<CMPreferences>(UserPreferences, p => p.SingleCrystalPath), UserPreferences.SingleCrystalPath);
      }

    }

    /// <summary>
    /// An empty session id means rotation is off. In that case a new id is offered through
    /// WM_COPYDATA to each running single-crystal process until one returns non-zero, which starts
    /// live rotation. If no process accepts, the id is reset to empty so the state stays off. A
    /// non-empty id means on, and the link is stopped and cleared.
    /// </summary>
    void OnLiveRotationDiffractionPatternCommand()
    {

      if (LiveRotationSessionId == Guid.Empty)
      {
        Process[] singleCrystalProcesses = Process.GetProcessesByName("WinSC");
        // With no matching process there is nothing to link to, and this path also skips the
        // header refresh at the end.
        if (singleCrystalProcesses.Length == 0) return;

        bool searchResult = false;
        LiveRotationSessionId = Guid.NewGuid();
        CrystalSyncRec rec = new CrystalSyncRec();
        // The record carries format version 10 and the 16 bytes of the session Guid.
        rec.version = 10;
        rec.session = LiveRotationSessionId.ToByteArray();

        // WM_COPYDATA carries a pointer, so the record is copied into unmanaged memory, and cbData
        // tells the receiver how many bytes to read from that block.
        IntPtr pZ = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CrystalSyncRec)));
        Marshal.StructureToPtr(rec, pZ, false);

        CopyDataStruct cds = new CopyDataStruct();
        cds.cbData = Marshal.SizeOf(rec);
        cds.dwData = IntPtr.Zero;
        cds.lpData = pZ;

        // The COPYDATASTRUCT must also live in unmanaged memory, because SendMessage's lParam is a
        // pointer to it.
        IntPtr ptrCopyData = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
        Marshal.StructureToPtr(cds, ptrCopyData, false);

        foreach (Process p in singleCrystalProcesses)
        {
          IntPtr hwnd = p.MainWindowHandle;
          // A process whose main window is this application's own window is skipped, so the offer
          // is never sent to itself.
          if (hwnd == new WindowInteropHelper(Application.Current.MainWindow).Handle)
          {
            continue;
          }
          if (hwnd != IntPtr.Zero)
          {
            // SendMessage waits until the target has handled the message, so the result is the
            // target's reply, and a non-zero value counts as acceptance.
            IntPtr result = CMWin32.SendMessage(hwnd, WM_COPYDATA, new WindowInteropHelper(Application.Current.MainWindow).Handle, ptrCopyData);
            if (result != IntPtr.Zero)
            {
              // The legacy flag comes from the version of the process that accepted, not from the
              // stored program path.
              LiveSingleCrystalRotationLegacy = p.MainModule.FileVersionInfo.ProductMajorPart < 4;
              StartLiveRotationMode();
              searchResult = true;
              break;
            }
          }

        }
        if (!searchResult  ) LiveRotationSessionId = Guid.Empty;

        // Freeing is done only after the loop; by then every SendMessage has returned, so no
        // receiver still reads these blocks.
        Marshal.FreeHGlobal(pZ);
        Marshal.FreeHGlobal(ptrCopyData);

      }
      else
      {
        StopLiveRotationMode();
        LiveRotationSessionId = Guid.Empty;

      }


      UpdateLiveRotationHeader();
    }

    /// <summary>
    /// Flips live intensities mode and its header. Switching it on immediately sends the current
    /// crystal with replace set.
    /// </summary>
    void OnLiveSingleCrystalIntensitiesCommand()
    {
      LiveSingleCrystalIntensitiesMode = !LiveSingleCrystalIntensitiesMode;

      if (LiveSingleCrystalIntensitiesMode)
      {
        LiveSingleCrystalIntensitiesHeader = "Disable Live Intensities";
        AddSingleCrystalDiffractionPatternWithMessage(true);
      }
      else LiveSingleCrystalIntensitiesHeader = "Enable Live Intensities";

    }

    /// <summary>
    /// The Add and Replace commands differ only in the replace flag written into the record sent to
    /// the program.
    /// </summary>
    void OnAddSingleCrystalDiffractionPatternCommand()
    {
      AddSingleCrystalDiffractionPatternWithMessage();
    }
    void OnReplaceSingleCrystalDiffractionPatternCommand()
    {
      AddSingleCrystalDiffractionPatternWithMessage(true);
    }

    /// <summary>
    /// Captures the main window handle on the calling thread, then runs the transfer in a
    /// continuation after 100 ms and returns at once. Exceptions from the transfer are only logged,
    /// and DisplayMessage.Hide runs whether or not it threw. Because of the delay, the progress
    /// message shown below is normally up before that Hide call.
    /// </summary>
    void AddSingleCrystalDiffractionPatternWithMessage(bool replace = false, CMCrystal currentCrystal = null)
    {
      
      IntPtr mainWindowHandle = new WindowInteropHelper(Application.Current.MainWindow).Handle;
      Task task = Task.Delay(100).ContinueWith(_ =>
      {

        try
        {
          AddSingleCrystalDiffractionPattern(replace, mainWindowHandle, currentCrystal);
        }
        catch (Exception e)
        {
          Logger.Instance.ErrorFormat("Error communicating with SingleCrystal: {0}", e.ToString());
        }
        DisplayMessage.Hide();
      });
      // A null argument falls back to CurrentCrystal. The 500-site threshold only decides whether
      // the progress message appears.
      CMCrystal the_crystalStructure = currentCrystal != null ? currentCrystal : CurrentCrystal;

      if (the_crystalStructure.Sites.Count() > 500)
      {
        //show "sending structure" message because it may take a while
        DisplayMessage.ShowSync("Communicating with SingleCrystal...", "ZalsaTor is sending your structural data to SingleCrystal which will then simulate a single-crystal diffraction pattern. This may take a little while.");
      }

    }

    /// <summary>
    /// Runs on the continuation thread. With no single-crystal process running, it falls back to
    /// launching the program on the UI thread through the dispatcher, because that path opens
    /// dialogs. Otherwise it serializes the crystal and offers it to each running process in
    /// GetZOrder order, stopping at the first non-zero reply.
    /// </summary>
    void AddSingleCrystalDiffractionPattern(bool replace, IntPtr mainWindowHandle, CMCrystal currentCrystal = null)
    {
      CMCrystal crystal = currentCrystal != null ? currentCrystal : CurrentCrystal;
      Process[] singleCrystalProcesses = Process.GetProcessesByName("WinSC");

      if (singleCrystalProcesses.Length == 0)
      {
        // Dispatcher.Invoke waits for the launch, so the caller's DisplayMessage.Hide runs only
        // after it has finished.
        Application.Current.Dispatcher.Invoke(() => SingleCrystalDiffractionPattern(crystal));
        return;
      }

      CrystalDiffractSyncRec rec = new CrystalDiffractSyncRec();
      rec.version = 10;
      rec.replace = replace;
      rec.title = crystal.Name;
      // The payload is the crystal's CMTX representation, the same format the launch path writes
      // to the temp file.
      rec.data = crystal.CMTXRepresentation(AppData.Version);


      using (MemoryStream ms = new MemoryStream())
      {
        // The whole record goes through BinaryFormatter, so cbData is the serialized byte count
        // rather than a struct size.
        IFormatter formatter = new BinaryFormatter();
        formatter.Serialize(ms, rec);

        byte[] serialised = ms.ToArray();

        IntPtr pZ = Marshal.AllocHGlobal(serialised.Length);
        Marshal.Copy(serialised, 0, pZ, serialised.Length);

        CopyDataStruct cds = new CopyDataStruct();
        cds.cbData = serialised.Length;
        cds.dwData = IntPtr.Zero;
        cds.lpData = pZ;

        IntPtr ptrCopyData = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
        Marshal.StructureToPtr(cds, ptrCopyData, false);


        // When several instances are running, they are tried in GetZOrder order, and the first one
        // that accepts receives the pattern.
        foreach (Process p in singleCrystalProcesses.OrderBy(p => p.GetZOrder()))
        {
          IntPtr hwnd = p.MainWindowHandle;

          if (hwnd != IntPtr.Zero)
          {
            IntPtr result = CMWin32.SendMessage(hwnd, WM_COPYDATA, mainWindowHandle, ptrCopyData);
            if (result != IntPtr.Zero)
            {
              break;
            }
          }

        }

        Marshal.FreeHGlobal(pZ);
        Marshal.FreeHGlobal(ptrCopyData);
        // After an add, an active rotation link is stopped and the toggle is re-run with an empty
        // id, which negotiates a new session with the running processes. A replace keeps the
        // existing session. This runs on the dispatcher because the toggle reads the main window's
        // handle.
        if (!replace && LiveRotationSessionId != Guid.Empty)
        {
          Application.Current.Dispatcher.Invoke(() =>
          {
            StopLiveRotationMode();
            LiveRotationSessionId = Guid.Empty;
            OnLiveRotationDiffractionPatternCommand();
          });
        }

      }

    }


    /// <summary>
    /// Makes a framework view and returns silently unless all its checks pass. There must be a
    /// current crystal and exactly one visible structure. The crystal must contain O and at least
    /// one of Al, Si or P, and it must pass IsInterconnectedStructure. After a snapshot, the
    /// crystal is renamed with a " Framework" suffix, all O sites are removed, and stick bonds are
    /// drawn between the remaining Al, Si or P atoms.
    /// </summary>
    void OnSilicateFrameworkCommand()    
    {
      if (CurrentCrystal == null) return;
      int countVisible = VMUtils.VisibleStructures(GetStructures()).Count();
      if (countVisible != 1) return;
      var elements = CurrentCrystal.ArrayOfElementSymbols();
      if (!elements.Contains("O")) return;
      bool hasAl = elements.Contains("Al");
      bool hasSi = elements.Contains("Si");
      bool hasP = elements.Contains("P");
      if (!hasAl && !hasSi && !hasP) return;
      if (!CurrentCrystal.IsInterconnectedStructure()) return;
      string saveTitle = CurrentCrystal.Name;

      // The snapshot runs first. The timer handler later reads CurrentCrystal again rather than
      // reusing the crystal checked here, and uses the name captured above.
      TakeSnapshotCommand.Execute(null);
      // The DispatcherTimer runs its handler on the UI thread after 1000 ms and stops itself on
      // the first tick, so the edit happens once.
      DispatcherTimer timer = new DispatcherTimer();
            timer.Tick += (object s, EventArgs e) =>
            {
                (s as DispatcherTimer).Stop();
                var crystal = CurrentCrystal;
                crystal.Name = saveTitle + " Framework";
                List<CMSite> sites = new List<CMSite>();
                foreach (var site in crystal.Sites)
                {
                    // Sites are kept or dropped by principal element only, so every site whose
                    // principal element is O is removed.
                    if (!site.PrincipalElementSymbol().Equals("O"))
                        sites.Add(site);
                }
                crystal.SetSites(sites);

                List<CMBondSpecification> drawSpecs = new();
                if (hasAl)
                {
                    CMBondSpecification spec = new CMBondSpecification("Al", "Al", 0.0, 3.5);
                    drawSpecs.Add(spec);
                }

                if (hasSi)
                {
                    CMBondSpecification spec = new CMBondSpecification("Si", "Si", 0.0, 3.5);
                    drawSpecs.Add(spec);
                }

                // Si–Al bonds are added only when both elements are present. For example, a
                // crystal with Si and Al gets three specs: Al–Al, Si–Si and Si–Al, each from 0.0
                // to 3.5. P is never paired with Al or Si.
                if (hasSi & hasAl)
                {
                    CMBondSpecification spec = new CMBondSpecification("Si", "Al", 0.0, 3.5);
                    drawSpecs.Add(spec);
                }
                if (hasP)
                {
                    CMBondSpecification spec = new CMBondSpecification("P", "P", 0.0, 3.5);
                    drawSpecs.Add(spec);
                }
                // The new list replaces all of the crystal's previous bond specifications.
                crystal.BondSpecs = drawSpecs;

                crystal.ModelType = CMModelType.kModelTypeStick;
                // Generate runs after the sites, bonds and model type are set and before the
                // replot, so the redrawn view uses the new settings.
                crystal.Generate();
                ReplotAndUpdatePreview();
            };
      timer.Interval = new TimeSpan(0,0,0,0,1000);
      timer.Start();



    }


    void OnLockCommand(bool toLock)
    {
      foreach (VMStructure structure in SelectedStructures())
      {
        structure.IsLocked = toLock;
      }
    }

    void OnClearSelectionCommand()
    {

      foreach (VMStructure structure in Structures.Where(s => s.Selected))
      {
        structure.Selected = false;
      }
    }

    /// <summary>
    /// Every structure is flipped, so when nothing is selected, everything becomes selected.
    /// </summary>
    void OnInvertSelectionCommand()
    {

      foreach (VMStructure structure in Structures)
      {
        structure.Selected = !structure.Selected;
      }
    }

    /// <summary>
    /// The selection is copied to a list before removal so that removing items does not change the
    /// sequence being iterated. OnPrimarySelectionChanged runs once, after RestoringState is
    /// cleared.
    /// </summary>
    void OnDeleteStructuresCommand()
    {
      RestoringState = true;
      List<VMStructure> structuresToDelete = SelectedStructures().ToList();
      foreach (VMStructure structure in structuresToDelete)
      {
        Structures.Remove(structure);
      }
      RestoringState = false;
      OnPrimarySelectionChanged();
      ReplotAndUpdatePreview();
    }

    void OnDeleteHiddenStructuresCommand()
    {
      // Every structure returned by NotSelectedStructures is removed, so only the selected ones
      // remain.
      List<VMStructure> structuresToDelete = NotSelectedStructures().ToList();
      foreach (VMStructure structure in structuresToDelete)
      {
        Structures.Remove(structure);
      }
      ReplotAndUpdatePreview();
    }

    void OnDuplicateStructuresCommand()
    {
      DuplicateStructures(SelectedStructures().ToList());
      ReplotAndUpdatePreview();
    }

    /// <summary>
    /// Inserts each clone directly after its original. The loop walks a copy of Structures because
    /// AddStructure grows the live list. The index is i + 1 + selectedCount, where i counts
    /// original positions and selectedCount counts clones already added. For example, duplicating A
    /// and C in [A,B,C] puts A' at 1, giving [A,A',B,C], then C' at 2+1+1=4, giving [A,A',B,C,C'].
    /// Finally the clones are selected.
    /// </summary>
    void DuplicateStructures(List<VMStructure> structuresToDuplicate)
    {
      if (structuresToDuplicate == null || structuresToDuplicate.Count == 0) return;
      List<VMStructure> allStructures = Structures.ToList();
      List<VMStructure> newStructures = new List<VMStructure>();

      int i = 0;
      int selectedCount = 0;
      foreach (VMStructure structure in allStructures)
      {
        if (structuresToDuplicate.Contains(structure))
        {
          CMStructure clone = (CMStructure)structure.Structure.Clone();

          VMStructure newStructure = this.AddStructure(clone, true, false, i + 1 + selectedCount);
          clone.Name = UniqueNameForDuplicateOfStructure(structure.Structure);

          newStructures.Add(newStructure);
          selectedCount++;
        }
        i++;
      }
      foreach (VMStructure structure in newStructures)
      {
        structure.Selected = true;
      }

    }




    /// <summary>
    /// Needs at least two selected structures and a primary selection, which acts as the host. If
    /// the host is a crystal without P1 symmetry, the user is prompted to discard symmetry with
    /// this method passed back for a rerun, and the method returns. If the user confirms the merge,
    /// the other structures' atoms are added to an unlocked, uniquely named clone of the host. The
    /// clone is added as a new structure, and the originals stay unchanged.
    /// </summary>
    void OnMergeStructuresCommand()
    {
      var selected = SelectedStructures();
      if (selected.Count() < 2) return;

      if (PrimarySelection == null) return;

      if (!PrimarySelection.IsMolecule && !CurrentCrystal.HasP1Symmetry)
      {
        VMUtils.PromptUserToDiscardSymmetry(OnMergeStructuresCommand, CurrentCrystal);
        return;
      }

      List<VMStructure> structures = selected.ToList();
      structures.Remove(PrimarySelection);

      string fromDescription = string.Empty;
      // Names are listed only for up to four donors. Each name is written as a quote, a space, the
      // name and a quote. A comma follows all but the last two names, and " and " comes before the
      // last one. For example, donors X, Y and Z give from " X", " Y" and " Z".
      if (structures.Count < 5)
      {
        fromDescription = "from ";
        for (int i = 0; i < structures.Count; i++)
        {
          VMStructure structure = structures[i];
          fromDescription += string.Format(CultureInfo.InvariantCulture, "\" {0}\"", structure.Name);
          if (i < structures.Count - 2)
          {
            fromDescription += ", ";
          }
          else if (i < structures.Count - 1)
          {
            fromDescription += " and ";
          }
        }
      }


      string messageDescription = string.Empty;
      string messageTitle = string.Empty;


      if (!PrimarySelection.IsMolecule)
      {
        messageTitle = "Merge visible structures into a new crystal?";
        messageDescription = string.Format(CultureInfo.InvariantCulture, "Merge visible atoms {0} into host crystal ", fromDescription);
      }
      else
      {
        messageTitle = "Merge visible structures into a new molecule?";
        messageDescription = string.Format(CultureInfo.InvariantCulture, "Merge visible atoms {0} into host molecule ", fromDescription);
      }
      messageDescription += string.Format(CultureInfo.InvariantCulture, "\" {0}\"", PrimarySelection.Name);

      if (DisplayMessage.Show(messageTitle, messageDescription, "Merge", "Cancel"))
      {
        CMStructure newStructure = (CMStructure)PrimarySelection.Structure.Clone();
        newStructure.Name = UniqueNameForDuplicateOfStructure(PrimarySelection.Structure);
        newStructure.IsLocked = false;
        foreach (VMStructure structure in structures)
        {
          newStructure.AddAtomsFromStructure(structure.Structure);
        }
        AddStructure(newStructure, true, true, null);

      }



    }

    void OnExportStructuresCommand()
    {

      // Does nothing when the list is empty or the folder dialog returns null.
      if (Structures.Count == 0) return;
      string folderPath = WindowsUtil.FolderBrowserDialog();
      if (folderPath != null)
      {
        ExportStructuresToDirectory(folderPath);
      }

    }

    /// <summary>
    /// Builds unique file names first. A name that clashes with one already chosen gets " 1", " 2"
    /// and so on appended to its original form until it is free, so three structures named Quartz
    /// become Quartz, Quartz 1 and Quartz 2. Each structure is then written alone to its own .cmdx
    /// file, replacing any file of that name. A failure is logged and the loop moves on.
    /// </summary>
    void ExportStructuresToDirectory(string directoryPath)
    {
      var structures = GetStructures();

      List<string> structureNames = new List<string>();
      foreach (CMStructure structure in structures)
      {
        bool isSuitable = false;
        string name = structure.Name;
        int i = 0;
        while (!isSuitable)
        {
          isSuitable = true;
          foreach (string existingName in structureNames)
          {
            if (name.Equals(existingName))
            {
              name = string.Format(CultureInfo.InvariantCulture, "{0} {1}", structure.Name, ++i);
              isSuitable = false;
              break;
            }
          }
        }
        structureNames.Add(name);
      }
      int j = 0;
      // Names are paired by position, so this loop must see the structures in the same order as
      // the loop above.
      foreach (CMStructure structure in structures)
      {
        bool wasVisible = structure.Visible;
        // Each structure is made visible while it is exported and then returned to its earlier
        // visibility.
        structure.Visible = true;
        string name = structureNames[j++];
        try
        {
          String filePath = Path.Combine(directoryPath, string.Format("{0}.cmdx", name));
          using (FileStream stream = new FileStream(filePath, FileMode.Create))
          {
            DocumentExporter exporter = new DocumentExporter(new List<CMStructure>() { structure }, ToWindowState(), null) { Version = Version };
            exporter.Export(stream);
            Saved = true;
          }
        }
        catch (Exception e)
        {
          Logger.Instance.ErrorFormat("Error saving structure: {0}", e.ToString());
        }
        structure.Visible = wasVisible;
      }
    }


    /// <summary>
    /// Chooses the inspector group by which inspector is showing, and Model wins over Rendering. If
    /// neither is showing, the empty key is looked up. A missing key returns an empty list, so the
    /// command loops below do nothing.
    /// </summary>
    List<VMInspectorPanelBase> GetVisibleInspectorViewModels()
    {
      var key = string.Empty;
      if (ModelInspectorVisible)
        key = "Model";
      else if (RenderInspectorVisible)
        key = "Rendering";
      return ViewModelsByInspectorGroup.TryGetValue(key, out var viewModels) ? viewModels: Enumerable.Empty<VMInspectorPanelBase>().ToList();
    }

    /// <summary>
    /// This command and the following ones apply a single panel action to every panel in the
    /// visible inspector group.
    /// </summary>
    void OnExpandGroupsCommand()
    {
      foreach (VMInspectorPanelBase viewModel in GetVisibleInspectorViewModels())
      {
        viewModel.IsExpanded = true;
      }
    }

    void OnCollapseGroupsCommand()
    {
      foreach (VMInspectorPanelBase viewModel in GetVisibleInspectorViewModels())
      {
        viewModel.IsExpanded = false;
      }
    }

    void OnSaveDefaultsCommand()
    {
      foreach (VMInspectorPanelBase viewModel in GetVisibleInspectorViewModels())
      {
        viewModel.SaveAsDefaultsCommand.Execute(null);
      }
    }

    void OnSyncSettingsCommand()
    {
      foreach (VMInspectorPanelBase viewModel in GetVisibleInspectorViewModels())
      {
        viewModel.ApplyToAllStructuresCommand.Execute(null);
      }
    }

    void OnLoadDefaultsCommand()
    {
      foreach (VMInspectorPanelBase viewModel in GetVisibleInspectorViewModels())
      {
        viewModel.ResetToDefaultsCommand.Execute(null);
      }
    }

    void OnResetDefaultsCommand()
    {
      foreach (VMInspectorPanelBase viewModel in GetVisibleInspectorViewModels())
      {
        viewModel.FactoryResetCommand.Execute(null);
      }
    }

    /// <summary>
    /// Does nothing without a selection. The shutter sound is read from the embedded resource once
    /// and kept in SnapshotSoundPlayer for later snapshots. The snapshot itself is a duplicate of
    /// each selected structure, inserted after its original.
    /// </summary>
    void OnTakeSnapshotCommand()
    {
      List<VMStructure> selection = SelectedStructures().ToList();
      if (!selection.Any()) return;
      if (SnapshotSoundPlayer == null)
      {
        Assembly a = VMUtils.GetExecutingAssembly();
        System.IO.StreamReader reader = new System.IO.StreamReader(a.GetManifestResourceStream("AlreDor.Resources.CMCameraShutter.wav"));
        SnapshotSoundPlayer = new System.Media.SoundPlayer(reader.BaseStream);
        SnapshotSoundPlayer.Load();
      }
      SnapshotSoundPlayer.Play();

      DuplicateStructures(selection);
    }

    void OnClearRecentFilesCommand()
    {
      // After clearing, the manager is reloaded and RecentFiles is rebuilt from its paths, with
      // each file name used as the display name.
      SmartRecentFilesManager.Clear();
      RecentFilesManager.Load();
      RecentFiles = RecentFilesManager.Files.Select(r => new VMRecentFile() { Path = r, Name = Path.GetFileName(r) }).ToList();
    }

    // MARK: Copy to Clipboard


    void OnCopyGraphicsCommand()
    {
      // Only visible structures are rendered, and nothing is copied when none are visible.
      var structures = Structures.Select(v => v.Structure).Where(s => s.Visible);
      if (structures.Count() == 0) return;

      // The scale factor is the export resolution (at least 72) divided by 96, or, when the screen
      // DPI is known, the export resolution divided by the DPI width. For example, 300 at 96 DPI
      // gives 3.125, and 300 at 144 DPI gives about 2.08.
      double dpiMultiplier = Math.Max(UserPreferences.ExportGraphicsResolution, 72.0) / 96.0;
      var dpi = WindowsUtil.GetDPI();
      if (dpi.HasValue) dpiMultiplier = UserPreferences.ExportGraphicsResolution / dpi.Value.Width;

      // Without a primary selection, the plot settings of the first visible structure are used.
      System.Drawing.Bitmap bitmap = GraphView.GraphicsEngine.ImageForExport(structures, (PrimarySelection?.Structure ?? structures.First()).PlotSpecs, dpiMultiplier, false);
      // The System.Drawing bitmap is converted because WPF's Clipboard.SetImage takes a
      // BitmapSource.
      Clipboard.SetImage(ImageUtils.BitmapToBitmapSource(bitmap));
    }


  }
}
