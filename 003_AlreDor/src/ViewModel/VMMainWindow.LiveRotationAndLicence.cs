/*
 * Links this window to an external single-crystal program over two named pipes, and also holds
 * licence checks, assembly data and the window's bindable properties. StartLiveRotationMode starts
 * a background thread that listens on an outgoing pipe and an incoming pipe, both named after
 * LiveRotationSessionId. Once both connect, matrices read from the peer are applied on the UI
 * thread to every unlocked, visible structure, and local changes reported through
 * OrientationChanged are written back. LiveSingleCrystalRotationLegacy chooses between two wire
 * formats: nine floats of absolute orientation, or a type byte followed by nine doubles. The
 * shared LiveRotationEvent stops the thread, and LiveSingleCrystalRotation blocks sending while a
 * received update is being applied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelteVan;
using AlreDor.Model;
using AlreDor.Properties;
using AlreDor.Services;
using AlreDor.Utils;
using AlreDor.View;
using AlreDor.View.Utils;
using AlreDor.ViewModel;
using CMDragDrop.Wpf;
using CMUtils;
using log4net;
using log4net.Appender;
using Microsoft.Win32;
using Prism.Ioc;

namespace AlreDor.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the bindable properties below; each setter compares the new value
        /// with its field before raising PropertyChanged.
        /// </summary>
        VMMainGraphView graphView;
        VMStructure primarySelection;
        bool showClusterPopover;
        bool showRangePopover;
        bool showRotatorPopover;
        bool showViewDirectionPopover;
        IList<VMRecentFile> recentFiles;
        bool useFastList;

        /// <summary>
        /// Identifies the live session. Its text is appended to both pipe names, and Guid.Empty
        /// means no session, which blocks every send; the thread restores it to Guid.Empty when it
        /// ends.
        /// </summary>
        public Guid LiveRotationSessionId { get; set; }
        /// <summary>
        /// Set once both pipes are connected. It is cleared while a received matrix is applied on
        /// the UI thread and when the thread finishes, and OrientationChanged sends nothing while
        /// it is false.
        /// </summary>
        public bool LiveSingleCrystalRotation { get; set; }
        /// <summary>
        /// Selects the wire format. When true, messages in both directions are nine floats (36
        /// bytes) of absolute orientation. When false, incoming messages are nine doubles (72
        /// bytes) of rotation, and outgoing ones start with a type byte.
        /// </summary>
        public bool LiveSingleCrystalRotationLegacy { get; set; }
        /// <summary>
        /// A running session is stopped first by signalling its event and joining its thread, so
        /// this method never leaves two live rotation threads. The AutoResetEvent is created before
        /// the new thread starts, because the thread waits on it from its first loop.
        /// </summary>
        public void StartLiveRotationMode()
        {
            if (LiveRotationThread != null)
            {
                LiveRotationEvent.Set();
                LiveRotationThread.Join();
                LiveRotationThread = null;
            }
            LiveRotationEvent = new AutoResetEvent(false);
            LiveRotationThread = new Thread(OnLiveRotationThread);
            LiveRotationThread.Start();
        }
        /// <summary>
        /// Signals the stop event and blocks until the thread has closed both pipes; it does
        /// nothing when no thread is running.
        /// </summary>
        public void StopLiveRotationMode()
        {
            if (LiveRotationThread != null)
            {
                LiveRotationEvent.Set();
                LiveRotationThread.Join();
                LiveRotationThread = null;
            }
        }
        /// <summary>
        /// Runs on the background thread for one session. Connections are handled strictly in
        /// order, outgoing pipe first and incoming pipe second, and connectCount tracks the phase:
        /// 0 and 1 wait for connections, 2 reads messages. Each loop waits on the pending operation
        /// and on LiveRotationEvent, and index 1 from WaitAny always means stop. The loop ends on
        /// stop, on a zero-byte read, or when a stop arrives while a UI update is pending.
        /// </summary>
        void OnLiveRotationThread()
        {
            Logger.Instance.DebugFormat("Live rotation thread {0}.", LiveRotationSessionId.ToString());
            // Sized for the larger message, nine doubles of 8 bytes each; a legacy message of nine
            // 4-byte floats fills only the first 36 bytes.
            byte[] buffer = new byte[72];
            bool done = false;
            int connectCount = 0;
            string pipeName = string.Format("SingleCrystalPipeCM{0}", LiveRotationSessionId.ToString());
            string pipeName2 = string.Format("SingleCrystalPipeSC{0}", LiveRotationSessionId.ToString());

            Logger.Instance.Debug(pipeName);

            // A named event is visible to other processes, so an existing one is opened when
            // present. It is set only after both servers have begun accepting, so a peer waiting
            // on it can connect at once.
            EventWaitHandle alive;
            if (!EventWaitHandle.TryOpenExisting("CMLiveRotationEvent", out alive))
                alive = new EventWaitHandle(false, EventResetMode.AutoReset, "CMLiveRotationEvent");

            // Asynchronous mode is needed for the BeginWaitForConnection and BeginRead calls
            // below, which supply the wait handles the loop blocks on.
            LiveRotationPipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            LiveRotationSCPipeServer = new NamedPipeServerStream(pipeName2, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            IAsyncResult result = LiveRotationPipeServer.BeginWaitForConnection(null, null);
            IAsyncResult result2 = LiveRotationSCPipeServer.BeginWaitForConnection(null, null);
            IAsyncResult resultRead = null;

            alive.Set();
            do
            {
                WaitHandle[] handles;

                // Once reading has started, only the pending read is waited on. Before that, the
                // loop waits on the connection due next, so the incoming pipe's connection is not
                // handled until the outgoing pipe has connected.
                if (resultRead != null)
                    handles = new WaitHandle[] { resultRead.AsyncWaitHandle, LiveRotationEvent };
                else
                {
                    Console.WriteLine("Waiting for connection");
                    if (connectCount == 0)
                        handles = new WaitHandle[] { result.AsyncWaitHandle, LiveRotationEvent };
                    else
                        handles = new WaitHandle[] { result2.AsyncWaitHandle, LiveRotationEvent };
                }
                
                // Blocks until the pending pipe operation completes or a stop is signalled; the
                // array order makes index 0 the pipe operation and index 1 the stop.
                int h = WaitHandle.WaitAny(handles);
                switch(h)
                {
                    case 0:
                        // Phase 0: the outgoing pipe has a client. Moving the count to 1 makes the
                        // next wait use the incoming pipe's connection handle.
                        if (connectCount == 0)
                        {
                            LiveRotationPipeServer.EndWaitForConnection(result);
                            Logger.Instance.DebugFormat("Connected {0}", connectCount);
                            connectCount++;
                        }
                        else if (connectCount == 1)
                        {
                            LiveRotationSCPipeServer.EndWaitForConnection(result2);
                            Logger.Instance.DebugFormat("Connected {0}", connectCount);
                            connectCount++;
                            // The peer gets the current absolute orientation as soon as both pipes
                            // are up, before any message is read, when a crystal is selected.
                            var crystal = CurrentCrystal;
                            if (crystal != null)
                                SendOrientationMatrix(crystal.OriMat);
                            // The first read starts only here. A non-null resultRead switches the
                            // wait to reads, and the cleanup later treats it as proof that both
                            // pipes were connected.
                            resultRead = LiveRotationSCPipeServer.BeginRead(buffer, 0, 72, null, null);
                            // Set after the initial orientation is written, so OrientationChanged
                            // sends nothing before it.
                            LiveSingleCrystalRotation = true;
                        }
                        else if (connectCount == 2)
                        {
                            // Phase 2: a read completed. EndRead returns the byte count, and zero
                            // means the peer closed its end, which ends the session.
                            int size = LiveRotationSCPipeServer.EndRead(resultRead);

                            if(size == 0)
                            {
                                Logger.Instance.Debug("Pipe closed in the other end");
                                done = true;
                                break;
                            }

                            // A legacy message must be exactly 36 bytes. A message of any other
                            // size, in either mode, is skipped, and the next read starts below.
                            if (LiveSingleCrystalRotationLegacy && size == 36)
                            {
                                try
                                {
                                    using (MemoryStream stream = new MemoryStream(buffer))
                                    {
                                        using (BinaryReader reader = new BinaryReader(stream))
                                        {
                                            // Values are read row by row, three per row, so the
                                            // float at byte offset 12 lands in [1,0]. The matrix
                                            // is applied as an absolute orientation and replaces
                                            // each structure's own.
                                            CMMatrix orientationMatrix = new CMMatrix();
                                            orientationMatrix[0, 0] = reader.ReadSingle(); orientationMatrix[0, 1] = reader.ReadSingle(); orientationMatrix[0, 2] = reader.ReadSingle();
                                            orientationMatrix[1, 0] = reader.ReadSingle(); orientationMatrix[1, 1] = reader.ReadSingle(); orientationMatrix[1, 2] = reader.ReadSingle();
                                            orientationMatrix[2, 0] = reader.ReadSingle(); orientationMatrix[2, 1] = reader.ReadSingle(); orientationMatrix[2, 2] = reader.ReadSingle();
                                            // Structures and the view may be changed only on the
                                            // UI thread. This thread waits for the update, so the
                                            // next read waits until it is done, unless the session
                                            // is stopped meanwhile.
                                            var op = Application.Current.Dispatcher.InvokeAsync(() =>
                                            {
                                                // The thread clears the flag when it ends, so an
                                                // update that runs after the session is over does
                                                // nothing. Clearing the flag during the update keeps
                                                // OrientationChanged from sending anything back
                                                // while structures are rotated.
                                                if (!LiveSingleCrystalRotation) return;
                                                LiveSingleCrystalRotation = false;
                                                foreach (var _structure in GetStructures())
                                                {
                                                    // Locked or hidden structures keep their
                                                    // orientation.
                                                    if (_structure.IsLocked || !_structure.Visible) continue;
                                                    _structure.ApplyOrientationMatrix(orientationMatrix);
                                                    _structure.ReplotAndUpdatePreview();
                                                }
                                                // One redraw after all structures are updated, not
                                                // one per structure.
                                                GraphView.Draw(false);
                                                LiveSingleCrystalRotation = true;
                                            });
                                            // If StopLiveRotationMode is called on the UI thread,
                                            // that thread is blocked in Join and could never run
                                            // the queued update. Waiting only on the task would
                                            // then deadlock, so the stop event is waited on too.
                                            if (WaitHandle.WaitAny(new WaitHandle[] { ((IAsyncResult)op.Task).AsyncWaitHandle, LiveRotationEvent }) == 1)
                                            {
                                                // break leaves only the switch. done ends the loop
                                                // and skips starting another read.
                                                done = true;
                                                break;
                                            }
                                            // Wait rethrows any exception from the update, wrapped
                                            // in an AggregateException, so it reaches the catch
                                            // below and is logged like a malformed message.
                                            op.Task.Wait();
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    Logger.Instance.WarnFormat("Wrong format message received from SingleCrystal");
                                }
                            }
                            else if (!LiveSingleCrystalRotationLegacy && size == 72)
                            {
                                // In the current format the 72-byte message is a rotation to
                                // apply, not an orientation.
                                try
                                {
                                    using (MemoryStream stream = new MemoryStream(buffer))
                                    {
                                        using (BinaryReader reader = new BinaryReader(stream))
                                        {
                                            CMMatrix matrix = new CMMatrix();
                                            matrix[0, 0] = reader.ReadDouble(); matrix[0, 1] = reader.ReadDouble(); matrix[0, 2] = reader.ReadDouble();
                                            matrix[1, 0] = reader.ReadDouble(); matrix[1, 1] = reader.ReadDouble(); matrix[1, 2] = reader.ReadDouble();
                                            matrix[2, 0] = reader.ReadDouble(); matrix[2, 1] = reader.ReadDouble(); matrix[2, 2] = reader.ReadDouble();
                                            var op = Application.Current.Dispatcher.InvokeAsync(() =>
                                            {
                                                // Same guard and flag handling as in the legacy
                                                // branch above.
                                                if (!LiveSingleCrystalRotation) return;
                                                LiveSingleCrystalRotation = false;
                                                foreach (var _structure in GetStructures())
                                                {
                                                    if (_structure.IsLocked || !_structure.Visible) continue;
                                                    CMMatrix oriMat = _structure.OriMat;
                                                    // The received rotation left-multiplies each
                                                    // structure's current orientation, so every
                                                    // structure turns by the same rotation from where it
                                                    // is. An identity rotation leaves each orientation
                                                    // unchanged.
                                                    CMMatrix newMatrix = CMMatrixMath.MultiplyMatrix(matrix, oriMat);
                                                    _structure.ApplyOrientationMatrix(newMatrix);
                                                    _structure.ReplotAndUpdatePreview();
                                                }
                                                GraphView.Draw(false);
                                                LiveSingleCrystalRotation = true;
                                            });
                                            if (WaitHandle.WaitAny(new WaitHandle[] { ((IAsyncResult)op.Task).AsyncWaitHandle, LiveRotationEvent }) == 1)
                                            {
                                                done = true;
                                                break;
                                            }
                                            op.Task.Wait();
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    Logger.Instance.WarnFormat("Wrong format message received from SingleCrystal");
                                }
                            }

                            // A new read starts after every message, including ones of unexpected
                            // size or that failed to parse, so the session keeps listening. It
                            // reuses the buffer, whose previous contents have already been parsed.
                            resultRead = LiveRotationSCPipeServer.BeginRead(buffer, 0, 72, null, null);
                        }
                        break;
                    // LiveRotationEvent was signalled by StartLiveRotationMode or
                    // StopLiveRotationMode.
                    case 1:
                        done = true;
                        break;
                }
            } while (!done);

            // A non-null pending read means both clients connected, so both pipes are disconnected
            // before they are closed; otherwise they are only closed.
            if (resultRead != null)
            {
                LiveRotationPipeServer.Disconnect();
                LiveRotationSCPipeServer.Disconnect();
            }
            LiveRotationPipeServer.Close();
            LiveRotationSCPipeServer.Close();
            LiveRotationPipeServer = null;
            LiveRotationSCPipeServer = null;
            // BeginInvoke does not wait, so this thread can finish even while the UI thread is
            // blocked in Join. The id is cleared and the header refreshed on the UI thread once it
            // is free.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { LiveRotationSessionId = Guid.Empty; UpdateLiveRotationHeader(); }));
            // Cleared here as well, so OrientationChanged stops sending at once instead of waiting
            // for the queued reset.
            LiveSingleCrystalRotation = false;
            Logger.Instance.Debug("Finishing live rotation thread");
        }
        /// <summary>
        /// Completion callback for writes on the outgoing pipe. The field is checked because the
        /// thread sets it to null at shutdown while a write may still be finishing. Errors from
        /// EndWrite or Flush, such as a broken pipe, are logged rather than thrown on the callback
        /// thread.
        /// </summary>
        void OnPipeServerWrite(IAsyncResult ar)
        {
            try
            {
                if (LiveRotationPipeServer != null)
                {
                    LiveRotationPipeServer.EndWrite(ar);
                    LiveRotationPipeServer.Flush();
                }
            }
            catch(Exception e)
            {
                Logger.Instance.WarnFormat("Error sending matrix to SingleCrystal: {0}", e.ToString());
            }
        }
        /// <summary>
        /// Receives a crystal whose orientation changed, together with the rotation applied to it.
        /// In the current format only the first visible crystal's rotation is sent, so several
        /// visible crystals produce one message. In the legacy format the absolute orientation is
        /// sent only when exactly one crystal is visible; with two or more, nothing is sent.
        /// </summary>
        public void OrientationChanged(CMCrystal crystal, CMMatrix rotMat)
        {
            if (LiveSingleCrystalRotation)
            {
                if (LiveRotationPipeServer != null && LiveRotationPipeServer.IsConnected && LiveRotationSessionId != Guid.Empty)
                {
                    // count holds the visible crystals, not a number. It is built once so that
                    // Count and First look at the same list.
                    var count = VMUtils.VisibleCrystals(GetStructures()).ToList();
                    if (!LiveSingleCrystalRotationLegacy && count.Count > 0 && crystal == count.First())
                    {
                        SendRotationMatrix(rotMat);
                    }
                    if (count.Count == 1 && LiveSingleCrystalRotationLegacy)
                        NotifyLiveRotation(crystal.OriMat);
                }
            }
        }
        /// <summary>
        /// Type byte 1 marks a relative rotation.
        /// </summary>
        void SendRotationMatrix(CMMatrix rotMat)
        {
            SendSingleCrystalMatrix(rotMat, 1);
        }
        /// <summary>
        /// Called once both pipes connect. The legacy format sends nine floats of absolute
        /// orientation; otherwise type byte 0 marks an absolute orientation.
        /// </summary>
        void SendOrientationMatrix(CMMatrix oriMat)
        {
            if(LiveSingleCrystalRotationLegacy)
                NotifyLiveRotation(oriMat);
            else
                SendSingleCrystalMatrix(oriMat, 0);
        }
        /// <summary>
        /// Builds a 73-byte message for the outgoing pipe: the type byte, then nine doubles row by
        /// row, in BinaryWriter's little-endian layout. The write is asynchronous and completes in
        /// OnPipeServerWrite, and a failure to start it is logged. Unlike NotifyLiveRotation, this
        /// method makes no connection check, so an unconnected pipe only shows up as a logged
        /// exception.
        /// </summary>
        void SendSingleCrystalMatrix(CMMatrix matrix, byte type)
        {
            try
            {
                byte[] buffer = null;

                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        writer.Write(type);
                        writer.Write(matrix[0, 0]); writer.Write(matrix[0, 1]); writer.Write(matrix[0, 2]);
                        writer.Write(matrix[1, 0]); writer.Write(matrix[1, 1]); writer.Write(matrix[1, 2]);
                        writer.Write(matrix[2, 0]); writer.Write(matrix[2, 1]); writer.Write(matrix[2, 2]);
                    }
                    // ToArray is called after the writer has been disposed, which flushes it.
                    // Disposing the writer also closes the MemoryStream, but ToArray still works
                    // on a closed MemoryStream.
                    buffer = stream.ToArray();
                }
                LiveRotationPipeServer.BeginWrite(buffer, 0, buffer.Length, OnPipeServerWrite, null);
                Logger.Instance.DebugFormat("Sent Matrix {0}", matrix.ToString());
            }
            catch (Exception e)
            {
                Logger.Instance.WarnFormat("Error sending matrix {1} to SingleCrystal: {0}", e.ToString(), type);
            }
        }
        /// <summary>
        /// Legacy format: nine floats (36 bytes) row by row with no type byte. Each double is
        /// narrowed to float, so precision beyond float is lost. It sends only over a connected
        /// pipe during an active session.
        /// </summary>
        void NotifyLiveRotation(CMMatrix matrix)
        {
            if (LiveRotationPipeServer != null && LiveRotationPipeServer.IsConnected && LiveRotationSessionId != Guid.Empty)
            {
                try
                {
                    byte[] buffer = null;

                    using (MemoryStream stream = new MemoryStream())
                    {
                        using (BinaryWriter writer = new BinaryWriter(stream))
                        {
                            writer.Write((float)matrix[0, 0]); writer.Write((float)matrix[0, 1]); writer.Write((float)matrix[0, 2]);
                            writer.Write((float)matrix[1, 0]); writer.Write((float)matrix[1, 1]); writer.Write((float)matrix[1, 2]);
                            writer.Write((float)matrix[2, 0]); writer.Write((float)matrix[2, 1]); writer.Write((float)matrix[2, 2]);
                        }
                        buffer = stream.ToArray();
                    }
                    LiveRotationPipeServer.BeginWrite(buffer, 0, buffer.Length, OnPipeServerWrite, null);
                }
                catch(Exception e)
                {
                    Logger.Instance.WarnFormat("Error sending orientation matrix to SingleCrystal: {0}", e.ToString());
                }
            }
        }
        /// <summary>
        /// Both values come from AppData; Version is the value that licence acceptance and licence
        /// data record.
        /// </summary>
        string Version => AppData.Version;
        int MajorVersion => AppData.MajorVersion;
        /// <summary>
        /// Reads the product Guid from the executing assembly's GuidAttribute. Indexing [0] throws
        /// when the assembly carries no such attribute.
        /// </summary>
        void LoadAssemblyData()
        {
            // Guid attribute from assembly
            var assembly = VMUtils.GetExecutingAssembly();
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location);
            System.Runtime.InteropServices.GuidAttribute guidAttr = (GuidAttribute)(assembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute),
                true)[0]);
            ProductGuid = new Guid(guidAttr.Value);
        }
        /// <summary>
        /// Records the current version as the last accepted one and saves the preferences.
        /// </summary>
        void OnAcceptLicensingCommand()
        {
            Preferences.LastProgramVersion = Version;
            Preferences.Save(false, true);
        }
        /// <summary>
        /// Declining clears the stored licence fields except the version and resets preferences; in
        /// demo mode nothing changes.
        /// </summary>
        void OnDeclineLicensingCommand()
        {
            if (!IsDemoVersion)
            {
                Preferences.SaveLicenceData(null, null, null, Version);
                Preferences.Reset(true);
            }
        }
        /// <summary>
        /// Runs only outside demo mode. After VerifyLicense, IsDemoVersion is read again, and if it
        /// now reports demo mode the licence data is cleared and the demo screen shown. Otherwise,
        /// a serial number of -1 or an empty licence name runs the updater with the "restore"
        /// request and then shuts the application down with exit code -100.
        /// </summary>
        public void CheckForStructurePreviews()
        {
            if (!IsDemoVersion)
            {
                var license = AppData.VerifyLicense(false);

                if (IsDemoVersion)
                {
                    Preferences.SaveLicenceData(null, null, null, Version);
                    // Invoke runs the call on the UI thread and blocks until it returns, so this
                    // branch works when reached from another thread.
                    Application.Current.Dispatcher.Invoke(() => VMUtils.ShowDemo());
                }
                else
                {
                    if (license.SerialNumber == -1 || string.IsNullOrEmpty(Preferences.LicenceName))
                    {
                        var updater = new CMUpdater()
                        {
                            Preferences = Preferences,
                            Product = AppData.ProductName,
                            SerialNumber = license.SerialNumber.ToString(),
                            Version = Version
                        };

                        updater.GetUpdates("restore");

                        Application.Current.Shutdown(-100);
                    }
                }
            }
        }
        /// <summary>
        /// Reports the error, then ends the process with Environment.Exit, which skips the normal
        /// WPF shutdown sequence.
        /// </summary>
        void NetCheck_NetEvent(object sender, NetEventArgs e)
        {
            // If this happens, the app should be closed immediately
            Logger.Instance.ErrorFormat("Application will now be closed as a Net error has been detected; {0}:{1}", e.Message, e.Details);
            DisplayMessage.ShowAlert(e.Message, e.Details);
            Environment.Exit(-1);
        }
        /// <summary>
        /// Any result other than true counts as a decline. Acceptance or decline is recorded only
        /// when canCancel is true; otherwise the agreement is just shown.
        /// </summary>
        void ShowLicenceAgreement(bool canCancel = false)
        {
            var result = ContainerLocator.Container.Resolve<AlreDor.Services.INavigationService>().ShowLicenceAgreement();

            if (result == true)
            {
                if(canCancel)
                    OnAcceptLicensingCommand();
            }
            else
            {
                if (canCancel)
                    OnDeclineLicensingCommand();
            }
        }
        void ShowDemo()
        {
            // The design-mode check keeps the designer from opening the demo screen; a new
            // DependencyObject serves only as the target of the query.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                NavigationService.ShowDemo();
            }
        }
        /// <summary>
        /// Replacing the preferences also notifies UserPreferences, which is read through them;
        /// that notification is raised first.
        /// </summary>
        public Preferences<CMPreferences> Preferences
        {
            get => preferences;
            private set
            {
                if (object.Equals(Preferences, value)) return;
                preferences = value;
                OnPropertyChanged(nameof(UserPreferences));
                OnPropertyChanged(nameof(Preferences));
            }
        }
        /// <summary>
        /// Has no field of its own and is read through Preferences each time, so it throws while
        /// Preferences is null.
        /// </summary>
        public CMPreferences UserPreferences => Preferences.UserPreferences;
        public ObservableCollection<VMStructure> Structures
        {
            get => structures;
            private set
            {
                if (object.Equals(Structures, value)) return;
                structures = value;
                OnPropertyChanged(nameof(Structures));
            }
        }
        /// <summary>
        /// Publicly settable, unlike most properties here. Received live rotation updates call Draw
        /// on it, so a null value makes each such update fail and be logged.
        /// </summary>
        public VMMainGraphView GraphView
        {
            get => graphView;
            set
            {
                if (object.Equals(graphView, value)) return;
                graphView = value;
                OnPropertyChanged(nameof(GraphView));
            }
        }
        /// <summary>
        /// The dependent CurrentStructure and CurrentCrystal are notified first, then
        /// OnPrimarySelectionChanged runs, and PrimarySelection itself is announced last, so
        /// handlers of that notification see the hook's effects.
        /// </summary>
        public VMStructure PrimarySelection
        {
            get => primarySelection;
            set
            {
                if (object.Equals(primarySelection, value)) return;
                primarySelection = value;
                OnPropertyChanged(nameof(CurrentStructure));
                OnPropertyChanged(nameof(CurrentCrystal));
                OnPrimarySelectionChanged();
                OnPropertyChanged(nameof(PrimarySelection));
            }
        }
        public CMToolbar Toolbar
        {
            get => toolbar;
            private set
            {
                if (object.Equals(toolbar, value)) return;
                toolbar = value;
                OnPropertyChanged(nameof(Toolbar));
            }
        }
        /// <summary>
        /// The popover flags compare plain bools, and each change raises its own notification,
        /// which a bound view can use to open or close the popover.
        /// </summary>
        public bool ShowClusterPopover
        {
            get => showClusterPopover;
            private set
            {
                if (showClusterPopover == value) return;
                showClusterPopover = value;
                OnPropertyChanged(nameof(ShowClusterPopover));
            }
        }
        public bool ShowRangePopover
        {
            get => showRangePopover;
            private set
            {
                if (showRangePopover == value) return;
                showRangePopover = value;
                OnPropertyChanged(nameof(ShowRangePopover));
            }
        }
        public bool ShowRotatorPopover
        {
            get => showRotatorPopover;
            private set
            {
                if (showRotatorPopover == value) return;
                showRotatorPopover = value;
                OnPropertyChanged(nameof(ShowRotatorPopover));
            }
        }
        public bool ShowViewDirectionPopover
        {
            get => showViewDirectionPopover;
            private set
            {
                if (showViewDirectionPopover == value) return;
                showViewDirectionPopover = value;
                OnPropertyChanged(nameof(ShowViewDirectionPopover));
            }
        }
        /// <summary>
        /// Looks first in the repository of the shared Logger, then in the repository of every
        /// logger that LogManager reports, and returns the first WindowLoggerAppender found, or
        /// null. The search is repeated on every read.
        /// </summary>
        public WindowLoggerAppender Appender
        {
            get
            {
                foreach (IAppender appender in Logger.Instance.Logger.Repository.GetAppenders())
                {
                    if (appender is WindowLoggerAppender)
                        return appender as WindowLoggerAppender;
                }
                foreach (ILog log in LogManager.GetCurrentLoggers())
                {
                    foreach (IAppender appender in log.Logger.Repository.GetAppenders())
                    {
                        if (appender is WindowLoggerAppender)
                            return appender as WindowLoggerAppender;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Only replacing the list raises a notification; changes made inside the same list raise
        /// nothing here.
        /// </summary>
        public IList<VMRecentFile> RecentFiles
        {
            get => recentFiles;
            private set
            {
                if (object.Equals(RecentFiles, value)) return;
                recentFiles = value;
                OnPropertyChanged(nameof(RecentFiles));
            }
        }
        public bool UseFastList
        {
            get => useFastList;
            private set
            {
                if (useFastList == value) return;
                useFastList = value;
                OnPropertyChanged(nameof(UseFastList));
            }
        }
        /// <summary>
        /// The command properties share one pattern: a private setter, a comparison through
        /// object.Equals, which for ICommand instances is reference equality unless a type
        /// overrides it, and a notification only when the instance changes.
        /// </summary>
        public ICommand OpenEmptyWindowCommand
        {
            get => openEmptyWindowCommand;
            private set
            {
                if (object.Equals(openEmptyWindowCommand, value)) return;
                openEmptyWindowCommand = value;
                OnPropertyChanged(nameof(OpenEmptyWindowCommand));
            }
        }
        public ICommand NewWindowWithStructureCommand
        {
            get => newWindowWithStructureCommand;
            private set
            {
                if (object.Equals(newWindowWithStructureCommand, value)) return;
                newWindowWithStructureCommand = value;
                OnPropertyChanged(nameof(NewWindowWithStructureCommand));
            }
        }
        public ICommand OpenFileCommand
        {
            get => openFileCommand;
            private set
            {
                if (object.Equals(openFileCommand, value)) return;
                openFileCommand = value;
                OnPropertyChanged(nameof(OpenFileCommand));
            }
        }
        public ICommand LoadFileNewWindowCommand
        {
            get => loadFileNewWindowCommand;
            private set
            {
                if (object.Equals(loadFileNewWindowCommand, value)) return;
                loadFileNewWindowCommand = value;
                OnPropertyChanged(nameof(LoadFileNewWindowCommand));
            }
        }
        public ICommand LoadFileCommand
        {
            get => loadFileCommand;
            private set
            {
                if (object.Equals(loadFileCommand, value)) return;
                loadFileCommand = value;
                OnPropertyChanged(nameof(LoadFileCommand));
            }
        }
        public ICommand ClearRecentFilesCommand
        {
            get => clearRecentFilesCommand;
            private set
            {
                if (object.Equals(clearRecentFilesCommand, value)) return;
                clearRecentFilesCommand = value;
                OnPropertyChanged(nameof(ClearRecentFilesCommand));
            }
        }
        public ICommand TakeSnapshotCommand
        {
            get => takeSnapshotCommand;
            private set
            {
                if (object.Equals(takeSnapshotCommand, value)) return;
                takeSnapshotCommand = value;
                OnPropertyChanged(nameof(TakeSnapshotCommand));
            }
        }
        /// <summary>
        /// Header strings are compared ordinally, so a change of letter case alone still raises a
        /// notification.
        /// </summary>
        public string TakeSnapshotCommandHeader
        {
            get => takeSnapshotCommandHeader;
            private set
            {
                if (string.Equals(takeSnapshotCommandHeader, value, StringComparison.Ordinal)) return;
                takeSnapshotCommandHeader = value;
                OnPropertyChanged(nameof(TakeSnapshotCommandHeader));
            }
        }
        public ICommand SaveCommand
        {
            get => saveCommand;
            private set
            {
                if (object.Equals(saveCommand, value)) return;
                saveCommand = value;
                OnPropertyChanged(nameof(SaveCommand));
            }
        }
        public ICommand SaveAsCommand
        {
            get => saveAsCommand;
            private set
            {
                if (object.Equals(saveAsCommand, value)) return;
                saveAsCommand = value;
                OnPropertyChanged(nameof(SaveAsCommand));
            }
        }
        public string SaveCommandHeader
        {
            get => saveCommandHeader;
            private set
            {
                if (string.Equals(saveCommandHeader, value, StringComparison.Ordinal)) return;
                saveCommandHeader = value;
                OnPropertyChanged(nameof(SaveCommandHeader));
            }
        }
        public ICommand EditStructureCommand
        {
            get => editStructureCommand;
            private set
            {
                if (object.Equals(editStructureCommand, value)) return;
                editStructureCommand = value;
                OnPropertyChanged(nameof(EditStructureCommand));
            }
        }
        public ICommand NewCrystalCommand
        {
            get => newCrystalCommand;
            private set
            {
                if (object.Equals(newCrystalCommand, value)) return;
                newCrystalCommand = value;
                OnPropertyChanged(nameof(NewCrystalCommand));
            }
        }
        public ICommand NewMoleculeCommand
        {
            get => newMoleculeCommand;
            private set
            {
                if (object.Equals(newMoleculeCommand, value)) return;
                newMoleculeCommand = value;
                OnPropertyChanged(nameof(NewMoleculeCommand));
            }
        }
        public ICommand NewEmptyMoleculeCommand
        {
            get => newEmptyMoleculeCommand;
            private set
            {
                if (object.Equals(newEmptyMoleculeCommand, value)) return;
                newEmptyMoleculeCommand = value;
                OnPropertyChanged(nameof(NewEmptyMoleculeCommand));
            }
        }
        public ICommand ShowSymmetryExplorerCommand
        {
            get => showSymmetryExplorerCommand;
            private set
            {
                if (object.Equals(showSymmetryExplorerCommand, value)) return;
                showSymmetryExplorerCommand = value;
                OnPropertyChanged(nameof(ShowSymmetryExplorerCommand));
            }
        }
        public ICommand ShowRelaxationEnergyGraphCommand
        {
            get => showRelaxationEnergyGraphCommand;
            private set
            {
                if (object.Equals(showRelaxationEnergyGraphCommand, value)) return;
                showRelaxationEnergyGraphCommand = value;
                OnPropertyChanged(nameof(ShowRelaxationEnergyGraphCommand));
            }
        }
        public ICommand SidebarCommand
        {
            get => sidebarCommand;
            private set
            {
                if (object.Equals(sidebarCommand, value)) return;
                sidebarCommand = value;
                OnPropertyChanged(nameof(SidebarCommand));
            }
        }
        public ICommand InspectorCommand
        {
            get => inspectorCommand;
            private set
            {
                if (object.Equals(inspectorCommand, value)) return;
                inspectorCommand = value;
                OnPropertyChanged(nameof(InspectorCommand));
            }
        }
        public ICommand LogCommand
        {
            get => logCommand;
            private set
            {
                if (object.Equals(logCommand, value)) return;
                logCommand = value;
                OnPropertyChanged(nameof(LogCommand));
            }
        }
        public ICommand LayoutCommand
        {
            get => layoutCommand;
            private set
            {
                if (object.Equals(layoutCommand, value)) return;
                layoutCommand = value;
                OnPropertyChanged(nameof(LayoutCommand));
            }
        }
        public ICommand UtilitiesCommand
        {
            get => utilitiesCommand;
            private set
            {
                if (object.Equals(utilitiesCommand, value)) return;
                utilitiesCommand = value;
                OnPropertyChanged(nameof(UtilitiesCommand));
            }
        }
        public ICommand UtilitiesToolbarCommand
        {
            get => utilitiesToolbarCommand;
            private set
            {
                if (object.Equals(utilitiesToolbarCommand, value)) return;
                utilitiesToolbarCommand = value;
                OnPropertyChanged(nameof(UtilitiesToolbarCommand));
            }
        }
        public ICommand StructuresLibraryCommand
        {
            get => structuresLibraryCommand;
            private set
            {
                if (object.Equals(structuresLibraryCommand, value)) return;
                structuresLibraryCommand = value;
                OnPropertyChanged(nameof(StructuresLibraryCommand));
            }
        }
        /// <summary>
        /// Last of the command properties; like the others it is set privately, so bindings learn
        /// of a new command only through its notification.
        /// </summary>
        public ICommand GalleryCommand
        {
            get => galleryCommand;
            private set
            {
                if (object.Equals(galleryCommand, value)) return;
                galleryCommand = value;
                OnPropertyChanged(nameof(GalleryCommand));
            }
        }
    }
}
