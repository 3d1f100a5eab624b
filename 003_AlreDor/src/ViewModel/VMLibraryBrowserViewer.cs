/*
 * Drives a viewer that steps through a sequence of library elements, loading each file's
 * structures into a graph view together with its notes, legend and animation settings. The
 * navigation commands move cyclically through the element sequence and call
 * LoadLibraryBrowserElement. That method clears the view, imports the file and, after a short
 * delay on the UI dispatcher, starts either animation or auto rotation. Presentation mode runs a
 * thread timer that moves forward every AnimationTimePerFile seconds, and it caps each structure's
 * animation time so one full loop fits into that slot. The menu header strings follow the graph
 * view state and are raised through PropertyChanged for binding.
 */
using AutoMapper;
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using VelriRia;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Timer = System.Timers.Timer;

namespace AlreDor.ViewModel
{
	/// <summary>
	/// Each load, navigation step and timer callback ends up on the UI dispatcher, because it
	/// touches the graph view and bound properties.
	/// </summary>
	public class VMLibraryBrowserViewer : INotifyPropertyChanged
	{
		#region Properties
		public VMGraphView GraphView
		{
			get => _graphView;
			private set
			{
				if (Equals(_graphView, value)) return;
				_graphView = value;
				OnPropertyChanged(nameof(GraphView));
			}
		}

		public bool InfoVisible
		{
			get => _infoVisible;
			set
			{
				if (_infoVisible == value) return;
				_infoVisible = value;
				// NotesCommandHeader is raised as well, since that header is computed from this
				// flag and has no setter of its own.
				OnPropertyChanged(nameof(NotesCommandHeader));
				OnPropertyChanged(nameof(InfoVisible));
            }
		}

		public string Notes
		{
			get => _notes;
			set
			{
				if (String.Equals(_notes, value, StringComparison.Ordinal)) return;
				_notes = value;
				OnPropertyChanged(nameof(Notes));
			}
		}

		public bool UseAutoRotation
		{
			get => _useAutoRotation;
			set
			{
				if (_useAutoRotation == value) return;
				_useAutoRotation = value;
				OnPropertyChanged(nameof(UseAutoRotation));
			}
		}

		public ICommand GoBackCommand
		{
			get => _goBackCommand;
			private set
			{
				if (Equals(_goBackCommand, value)) return;
				_goBackCommand = value;
				OnPropertyChanged(nameof(GoBackCommand));
			}
		}

		public ICommand GoForwardCommand
		{
			get => _goForwardCommand;
			private set
			{
				if (Equals(_goForwardCommand, value)) return;
				_goForwardCommand = value;
				OnPropertyChanged(nameof(GoForwardCommand));
			}
		}


		public double AnimationTimePerFile
		{
			get => _animationTimePerFile;
			set
			{
				if (_animationTimePerFile == value) return;
				_animationTimePerFile = value;
				OnPropertyChanged(nameof(AnimationTimePerFile));
			}
		}

		public ICommand AutoScaleCommand
		{
			get => _autoScaleCommand;
			private set
			{
				if (Equals(_autoScaleCommand, value)) return;
				_autoScaleCommand = value;
				OnPropertyChanged(nameof(AutoScaleCommand));
			}
		}

		public ICommand AutoRotationCommand
		{
			get => _autoRotationCommand;
			private set
			{
				if (Equals(_autoRotationCommand, value)) return;
				_autoRotationCommand = value;
				OnPropertyChanged(nameof(AutoRotationCommand));
			}
		}

		public ICommand AtomLabelsCommand
		{
			get => _atomLabelsCommand;
			private set
			{
				if (Equals(_atomLabelsCommand, value)) return;
				_atomLabelsCommand = value;
				OnPropertyChanged(nameof(AtomLabelsCommand));
			}
		}

		public ICommand NotesCommand
		{
			get => _notesCommand;
			private set
			{
				if (Equals(_notesCommand, value)) return;
				_notesCommand = value;
				OnPropertyChanged(nameof(NotesCommand));
			}
		}

		public ICommand PresentationCommand
		{
			get => _presentationCommand;
			private set
			{
				if (Equals(_presentationCommand, value)) return;
				_presentationCommand = value;
				OnPropertyChanged(nameof(PresentationCommand));
			}
		}


		/// <summary>
		/// Computed on every read, so the constructor default of true gives "Hide Notes".
		/// </summary>
		public string NotesCommandHeader => InfoVisible ? "Hide Notes" : "Show Notes";

		public string AutoRotationCommandHeader
		{
			get => _autoRotationCommandHeader;
			private set
			{
				if (String.Equals(_autoRotationCommandHeader, value, StringComparison.Ordinal)) return;
				_autoRotationCommandHeader = value;
				OnPropertyChanged(nameof(AutoRotationCommandHeader));
			}
		}

		public string AtomLabelsCommandHeader
		{
			get => _atomLabelsCommandHeader;
			private set
			{
				if (String.Equals(_atomLabelsCommandHeader, value, StringComparison.Ordinal)) return;
				_atomLabelsCommandHeader = value;
				OnPropertyChanged(nameof(AtomLabelsCommandHeader));
			}
		}

		public string PresentationCommandHeader
		{
			get => _presentationCommandHeader;
			private set
			{
				if (String.Equals(_presentationCommandHeader, value, StringComparison.Ordinal)) return;
				_presentationCommandHeader = value;
				OnPropertyChanged(nameof(PresentationCommandHeader));
			}
		}

		public VMLibraryBrowserElement ViewerLibraryBrowserObject
		{
			get => _viewerLibraryBrowserObject;
			private set
			{
				if (Equals(_viewerLibraryBrowserObject, value)) return;
				_viewerLibraryBrowserObject = value;
				OnPropertyChanged(nameof(ViewerLibraryBrowserObject));
			}
		}

		public bool LoadingTextVisible
		{
			get => _loadingTextVisible;
			private set
			{
				if (_loadingTextVisible == value) return;
				_loadingTextVisible = value;
                OnPropertyChanged(nameof(LoadingTextVisible));
            }
		}
		#endregion


		#region Fields
		/// <summary>
		/// The navigation sequence set by SetElements. Each step copies it with ToList and finds
		/// the current element by IndexOf.
		/// </summary>
		private IEnumerable<VMLibraryBrowserElement> Elements;
		/// <summary>
		/// Holds the structures from the last successful import.
		/// StartPresentationAnimationOrRotation and the atom label methods read it, so they expect
		/// a load to have set it.
		/// </summary>
		private IList<CMStructure> ViewerStructures;
		private VMLegend Legend;
		/// <summary>
		/// Non-null exactly while presentation mode runs; IsPresentationRunning and the
		/// presentation header depend on this.
		/// </summary>
		private System.Threading.Timer PresentationTimer;
		private CMFont NotesFont = new CMFont("Segoe UI")
		{
			Size = 13.0,
			Color = Colors.Black
		};

		private Timer LoadingTimer;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private VMGraphView _graphView;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _infoVisible;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _notes;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _useAutoRotation;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ICommand _goBackCommand;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ICommand _goForwardCommand;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private double _animationTimePerFile;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ICommand _autoScaleCommand;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ICommand _autoRotationCommand;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ICommand _atomLabelsCommand;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ICommand _notesCommand;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ICommand _presentationCommand;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _autoRotationCommandHeader;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _atomLabelsCommandHeader;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _presentationCommandHeader;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private VMLibraryBrowserElement _viewerLibraryBrowserObject;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _loadingTextVisible;

		[NonSerialized]
		private PropertyChangedEventHandler _propertyChanged;
		#endregion


		#region Constructors
		/// <summary>
		/// The graph view is created first and the legend is attached to it, because every later
		/// load rebuilds that same legend in place. Defaults are auto rotation on, six seconds per
		/// file and notes shown.
		/// </summary>
		public VMLibraryBrowserViewer()
		{
			GraphView = new VMGraphView();
			Legend = new VMLegend();
			GraphView.SetLegend(Legend);
			
			// Set default values
			ViewerLibraryBrowserObject = null;
			ViewerStructures = null;
			UseAutoRotation = true;
			AnimationTimePerFile = 6.0; // sec
			InfoVisible = true;
			LoadingTextVisible = false;


			// Set up commands
			GoBackCommand = new DelegateCommand(OnGoBackCommand);
			GoForwardCommand = new DelegateCommand(OnGoForwardCommand);
			AutoScaleCommand = new DelegateCommand(OnAutoScaleCommand);
			AutoRotationCommand = new DelegateCommand(OnAutoRotationCommand);
			AtomLabelsCommand = new DelegateCommand(OnAtomLabelsCommand);
			NotesCommand = new DelegateCommand(OnNotesCommand);
			PresentationCommand = new DelegateCommand(OnPresentationCommand);
		}
		#endregion



		#region Public methods
		/// <summary>
		/// Replaces the navigation sequence and clears the current element, so the next Go Back or
		/// Go Forward loads the last element of the new sequence.
		/// </summary>
		public void SetElements(IEnumerable<VMLibraryBrowserElement> elements)
		{
			Elements = elements;
			ViewerLibraryBrowserObject = null;
		}

		/// <summary>
		/// Running animation and rotation are stopped and the view is cleared before the file is
		/// touched, so the previous element never stays on screen. If the import fails or the file
		/// has no structures, the method returns early and leaves notes, legend and presentation
		/// state as they were.
		/// </summary>
		public void LoadLibraryBrowserElement(VMLibraryBrowserElement element)
		{
			if (GraphView.IsAnimating)
				GraphView.StopAnimation();

			if (GraphView.IsAutoRotating)
				GraphView.StopAutoRotation();

			GraphView.ClearStructures();
			GraphView.ClearScreen();

			var thePath = element.Path;
			ViewerLibraryBrowserObject = element;
			// A missing file or a failed import leaves the view cleared with this element recorded
			// as current. Navigation then moves on from this file.
			if (!File.Exists(thePath))
				return;

			var success = false;
			// GetFileImporter can return null for a path it cannot handle; success then stays
			// false and the method returns.
			var fileImporter = Files.FileImporter.GetFileImporter(thePath, false, true);

			if (fileImporter != null)
			{
				fileImporter.HideErrors = true;
                // The file is opened read-only with FileShare.Read so other readers can keep it
                // open, and the stream is closed as soon as Import returns.
                using (var fileStream = new FileStream(thePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The import name is the file name without its extension, e.g. a path ending
                    // in sample.cif gives sample.
                    success = fileImporter.Import(fileStream, Path.GetFileNameWithoutExtension(thePath));
                }
			}

			if (!success)
				return;

			// Show data
			ViewerLibraryBrowserObject = element;
			ViewerStructures = fileImporter.Structures;
			if (ViewerStructures == null || !ViewerStructures.Any())
				return;

			// The notes come from the importer's primary selection structure, not from the first
			// structure in the list.
			var primarySelection = fileImporter.StructureWithPrimarySelection;
			Notes = primarySelection.Notes;

			GraphView.SetStructures(ViewerStructures);
			GraphView.PrimarySelection = primarySelection;
			// This is called after SetStructures so the header reads the visible structures of the
			// new file.
			UpdateAtomLabelsCommandHeader();

			var windowState = fileImporter.WindowState;
			// Without a stored window state, the graph view keeps the animation settings of the
			// file loaded before.
			if (windowState != null)
			{
				GraphView.AnimationAutoRotate = windowState.AnimationAutoRotate;
				GraphView.AnimationSyncScale = windowState.AnimationSyncScale;
				GraphView.AnimationSyncRotation = windowState.AnimationSyncRotation;
				GraphView.AnimationLoopBackAndForth = windowState.AnimationLoopBackAndForth;
				GraphView.AnimationTimerPerStructure = windowState.AnimationTimePerStructure;
			}

			// The window state in the file might set the loop time for animation
			if (IsPresentationRunning())
			{
				// Caps the per-structure time so that one pass through all structures fits into
				// the file's slot. With 6.0 seconds and 4 structures, 6.0 * 1000 / 4 = 1500, so a
				// stored value of 2000 is lowered to 1500. Outside presentation mode the stored
				// value is kept.
				var maxLoopTime = AnimationTimePerFile * 1000.0 * 1.0/(1.0 * ViewerStructures.Count);
				if (GraphView.AnimationTimerPerStructure > maxLoopTime)
					GraphView.AnimationTimerPerStructure = maxLoopTime;
			}

			// Legend
			if (windowState != null)
			{
				var showLegend = windowState?.ShowLegend ?? true;
				Legend.DockChoice = windowState.Legend.LegendDockChoice;
				Legend.FillBackground = windowState.Legend.ShowLegendBackground;
				Legend.ShowFrame = windowState.Legend.ShowLegendFrame;
				Legend.ShowLegend = showLegend;
			}
			// The legend is rebuilt on every successful load, whether or not a window state
			// supplied legend settings.
			RebuildLegend(primarySelection);


            // On the iPad deskop, the first few frames of this were showing as not animating, because populating the legend
			// takes a little while. Basically we do this part in the GraphView SetStructures() method which means that it
			// happens after we wait for an animation start, and then the legend gets celar later and we don't really
			// know if the animation started or not (CMRG_VIEW-25114). So try putting the start animation later, after the
			// legend gets set up (safe for other platforms too).
			Task.Delay(100).ContinueWith((_) => Application.Current.Dispatcher.BeginInvoke(new Action(() => 
			{
                StartPresentationAnimationOrRotation();
			})));
		}

		/// <summary>
		/// Any earlier timer is disposed first, so at most one presentation timer exists. A due
		/// time of 0 fires the first forward step at once, then one every AnimationTimePerFile
		/// seconds: 6.0 gives a period of 6000 ms. The int cast drops fractional milliseconds.
		/// </summary>
		public void StartPresentationTimer()
		{
			StopPresentationTimer();

			PresentationTimer = new System.Threading.Timer(LoadNextPresentationFrame, null, 0, (int)(AnimationTimePerFile * 1000.0));

			UpdatePresentationCommandHeader();
		}

		public bool IsPresentationRunning()
		{
			return PresentationTimer != null;
		}
		#endregion


		#region Internal timer
		/// <summary>
		/// Timer callbacks run on a thread pool thread, so the forward step runs synchronously on
		/// the UI dispatcher.
		/// </summary>
		private void LoadNextPresentationFrame(object state)
		{
			Application.Current.Dispatcher.Invoke(new Action(OnGoForwardCommand));
		}

		/// <summary>
		/// Leaves the timer field alone when no timer exists, but still refreshes the header.
		/// </summary>
		private void StopPresentationTimer()
		{
			if (PresentationTimer != null)
			{
                PresentationTimer.Dispose();
				PresentationTimer = null;
			}

			UpdatePresentationCommandHeader();
		}

		/// <summary>
		/// Shuts down the loading timer, the presentation timer and any running rotation or
		/// animation when the viewer closes. The loading timer is stopped outside the GraphView
		/// check.
		/// </summary>
		public void OnClose()
		{
			StopLoadingTimer();
			if (GraphView != null)
			{
				StopPresentationTimer();

				if (GraphView.IsAutoRotating)
					GraphView.StopAutoRotation();

				if (GraphView.IsAnimating)
					GraphView.StopAnimation();
			}
		}
		#endregion


		#region Internal Stuff
		#region Auto rotation and animation
		/// <summary>
		/// Chooses how to present the loaded file. With auto rotation enabled and more than one
		/// structure, exactly one visible structure means the file is animated. For example, three
		/// structures with one visible are animated, while three with two visible, or a single
		/// structure, are rotated. AutoRotate toggles, so it is called only when the graph view's
		/// rotation state differs from UseAutoRotation.
		/// </summary>
		private void StartPresentationAnimationOrRotation()
		{
			if (UseAutoRotation)
			{
				var startAnimation = false;
				if (ViewerStructures.Count > 1)
				{
					var visibleCount = 0;
					foreach (var s in ViewerStructures)
					{
						if (s.Visible)
						{
							visibleCount++;
						}
					}

					if (visibleCount == 1)
					{
						startAnimation = true;
					}
				}

                if (startAnimation)
				{
                    GraphView.Draw();
					GraphView.StartAnimation();
                }
                else
                {
                    if (GraphView.IsAutoRotating != UseAutoRotation)
                    {
						AutoRotate();
                    }

                    GraphView.Draw();
					GraphView.DrawAnnotations();
				}

			}
            else
            {
                GraphView.Draw();
				GraphView.DrawAnnotations();
			}

			UpdatePresentationCommandHeader();
			// Hides the loading text once presentation has started, whichever branch ran.
			StopLoadingTimer();
		}
		#endregion
		#endregion


		#region Command actions
		/// <summary>
		/// Steps to the previous element and wraps from the first to the last. With no current
		/// element it loads the last one, the same as Go Forward. An empty sequence makes Last
		/// throw.
		/// </summary>
		private void OnGoBackCommand()
		{
			VMLibraryBrowserElement nextElement = null;
			if (ViewerLibraryBrowserObject == null)
			{
				nextElement = Elements.Last();
			}
			else
			{
				var list = Elements.ToList();
				var index = list.IndexOf(ViewerLibraryBrowserObject);
				if (index == 0)
					index = list.Count - 1;
				else
					index--;
				nextElement = list[index];
			}
			if (nextElement != null)
				LoadLibraryBrowserElement(nextElement);
		}

		/// <summary>
		/// Steps to the next element and wraps from the last back to the first: with five elements
		/// and the current one at index 4, the index becomes 0. If the current element is not in
		/// the sequence, IndexOf gives -1 and the step lands on index 0.
		/// </summary>
		private void OnGoForwardCommand()
		{
			VMLibraryBrowserElement nextElement = null;
			if (ViewerLibraryBrowserObject == null)
			{
				nextElement = Elements.Last();
			}
			else
			{
				var list = Elements.ToList();
				var index = list.IndexOf(ViewerLibraryBrowserObject);
				if (index == list.Count - 1)
					index = 0;
				else
					index++;
				nextElement = list[index];
			}
			if (nextElement != null)
				LoadLibraryBrowserElement(nextElement);
		}

		/// <summary>
		/// The highlight colour is computed on first use, then the legend rows are rebuilt grouped
		/// by element for the given structure.
		/// </summary>
		private void RebuildLegend(CMStructure theStructure)
		{
			if (GraphView.HiliteColor == null)
                GraphView.CalculateHiliteColor();

			Legend.RebuildUsingElements(theStructure, AtomRows(theStructure, true));
		}

		/// <summary>
		/// Builds legend rows for the structure's atoms or sites, sorted by a natural comparison of
		/// their occupancy strings. When grouping, a new group row starts whenever the principal
		/// element symbol differs from the previous atom's, so only consecutive runs merge: Fe, Fe,
		/// O give two groups, while Fe, O, Fe give three. Returns null for a null structure.
		/// </summary>
		private List<VMAtom> AtomRows(CMStructure theStructure, bool groupByElement)
		{
			if (theStructure == null)
			{
				return null;
			}

			// Build list of atoms and sites
			var atomsAndSites = theStructure.AtomsOrSites().ToArray();

			// Sort natural and by occupancy
			List<CMAtomDescriptor> atomsAndSitesSorted = null;
			using (new NewNaturalComparer())
			{
				atomsAndSitesSorted = atomsAndSites.OrderBy(a => a.OccupancyChars(), new NewNaturalComparer()).ToList();
			}

			// Rows
			var rows = new List<VMAtom>();
			var page = String.Empty;
			VMAtom group = null;
			foreach (var atom in atomsAndSitesSorted)
			{
				// Yes, need a new VMRow each time (sharing a structure, page or symbol with multiple VMRow things causes problems with display
				var symbol = atom.PrincipalElementSymbol();
				var row = new VMAtom();
				// The configured mapping copies the descriptor's properties into the row, and the
				// row also keeps a reference to the descriptor itself.
				Mapper.Map(atom, row);
				row.Descriptor = atom;

				if (groupByElement)
				{
					if (!symbol.Equals(page))
					{
						page = symbol;
						group = new VMAtom();
						// The group row starts as a copy of its first row and is then relabelled
						// with the symbol.
						Mapper.Map(row, group);
						group.Label = symbol;
						group.Children = new System.Collections.ObjectModel.ObservableCollection<VMAtom>() { row };
						// Update runs after Children is set, so the group already has its first
						// child.
						group.Update();

						rows.Add(group);
					}
					else
					{
						group.Children.Add(row);
					}
				}
				else
				{
					rows.Add(row);
				}
			}
			return rows;
		}
		#endregion


		#region Command actions
		private void OnAutoScaleCommand()
		{
			GraphView.ResetScaleToFitContent();
			GraphView.Draw();
		}

		/// <summary>
		/// AutoRotate toggles based on the graph view's own rotation state, not on the new flag
		/// value.
		/// </summary>
		private void OnAutoRotationCommand()
		{
			UseAutoRotation = !UseAutoRotation;
			AutoRotate();
		}

		private void AutoRotate()
		{
			if (GraphView.IsAutoRotating)
				GraphView.StopAutoRotation();
			else
				GraphView.AutoRotate();

			// The header follows the graph view's state after the toggle, not UseAutoRotation.
			AutoRotationCommandHeader = GraphView.IsAutoRotating ? "Stop Auto Rotation" : "Start Auto Rotation";
		}

		private void OnAtomLabelsCommand()
		{
			// The new label state is taken from the first visible structure (or the first loaded
			// one) and then applied only to the visible structures. This throws if no structures are loaded.
			var enable = !(GraphView.VisibleStructures.FirstOrDefault() ?? ViewerStructures.First()).AreAtomLabelsVisible();
			foreach (var s in GraphView.VisibleStructures)
			{
                s.ShowAtomLabels(enable);
			}

            UpdateAtomLabelsCommandHeader();
            // Redraws so the changed labels appear.
            GraphView.Draw();
		}

		private void OnNotesCommand()
		{
			InfoVisible = !InfoVisible;
		}

		private void UpdateAtomLabelsCommandHeader()
		{
			// The header reflects the first visible structure (or the first loaded one).
			// ViewerStructures must be non-null and non-empty here.
			var enable = (GraphView.VisibleStructures.FirstOrDefault() ?? ViewerStructures.First()).AreAtomLabelsVisible();
			AtomLabelsCommandHeader = enable ? "Hide Atom Labels" : "Show Atom Labels";
		}

		/// <summary>
		/// Toggles presentation mode. Starting replaces any timer and fires the first forward step
		/// immediately.
		/// </summary>
		private void OnPresentationCommand()
		{
			if (IsPresentationRunning())
			{
                if (GraphView != null)
                {
					StopPresentationTimer();
				}
			}
			else
			{
				StopPresentationTimer();
				StartPresentationTimer();
			}
		}

		private void UpdatePresentationCommandHeader()
		{
			PresentationCommandHeader = IsPresentationRunning() ? "Exit Presentation Mode" : "Enter Presentation Mode";
		}
		#endregion


		#region Loading Timer
		/// <summary>
		/// Elapsed runs on a timer thread, so the property write is sent to the UI dispatcher at
		/// the highest priority, and the calling thread waits for it.
		/// </summary>
		private void OnLoadingTimer(object sender, ElapsedEventArgs e)
		{
			Logger.Instance.Debug("Show loading timer");

			Application.Current.Dispatcher.Invoke(() => LoadingTextVisible = true, System.Windows.Threading.DispatcherPriority.Send);
			StopLoadingTimer();
		}

		/// <summary>
		/// Disposes the timer if there is one and hides the loading text. This also runs at the end
		/// of each presentation start and on close.
		/// </summary>
		private void StopLoadingTimer()
		{
            if (LoadingTimer != null)
			{
                LoadingTimer.Stop();
                LoadingTimer.Dispose();
                LoadingTimer = null;
			}
            LoadingTextVisible = false;
        }
		#endregion


		#region INotifyPropertyChanged implementation
		/// <summary>
		/// Lock-free add: the handler is combined with the current delegate and published with
		/// CompareExchange, retrying if another thread changed the field between the read and the
		/// exchange, so concurrent subscriptions are not lost.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				PropertyChangedEventHandler handler = _propertyChanged;
				PropertyChangedEventHandler original;
				do
				{
					original = handler;
					var newHandler = (PropertyChangedEventHandler)Delegate.Combine(original, value);
					handler = Interlocked.CompareExchange(ref _propertyChanged, newHandler, original);
				} while ((object)handler != (object)original);
			}
			// Remove uses the same retry loop with Delegate.Remove.
			remove
			{
				PropertyChangedEventHandler handler = _propertyChanged;
				PropertyChangedEventHandler original;
				do
				{
					original = handler;
					var newHandler = (PropertyChangedEventHandler)Delegate.Remove(original, value);
					handler = Interlocked.CompareExchange(ref _propertyChanged, newHandler, original);
				} while ((object)handler != (object)original);
			}
		}


		/// <param name="propertyName">Name of the property.</param>
		public virtual void OnPropertyChanged(string propertyName)
		{
			// The null-conditional reads the field once, so an unsubscribe on another thread
			// between the check and the call cannot cause a null invoke.
			_propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}
}
