/*
 * Drives the library browser window. It builds a fixed tree of collections (documentation entries,
 * recent files, favourites and four folder libraries scanned from the Structures directory beside
 * the executable) and turns the selected collection, or a search over it, into the flat list the
 * view shows in BrowserElements. Selecting a collection, editing the search or switching flat view
 * all end in SetBrowserElements followed by AddNotesToBrowserElements, which rebuild that list and
 * put a notes element at its head. The Updating flag silences the change handlers while a search
 * briefly swaps SelectedCollection. OnOpen starts a background thread that loads metadata and
 * previews and then sleeps until GeneratePreviews signals it; OnClose stops that thread and saves
 * the selection and sidebar settings. Favourites are edited through drag and drop and commands,
 * and each edit is written back to the user preferences.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using AlreDor.Utils;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using System.Diagnostics;
using System.Windows;
using CMDragDrop.Wpf;
using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using VelriRia;
using System.Collections.Concurrent;
using System.Globalization;
using CMUtils;
using AlreDor.Files;
using AlreDor.Services;
using AlreDor.Model;
using AlreDor.CMGraphics;

namespace AlreDor.ViewModel
{
	/// <summary>
	/// A View Model for the Library Browser Window
	/// </summary>
	public class VMLibraryBrowser : DefaultDropHandler, IDisposable, INotifyPropertyChanged
	{
		private ObservableCollection<VMLibraryBrowserElement> collections;
		private VMLibraryBrowserElement selectedCollection;
		private ObservableCollection<VMLibraryBrowserElement> selectedBrowserElements;
		private IList<VMLibraryBrowserElement> browserElements;
		private string status;
		private ICommand closeCommand;
		private ICommand preferencesCommand;
		private ICommand showSymmetryExplorerCommand;
		private ICommand removeSelectedCollectionCommand;
		private ICommand openItemCommand;
		private bool sidebarVisible;
		private GridLength sidebarWidth;
		private ICommand sidebarCommand;
		private bool flatView;
		private double previewHeight;
		private double itemHeight;
		private double itemWidth;
		private bool isFolderNotesVisible;
		private double folderNotesWidth;
		private string title;
		private string search;
		private ObservableCollection<string> history;
		private string defaultSearchText;
		private bool advancedSearchVisible;
		private bool searchInReference;
		private bool searchInSelected;
		private AdvancedSearchLocation advancedSearchLocation;
		private AdvancedSearchKind advancedSearchKind;
		private AdvancedSearchMode advancedSearchMode;
		private AdvancedSearchFormulaMode advancedSearchFormulaMode;
		private string advancedSearchFormulaModeString;
		private bool showSearchInSelected;
		private ICommand goBackCommand;
		private ICommand goForwardCommand;
		private ICommand previewCommand;
		private ICommand previewOverItemCommand;
		private ICommand presentationCommand;
		private ICommand addFavouriteCommand;
		private ICommand saveCommand;
		private ICommand closeViewerCommand;
		private bool isViewerVisible;
		private VMLibraryBrowserViewer vmLibraryBrowserViewer;
		private ICommand openSelectionCommand;
		private ICommand openSelectionNewWindowCommand;
		private ICommand newDocumentCommand;
		private ICommand openOtherCommand;
		private ICommand showExplorerCommand;
		private ICommand newFolderCommand;
		private ICommand removeSelectedItemsCommand;
		private ICommand clearRecentFilesCommand;
		private ICommand closeBrowserCommand;
		private ICommand helpCommand;
		private ICommand showPathCommand;
		private string showPathCommandHeader;
		private bool isShowPathMenuEnabled;
		private WindowState windowState;
		private bool openInWindow;
		private bool close;
		private bool showMessage;
		private string messageText;
		private bool canDrag;

		public ObservableCollection<VMLibraryBrowserElement> Collections
		{
			get => collections;
			private set
			{
				if (Equals(collections, value))
				{
					return;
				}
				collections = value;
				OnPropertyChanged();
			}
		}


		/// <summary>
		/// The change handler rebuilds BrowserElements and the title before PropertyChanged is
		/// raised for this property. While Updating is set the handler returns at once, so a search
		/// can swap the selection without rebuilding the list or adding history entries.
		/// </summary>
		public VMLibraryBrowserElement SelectedCollection
		{
			get => selectedCollection;
			set
			{
				if (Equals(selectedCollection, value))
				{
					return;
				}
				selectedCollection = value;
				OnSelectedCollectionChanged();
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Replacing the whole collection runs the status and command refresh once. Adding or
		/// removing items in place is handled by the CollectionChanged hook set up in the
		/// constructor.
		/// </summary>
		public ObservableCollection<VMLibraryBrowserElement> SelectedBrowserElements
		{
			get => selectedBrowserElements;
			set
			{
				if (Equals(selectedBrowserElements, value))
				{
					return;
				}
				selectedBrowserElements = value;
				OnSelectedBrowserElementsChanged();
				OnPropertyChanged();
			}
		}

		public IList<VMLibraryBrowserElement> BrowserElements
		{
			get => browserElements;
			private set
			{
				if (Equals(browserElements, value))
				{
					return;
				}
				browserElements = value;
				OnPropertyChanged();
			}
		}

		public string Status
		{
			get => status;
			set
			{
				if (string.Equals(status, value))
				{
					return;
				}
				status = value;
				OnPropertyChanged();
			}
		}

		public ICommand CloseCommand
		{
			get => closeCommand;
			private set
			{
				if (Equals(closeCommand, value))
				{
					return;
				}
				closeCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand PreferencesCommand
		{
			get => preferencesCommand;
			private set
			{
				if (Equals(preferencesCommand, value))
				{
					return;
				}
				preferencesCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand ShowSymmetryExplorerCommand
		{
			get => showSymmetryExplorerCommand;
			private set
			{
				if (Equals(showSymmetryExplorerCommand, value))
				{
					return;
				}
				showSymmetryExplorerCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand RemoveSelectedCollectionCommand
		{
			get => removeSelectedCollectionCommand;
			private set
			{
				if (Equals(removeSelectedCollectionCommand, value))
				{
					return;
				}
				removeSelectedCollectionCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand OpenItemCommand
		{
			get => openItemCommand;
			private set
			{
				if (Equals(openItemCommand, value))
				{
					return;
				}
				openItemCommand = value;
				OnPropertyChanged();
			}
		}
		public bool SidebarVisible
		{
			get => sidebarVisible;
			set
			{
				if (sidebarVisible == value)
				{
					return;
				}
				sidebarVisible = value;
				OnPropertyChanged();
			}
		}

		public GridLength SidebarWidth
		{
			get => sidebarWidth;
			set
			{
				if (EqualityComparer<GridLength>.Default.Equals(sidebarWidth, value))
				{
					return;
				}
				sidebarWidth = value;
				OnPropertyChanged();
			}
		}

		public ICommand SidebarCommand
		{
			get => sidebarCommand; 
			private set
			{
				if (Equals(sidebarCommand, value))
				{
					return;
				}
				sidebarCommand = value;
				OnPropertyChanged();
			}
		}

		public bool FlatView
		{
			get => flatView;
			set
			{
				if (flatView == value)
				{
					return;
				}
				flatView = value;
				OnFlatViewChanged();
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Setting this also recomputes ItemHeight and ItemWidth and stores the value in the user
		/// preferences. It raises PreviewWidth as well, because that property is derived from this
		/// one and has no setter of its own.
		/// </summary>
		public double PreviewHeight
		{
			get => previewHeight;
			set
			{
				if (previewHeight == value)
				{
					return;
				}
				previewHeight = value;
				OnPropertyChanged(nameof(PreviewWidth));
				OnPreviewHeightChanged();
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Previews keep a 4:3 aspect ratio. For example, a height of 90 gives a width of 120.
		/// </summary>
		public double PreviewWidth { get => PreviewHeight * 4d / 3d; }

		public double ItemHeight
		{
			get => itemHeight; 
			private set
			{
				if (itemHeight == value)
				{
					return;
				}
				itemHeight = value;
				OnPropertyChanged();
			}
		}

		public double ItemWidth
		{
			get => itemWidth; 
			private set
			{
				if (itemWidth == value)
				{
					return;
				}
				itemWidth = value;
				OnPropertyChanged();
			}
		}

		public bool IsFolderNotesVisible
		{
			get => isFolderNotesVisible;
			set
			{
				if (isFolderNotesVisible == value)
				{
					return;
				}
				isFolderNotesVisible = value;
				OnIsFolderNotesVisibleChanged();
				OnPropertyChanged();
			}
		}
		public double FolderNotesWidth
		{
			get => folderNotesWidth;
			private set
			{
				if (folderNotesWidth == value)
				{
					return;
				}
				folderNotesWidth = value;
				OnPropertyChanged();
			}
		}

		public string Title
		{
			get => title;
			private set
			{
				if (string.Equals(title, value))
				{
					return;
				}
				title = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// This setter has no equality check. Assigning the same text again still reruns the search
		/// or rebuilds the collection view.
		/// </summary>
		public string Search
		{
			get => search;
			set
			{
				search = value;
				OnSearchChanged();
				OnPropertyChanged();
			}
		}
		public ObservableCollection<string> History
		{
			get => history;
			set
			{
				if (Equals(history, value))
				{
					return;
				}
				history = value;
				OnPropertyChanged();
			}
		}

		public string DefaultSearchText
		{
			get => defaultSearchText;
			set
			{
				if (string.Equals(defaultSearchText, value))
				{
					return;
				}
				defaultSearchText = value;
				OnPropertyChanged();
			}
		}

		public bool AdvancedSearchVisible
		{
			get => advancedSearchVisible;
			private set
			{
				if (advancedSearchVisible == value)
				{
					return;
				}
				advancedSearchVisible = value;
				OnPropertyChanged();
			}
		}

		public bool SearchInReference
		{
			get => searchInReference;
			set
			{
				if (searchInReference == value)
				{
					return;
				}
				searchInReference = value;
				OnPropertyChanged();
			}
		}

		public bool SearchInSelected
		{
			get => searchInSelected;
			set
			{
				if (searchInSelected == value)
				{
					return;
				}
				searchInSelected = value;
				OnPropertyChanged();
			}
		}

		public AdvancedSearchLocation AdvancedSearchLocation
		{
			get => advancedSearchLocation;
			set
			{
				if (advancedSearchLocation == value)
				{
					return;
				}
				advancedSearchLocation = value;
				OnAdvancedSearchLocationChanged();
				OnPropertyChanged();
			}
		}
		public AdvancedSearchKind AdvancedSearchKind
		{
			get => advancedSearchKind;
			set
			{
				if (advancedSearchKind == value)
				{
					return;
				}
				advancedSearchKind = value;
				OnAdvancedSearchKindChanged();
				OnPropertyChanged();
			}
		}

		public AdvancedSearchMode AdvancedSearchMode
		{
			get => advancedSearchMode;
			set
			{
				if (advancedSearchMode == value)
				{
					return;
				}
				advancedSearchMode = value;
				OnAdvancedSearchModeChanged();
				OnPropertyChanged();
			}
		}

		public AdvancedSearchFormulaMode AdvancedSearchFormulaMode
		{
			get => advancedSearchFormulaMode;
			set
			{
				if (advancedSearchFormulaMode == value)
				{
					return;
				}
				advancedSearchFormulaMode = value;
				OnAdvancedSearchFormulaModeChanged();
				OnPropertyChanged();
			}
		}

		public string AdvancedSearchFormulaModeString
		{
			get => advancedSearchFormulaModeString;
			set
			{
				if (string.Equals(advancedSearchFormulaModeString, value))
				{
					return;
				}
				advancedSearchFormulaModeString = value;
				OnPropertyChanged();
			}
		}
		public bool ShowSearchInSelected
		{
			get => showSearchInSelected;
			set
			{
				if (showSearchInSelected == value)
				{
					return;
				}
				showSearchInSelected = value;
				OnPropertyChanged();
			}
		}

		public ICommand GoBackCommand
		{
			get => goBackCommand;
			private set
			{
				if (Equals(goBackCommand, value))
				{
					return;
				}
				goBackCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand GoForwardCommand
		{
			get => goForwardCommand;
			private set
			{
				if (Equals(goForwardCommand, value))
				{
					return;
				}
				goForwardCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand PreviewCommand
		{
			get => previewCommand;
			private set
			{
				if (Equals(previewCommand, value))
				{
					return;
				}
				previewCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand PreviewOverItemCommand
		{
			get => previewOverItemCommand;
			private set
			{
				if (Equals(previewOverItemCommand, value))
				{
					return;
				}
				previewOverItemCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand PresentationCommand
		{
			get => presentationCommand;
			private set
			{
				if (Equals(presentationCommand, value))
				{
					return;
				}
				presentationCommand = value;
				OnPropertyChanged();
			}
		}
		public ICommand AddFavouriteCommand
		{
			get => addFavouriteCommand;
			private set
			{
				if (Equals(addFavouriteCommand, value))
				{
					return;
				}
				addFavouriteCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand SaveCommand
		{
			get => saveCommand;
			private set
			{
				if (Equals(saveCommand, value))
				{
					return;
				}
				saveCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand CloseViewerCommand
		{
			get => closeViewerCommand;
			private set
			{
				if (Equals(closeViewerCommand, value))
				{
					return;
				}
				closeViewerCommand = value;
				OnPropertyChanged();
			}
		}

		public bool IsViewerVisible
		{
			get => isViewerVisible;
			private set
			{
				if (isViewerVisible == value)
				{
					return;
				}
				isViewerVisible = value;
				OnPropertyChanged();
			}
		}

		public VMLibraryBrowserViewer VMLibraryBrowserViewer
		{
			get => vmLibraryBrowserViewer;
			private set
			{
				if (Equals(vmLibraryBrowserViewer, value))
				{
					return;
				}
				vmLibraryBrowserViewer = value;
				OnPropertyChanged();
			}
		}

		public ICommand OpenSelectionCommand
		{
			get => openSelectionCommand;
			private set
			{
				if (Equals(openSelectionCommand, value))
				{
					return;
				}
				openSelectionCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand OpenSelectionNewWindowCommand
		{
			get => openSelectionNewWindowCommand;
			private set
			{
				if (Equals(openSelectionNewWindowCommand, value))
				{
					return;
				}
				openSelectionNewWindowCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand NewDocumentCommand
		{
			get => newDocumentCommand;
			private set
			{
				if (Equals(newDocumentCommand, value))
				{
					return;
				}
				newDocumentCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand OpenOtherCommand
		{
			get => openOtherCommand;
			private set
			{
				if (Equals(openOtherCommand, value))
				{
					return;
				}
				openOtherCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand ShowExplorerCommand
		{
			get => showExplorerCommand;
			private set
			{
				if (Equals(showExplorerCommand, value))
				{
					return;
				}
				showExplorerCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand NewFolderCommand
		{
			get => newFolderCommand;
			private set
			{
				if (Equals(newFolderCommand, value))
				{
					return;
				}
				newFolderCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand RemoveSelectedItemsCommand
		{
			get => removeSelectedItemsCommand;
			private set
			{
				if (Equals(removeSelectedItemsCommand, value))
				{
					return;
				}
				removeSelectedItemsCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand ClearRecentFilesCommand
		{
			get => clearRecentFilesCommand;
			private set
			{
				if (Equals(clearRecentFilesCommand, value))
				{
					return;
				}
				clearRecentFilesCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand CloseBrowserCommand
		{
			get => closeBrowserCommand;
			private set
			{
				if (Equals(closeBrowserCommand, value))
				{
					return;
				}
				closeBrowserCommand = value;
				OnPropertyChanged();
			}
		}
        public ICommand HelpCommand
		{
			get => helpCommand; 
			private set
			{
				if(Equals(helpCommand, value))
				{
					return;
				}
				helpCommand = value;
				OnPropertyChanged();
			}
		}

		public ICommand ShowPathCommand
		{
			get => showPathCommand; 
			private set
			{
				if (Equals(showPathCommand, value))
				{
					return;
				}
				showPathCommand = value;
				OnPropertyChanged();
			}
		}

		public string ShowPathCommandHeader
		{
			get => showPathCommandHeader;
			private set
			{
				if(string.Equals(showPathCommandHeader, value))
				{
					return;
				}
				showPathCommandHeader = value;
				OnPropertyChanged();
			}
		}
		public bool IsShowPathMenuEnabled
		{
			get => isShowPathMenuEnabled; 
			private set
			{
				if(isShowPathMenuEnabled == value)
				{
					return;
				}
				isShowPathMenuEnabled = value;
				OnPropertyChanged();
			}
		}

		public WindowState WindowState
		{
			get => windowState;
			set
			{
				if (windowState == value)
				{
					return;
				}
				windowState = value;
				OnPropertyChanged();
			}
		}
		public bool OpenInWindow
		{
			get => openInWindow;
			set
			{
				if (openInWindow == value)
				{
					return;
				}
				openInWindow = value;
				OnPropertyChanged();
			}
		}

		public bool Close
		{
			get => close;
			set
			{
				if (close == value)
				{
					return;
				}
				close = value;
				OnPropertyChanged();
			}
		}

		public bool ShowMessage
		{
			get => showMessage;
			set
			{
				if (showMessage == value)
				{
					return;
				}
				showMessage = value;
				OnPropertyChanged();
			}
		}

		public string MessageText
		{
			get => messageText;
			set
			{
				if (string.Equals(messageText, value))
				{
					return;
				}
				messageText = value;				
				OnPropertyChanged();
			}
		}

		public bool CanDrag
		{
			get => canDrag;
			private set
			{
				if (canDrag == value)
				{
					return;
				}
				canDrag = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Static, so every browser instance shares it, and each constructor overwrites it with the
		/// value measured at that moment.
		/// </summary>
		public static double BackingScaleFactor { get; private set; }


		/// <summary>
		/// An invisible root whose children are the seven top-level collections. An "All" search
		/// selects it so that unrolling covers every library, FindTitle stops when it reaches it,
		/// and OnOpen searches under it to restore the saved selection.
		/// </summary>
		private VMLibraryBrowserElement FixedCollections;

		private VMLibraryBrowserElement Documentation;
		private VMLibraryBrowserElement Recent;
		private VMLibraryBrowserElement Favourites;
		private VMLibraryBrowserElement Examples;
		private VMLibraryBrowserElement Reference;
		private VMLibraryBrowserElement Teaching;
		private VMLibraryBrowserElement Thematic;
		private OpenFileEvent OpenFileEvent;
		private IEventAggregator EventAggregator;
		private INavigationService NavigationService;

		/// <summary>
		/// Navigation history. The last entry in BackBuffer is always the collection being shown.
		/// GoBack moves that entry onto ForwardBuffer, and GoForward moves it back.
		/// </summary>
		private List<VMLibraryBrowserElement> BackBuffer;
		private List<VMLibraryBrowserElement> ForwardBuffer;

		private Preferences<CMPreferences> Preferences;
		private ICommand addElementToFavouriteCommand;
		private ICommand titleChangedCommand;

		public ICommand AddElementToFavouriteCommand
		{
			get => addElementToFavouriteCommand;
			private set
			{
				if (Equals(addElementToFavouriteCommand, value))
				{
					return;
				}
				addElementToFavouriteCommand = value;
				OnPropertyChanged();
			}
		}
		public ICommand TitleChangedCommand
		{
			get => titleChangedCommand;
			private set
			{
				if (Equals(titleChangedCommand, value))
				{
					return;
				}
				titleChangedCommand = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Each access reads through the loaded Preferences object, so values are read live rather
		/// than copied at construction.
		/// </summary>
		private CMPreferences UserPreferences => Preferences.UserPreferences;
		private CMPreviewGraphicsEngine PreviewGraphicsEngine => CMPreviewGraphicsEngine.Instance;
		/// <summary>
		/// Each of these four paths is filled by LoadCollection. They are later used to turn
		/// absolute file paths into the library-relative breadcrumb shown in ShowPathCommandHeader.
		/// </summary>
		private string ReferencePath;
		private string TeachingPath;
		private string ThematicPath;
		private string ExamplesPath;
		/// <summary>
		/// When true, the selection and advanced-search change handlers return early. This lets
		/// code set several properties in a row without each one triggering a rebuild.
		/// </summary>
		private bool Updating;

		/// <summary>
		/// The background preview worker is created in OnOpen and joined in OnClose. Its
		/// cancellation source is created on the worker thread itself, which is why OnClose uses a
		/// null-conditional Cancel.
		/// </summary>
		private Thread PreviewsThread;
		private CancellationTokenSource PreviewsThreadCancellation;
		/// <summary>
		/// Read by the worker between items and on each wake-up. It is set before PreviewsEvent is
		/// signalled, so a woken worker sees it and exits its loop.
		/// </summary>
		private bool ClosePreviewsThread = false;
		/// <summary>
		/// Auto-reset event, so several GeneratePreviews calls made before the worker wakes
		/// collapse into one high-resolution pass.
		/// </summary>
		private AutoResetEvent PreviewsEvent = new AutoResetEvent(false);


		/// <summary>
		/// Holds the notes tile currently at the head of BrowserElements, or null when no notes
		/// were added. OnIsFolderNotesVisibleChanged needs it to resize that tile when visibility
		/// is toggled.
		/// </summary>
		private VMLibraryBrowserNotes FolderNotesElement;

		public VMLibraryBrowser()
		{
			// Services are only resolved outside the designer. In design mode EventAggregator,
			// NavigationService and OpenFileEvent stay null, so any command using them would fail
			// there.
			if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
			{
				EventAggregator = CommonServiceLocator.ServiceLocator.Current.GetInstance<IEventAggregator>();
				NavigationService = CommonServiceLocator.ServiceLocator.Current.GetInstance<INavigationService>();
				OpenFileEvent = EventAggregator.GetEvent<OpenFileEvent>();
			}

			//Preferences
			Preferences = Preferences<CMPreferences>.Load(false);

			//Pixel ratio
			WindowsUtil.TransformToPixels(1000d, 1000d, out int width, out int height);
			// Ratio of logical units to device pixels. For example, if 1000 units transform to
			// 1250 pixels, the factor is 0.8.
			BackingScaleFactor = 1000f / width;

			//Drag
			CanDrag = false;

			// Show message
			ShowMessage = false;
			MessageText = string.Empty;

			// Sidebar
			SidebarWidth = new GridLength(UserPreferences.FileBrowserSidebarWidth);
			SidebarVisible = UserPreferences.FileBrowserSidebarVisible;

			// Commands
			SidebarCommand = new DelegateCommand(() => SidebarVisible = !SidebarVisible);
			CloseCommand = new DelegateCommand(() => Close = true);
			PreferencesCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnPreferencesCommand, false));
			ShowSymmetryExplorerCommand = new DelegateCommand(() => NavigationService.ShowSymmetryExplorer(false, null, null));
			// Removing a collection is only offered for user-made favourite folders.
			// ObservesProperty re-evaluates this check whenever SelectedCollection changes.
			RemoveSelectedCollectionCommand = new DelegateCommand(OnRemoveSelectedCollectionCommand, () => SelectedCollection != null && SelectedCollection.IsFavourite).ObservesProperty(() => SelectedCollection);
			//Viewer
			WindowState = WindowState.Normal;
			IsViewerVisible = false;
			VMLibraryBrowserViewer = new VMLibraryBrowserViewer();

			// Folder notes
			IsFolderNotesVisible = UserPreferences.FileBrowserShowFolderNotes;

			// Open on it's own window
			OpenInWindow = false;
			// FlatView already holds false at this point, so the next setter returns early.
			// OnFlatViewChanged would otherwise clear SelectedBrowserElements, which is still null
			// here.
			OpenItemCommand = new DelegateCommand<object>(OnOpenItemCommand);

			// Flat view
			FlatView = false;

			// History
			History = new ObservableCollection<string>();

			// Back and Forth buffer
			BackBuffer = new List<VMLibraryBrowserElement>();
			ForwardBuffer = new List<VMLibraryBrowserElement>();

			GoBackCommand = new DelegateCommand(OnGoBackCommand);
			GoForwardCommand = new DelegateCommand(OnGoForwardCommand);
			// Previewing is offered only in window mode with exactly one selected file that is not
			// a documentation entry. OnSelectedBrowserElementsChanged re-raises this check
			// whenever the selection changes.
			PreviewCommand = new DelegateCommand<VMLibraryBrowserElement>(OnPreviewCommand,o => OpenInWindow && SelectedBrowserElements.Count == 1 && !SelectedBrowserElements.First().IsDirectory && SelectedBrowserElements.First().BrowserCollection != BrowserCollection.Documentation);   
			PreviewOverItemCommand = new DelegateCommand<VMLibraryBrowserElement>(OnPreviewCommand,o => OpenInWindow);   
			// The presentation needs at least one file (not a folder or documentation entry) in
			// the current list. The check is re-evaluated when OpenInWindow or SelectedCollection
			// changes.
			PresentationCommand = new DelegateCommand(OnPresentationCommand,()=> OpenInWindow && BrowserElements.Any(e => !e.IsDirectory && e.BrowserCollection != BrowserCollection.Documentation) ).ObservesProperty(() => OpenInWindow).ObservesProperty(()=> SelectedCollection);   
			AddFavouriteCommand = new DelegateCommand(OnAddFavouriteCommand, () => SelectedBrowserElements.Count > 0);
			AddElementToFavouriteCommand = new DelegateCommand<object>(OnAddElementToFavouriteCommand);
			// Raised after a favourite is renamed. The whole favourites tree is saved on a
			// separate below-normal-priority thread instead of the calling thread.
			TitleChangedCommand = new DelegateCommand(()=>
			{
				Thread saveFavouritesThread = new Thread(() => SaveFavourites())
				{
                    Name = "Save Favourites",
                    Priority = ThreadPriority.BelowNormal
                };
				saveFavouritesThread.Start();
			});
			CloseViewerCommand = new DelegateCommand(OnCloseViewerCommand);
			
			//Advanced Filters
			AdvancedSearchVisible = false;
			SearchInReference = false;
			SearchInSelected = true;

			// Search
			Updating = true;
			AdvancedSearchMode = AdvancedSearchMode.Filename;
			AdvancedSearchLocation = AdvancedSearchLocation.Reference;
			AdvancedSearchKind = AdvancedSearchKind.Any;
			AdvancedSearchFormulaMode = AdvancedSearchFormulaMode.Elements;
			AdvancedSearchFormulaModeString = "Elements";
			ShowSearchInSelected = true;
			FolderNotesElement = null;
			Updating = false;
			// Setting the search equal to its placeholder takes the no-search branch of
			// OnSearchChanged. With no selected collection, that branch leaves BrowserElements as
			// an empty list.
			Search = DefaultSearchText = "Filename";

			//Collections
			Collections = new ObservableCollection<VMLibraryBrowserElement>();

			//Documentation
			Collections.Add(Documentation = new VMLibraryBrowserCollection("Documentation", BrowserCollection.Documentation, null));
			// Documentation must be assigned before this call, because LoadDocumentation fills
			// that field's children.
			LoadDocumentation();

			//Recent files
			Collections.Add(Recent = new VMLibraryBrowserCollection("Recent Files", BrowserCollection.Recent, null));
			ReloadRecentFiles(false);
			// The handler is attached to a static event and is removed only in Dispose.
			SmartRecentFilesManager.NewFileEvent += RecentFilesManager_NewFileEvent;

			Collections.Add(Favourites = new VMLibraryBrowserCollection("Favourites", BrowserCollection.Favourite, null));
			LoadFavourites();

			// Libraries (Reference and Teaching)
			LoadCollection(ref Examples, "Examples", ref ExamplesPath, BrowserCollection.Example);
			LoadCollection(ref Reference, "Reference", ref ReferencePath, BrowserCollection.Library);
			LoadCollection(ref Teaching, "Teaching", ref TeachingPath, BrowserCollection.Library);
			LoadCollection(ref Thematic, "Thematic", ref ThematicPath, BrowserCollection.Library);


			//Brwoser elements
			SelectedBrowserElements = new ObservableCollection<VMLibraryBrowserElement>();
			SelectedBrowserElements.CollectionChanged += (s, e) => OnSelectedBrowserElementsChanged();

			// Fixed collections
			FixedCollections = new VMLibraryBrowserElement("Collections", BrowserCollection.None, null);
			FixedCollections.AddChildren(Documentation);
			FixedCollections.AddChildren(Recent);
			FixedCollections.AddChildren(Favourites);
			FixedCollections.AddChildren(Examples);
			FixedCollections.AddChildren(Reference);
			FixedCollections.AddChildren(Teaching);
			FixedCollections.AddChildren(Thematic);

			//Bottom banner
			OpenSelectionCommand = new DelegateCommand(OnOpenSelectionCommand,() => !OpenInWindow && SelectedBrowserElements.Count > 0);
			OpenSelectionNewWindowCommand = new DelegateCommand(OnOpenSelectionNewWindowCommand, () => SelectedBrowserElements.Count > 0);
			NewDocumentCommand = new DelegateCommand(OnNewDocumentCommand);
			OpenOtherCommand = new DelegateCommand(OnOpenOtherCommand);
			RemoveSelectedItemsCommand = new DelegateCommand(OnRemoveSelectedItemsCommand,() => SelectedCollection != null && (SelectedCollection.IsFavourite || SelectedCollection == Favourites) && SelectedBrowserElements.Count > 0).ObservesProperty(() => SelectedCollection);
			ClearRecentFilesCommand = new DelegateCommand(OnClearRecentFilesCommand, () => SelectedCollection != null && SelectedCollection == Recent).ObservesProperty(() => SelectedCollection);
			CloseBrowserCommand = new DelegateCommand(OnCloseBrowserCommand);

			//Contextual menus
			ShowExplorerCommand = new DelegateCommand(OnShowExplorerCommand, () => SelectedCollection != null && SelectedBrowserElements.Count == 1 && SelectedBrowserElements.First().Parent != Documentation).ObservesProperty(() => SelectedCollection);
			NewFolderCommand = new DelegateCommand(OnNewFolderCommand, () => SelectedCollection != null && (SelectedCollection.IsFavourite || SelectedCollection == Favourites)).ObservesProperty(() => SelectedCollection);

			// Help
			HelpCommand = new DelegateCommand(() => NavigationService.ShowHelp(CMHelpUtils.OpenHelpPage("LibraryBrowser.html")));

			//Path
			ShowPathCommand = new DelegateCommand(OnShowPathCommand, OnShowPathCommandCanExecute);
			ShowPathCommandHeader = "(Please Select an Item)";
			IsShowPathMenuEnabled = true;

			// Stored heights below 90 are raised to 90. A height of 90 then yields ItemHeight 148,
			// PreviewWidth 120 and ItemWidth 180 through OnPreviewHeightChanged.
			PreviewHeight = UserPreferences.FileBrowserPreviewHeight < 90d ? 90d : UserPreferences.FileBrowserPreviewHeight;

			Reference.IsExpanded = true;
		}

		/// <summary>
		/// Only detaches the static recent-files handler. The preview thread is stopped separately
		/// by OnClose.
		/// </summary>
		public void Dispose()
		{
			SmartRecentFilesManager.NewFileEvent -= RecentFilesManager_NewFileEvent;
		}

		/// <summary>
		/// The order matters: the flag and cancellation come first, then Set wakes a worker blocked
		/// in WaitOne so it can see the flag and leave its loop. Join would otherwise wait forever
		/// on an idle worker.
		/// </summary>
		public void OnClose()
		{
			ClosePreviewsThread = true;
			PreviewsThreadCancellation?.Cancel();
			PreviewsEvent.Set();
			PreviewsThread?.Join();
			// The selection is saved as a Title and Path pair. OnOpen later looks it up by
			// matching both fields.
			Preferences.UpdateUserPreference(new[] 
			{
				StaticReflection.GetMemberName(UserPreferences, p => p.FileBrowserSelectionCollection),
				StaticReflection.GetMemberName(UserPreferences, p => p.FileBrowserSidebarVisible),
				StaticReflection.GetMemberName(UserPreferences, p => p.FileBrowserSidebarWidth),
			},
				new object[] 
			{
				SelectedCollection == null ? null : new CMFileBrowserElement { Title = SelectedCollection.Title, Path = SelectedCollection.Path },
				SidebarVisible,
				SidebarWidth.Value
			});
		}

		/// <summary>
		/// Can run after OnClose. The flag is reset and a fresh worker thread is started each time.
		/// </summary>
		public void OnOpen()
		{
			OnSelectedBrowserElementsChanged();
			ClosePreviewsThread = false;
			PreviewsThread = new Thread(DoPreviewsThread) { IsBackground = true, Name = "LibraryBrowserPreviewsThread" };
			PreviewsThread.Start();

			if (SelectedCollection == null)
			{
				var savedSelectionCollection = UserPreferences.FileBrowserSelectionCollection;
				if (savedSelectionCollection == null)
				{
					SelectedCollection = Recent;
				}
				else
				{
					// The restored selection may be any folder in the tree, not only a top-level
					// collection. If nothing matches the saved Title and Path (for example, the
					// folder was removed), Recent is shown.
					var all = UnrollElements(FixedCollections.Children, true).ToList();
					SelectedCollection = all.FirstOrDefault(e => e.Title == savedSelectionCollection.Title && e.Path == savedSelectionCollection.Path);
					if (SelectedCollection == null) SelectedCollection = Recent;
				}
			}
			
			// Copies the rotation and animation preferences onto the embedded viewer each time the
			// window opens.
			LoadGraphViewPreferences();
		}

		#region General tools

		private void OnSearchChanged()
		{
			ShowMessage = false;

			string search = Search.Trim();
			// Empty text, or text still equal to the placeholder, counts as no search and shows
			// the selected collection normally.
			if (string.IsNullOrEmpty(search) || search == DefaultSearchText)
			{
				AdvancedSearchVisible = false;

				var browserElements = SetBrowserElements(FlatView);
				if (SelectedCollection != null)
				{
					AddNotesToBrowserElements(browserElements, SelectedCollection.Notes, SelectedCollection.Title);
					FindTitle(SelectedCollection);
				}
				// With no collection yet (in the constructor) the list is the empty one, which the
				// commands' CanExecute reads before the first collection is chosen.
				else BrowserElements = browserElements;
			}
			else
			{
				// Formula searches parse the query once, before filtering. Element modes produce a
				// list of element symbols, while Formula mode produces element-to-amount pairs.
				List<string> requiredElements = null;
				Dictionary<string, double> formulaDict = null;
				if (AdvancedSearchMode == AdvancedSearchMode.FormulaE)
				{
					if (AdvancedSearchFormulaMode == AdvancedSearchFormulaMode.Elements || AdvancedSearchFormulaMode == AdvancedSearchFormulaMode.MatchElements)
					{
						// read elements from arbitrary string
						requiredElements = CMStructure.ArrayOfElementsWithArbitraryFormulaString(search);
					}
					else if (AdvancedSearchFormulaMode == AdvancedSearchFormulaMode.Formula)
					{
						// read formula from arbitrary string
						formulaDict = CMStructure.DictionaryWithArbitraryFormulaString(search); 
					}
				}

				// The search scope is chosen by temporarily assigning SelectedCollection. Updating
				// stops that assignment from rebuilding the list and pushing onto BackBuffer, and
				// the original selection is put back afterwards.
				Updating = true;
				IEnumerable<VMLibraryBrowserElement> browserElements = null;
				var rememberSelectedCollection = SelectedCollection;
				var rememberFlatView = FlatView;
				string selectedTitle = string.Empty;
				switch (AdvancedSearchLocation)
				{
					case AdvancedSearchLocation.All:
						SelectedCollection = FixedCollections;
						selectedTitle = "Libraries";
						break;
					case AdvancedSearchLocation.Favourites:
						SelectedCollection = Favourites;
						selectedTitle = "Favourites";
						break;
					case AdvancedSearchLocation.Reference:
						SelectedCollection = Reference;
						selectedTitle = "Reference";
						break;
					// Any other location searches the collection currently selected and reads its
					// title. This path expects a selection to exist.
					default:
						selectedTitle =  SelectedCollection.Title;
						break;
				}
				// The scope is always unrolled into a flat list. Folders are kept only for a
				// filename search in tree view, so in that mode a folder named "Salts" can match
				// the query "salt" alongside files.
				var elements = SetBrowserElements(true, !FlatView && AdvancedSearchMode == AdvancedSearchMode.Filename); // ignore results in FlatView
				browserElements = elements;
				SelectedCollection = rememberSelectedCollection;

				Updating = false;

				if (browserElements == null)
				{
					return;
				}

				switch (AdvancedSearchMode)
				{
					case AdvancedSearchMode.Filename:
						// Matching is a case-insensitive substring test on the title.
						if (FlatView == false)
						{
							// include folders in searchings
							// search for items or folders that contain the title
							elements = browserElements.Where(e => e.Title.ToLower().Contains(search.ToLower())).ToList();
						}
						else
						{
							// in flat view do not include folders in search results
							// search for items that contain the title or folders that contain items containing the title in FlatView
							elements = browserElements.Where(e => e.Title.ToLower().Contains(search.ToLower()) || (e.Parent != null && e.Parent.Title.ToLower().Contains(search.ToLower()))).ToList();
						}
						break;

					case AdvancedSearchMode.Notes:
                        elements = 
                            browserElements
                                .Where(e => !string.IsNullOrEmpty(e.Notes) && e.Notes.ToLower().Contains(search.ToLower()))
                                .ToList();
						break;

					case AdvancedSearchMode.FormulaE:
						// different search options based on selected formula mode
						switch (AdvancedSearchFormulaMode)
						{
							case AdvancedSearchFormulaMode.Elements:
								elements = browserElements.Where(e => e.ContainsElements(requiredElements)).ToList();
								break;
							case AdvancedSearchFormulaMode.MatchElements:
								elements = browserElements.Where(e => e.MatchesElements(requiredElements)).ToList();
								break;
							case AdvancedSearchFormulaMode.Formula:
								elements = browserElements.Where(e => e.FormulaMatchesFormula(formulaDict)).ToList();
								break;
						}
						break;
				}

				// Narrows the results further by structure kind. An empty result comes back as a
				// new empty list, never null.
				elements = FilterObjectsByStructureType(elements);

				if (elements.Count == 0)
				{
					MessageText = "No files found";
					ShowMessage = true;
				}
				// Becomes the body of the notes tile. For example, with 3 hits in Reference it
				// reads "Found 3 items  in Reference".
				var notes = string.Format(CultureInfo.InvariantCulture, "Found {0} items  in {1}", elements.Count, selectedTitle);
				AddNotesToBrowserElements(elements, notes, "Search Results");
				Title = "Search Results";

				// History keeps each distinct query once, in the order first searched.
				if (!History.Contains(search))
				{
					History.Add(search);
				}

				// Earlier selections may not appear among the results, so the selection is reset.
				SelectedBrowserElements.Clear();
				AdvancedSearchVisible = true;
			}
		}
		private void OnAdvancedSearchLocationChanged()
		{
			if (Updating) return;
			OnSearchChanged();
		}

		private void OnAdvancedSearchKindChanged()
		{
			if (Updating) return;
			OnSearchChanged();
		}

		/// <summary>
		/// Updates the placeholder text to name the active mode, then reruns the search. The Search
		/// text itself is not changed; OnSearchChanged compares it against the new placeholder.
		/// </summary>
		private void OnAdvancedSearchModeChanged()
		{
			if (Updating) return;

			switch (AdvancedSearchMode)
			{
				
				case AdvancedSearchMode.Filename:
                    DefaultSearchText = "Filename";
					break;

				case AdvancedSearchMode.Notes:
                    DefaultSearchText = "Notes";
					break;

				case AdvancedSearchMode.FormulaE:
					switch (AdvancedSearchFormulaMode)
					{
						case AdvancedSearchFormulaMode.Elements:
							// The formula sub-mode also sets the label shown for the mode
							// selector.
							DefaultSearchText = AdvancedSearchFormulaModeString = "Elements"; 
							break;

						case AdvancedSearchFormulaMode.MatchElements:
							DefaultSearchText = AdvancedSearchFormulaModeString = "Elements Match";
							break;

						
						case AdvancedSearchFormulaMode.Formula:
							DefaultSearchText = AdvancedSearchFormulaModeString = "Formula";
							break;
					}
					break;
			}
			OnSearchChanged();
		}
		/// <summary>
		/// Does no Updating check of its own; the delegate performs it.
		/// </summary>
		private void OnAdvancedSearchFormulaModeChanged()
		{
			OnAdvancedSearchModeChanged();
		}

		/// <summary>
		/// Returns the input list itself when the kind is Any, and a new list otherwise. An element
		/// stays if it contains a crystal for the Crystal kind, or a molecule for the Molecule
		/// kind.
		/// </summary>
		private IList<VMLibraryBrowserElement> FilterObjectsByStructureType(IList<VMLibraryBrowserElement> objects)
		{
			if (objects == null || objects.Count == 0) return new List<VMLibraryBrowserElement>();

			if (AdvancedSearchKind == AdvancedSearchKind.Any)
			{
				return objects;
			}

			List<VMLibraryBrowserElement> results = new List<VMLibraryBrowserElement>();

			// add objects based on selected kind of objects
			foreach(VMLibraryBrowserElement item in objects)
			{
				if ((AdvancedSearchKind == AdvancedSearchKind.Crystal && item.ContainsCrystal) || 
					AdvancedSearchKind == AdvancedSearchKind.Molecule && item.ContainsMolecule)
				{
					results.Add(item);
				}
			}

			return results;
		}

		/// <summary>
		/// Adds a fixed margin around each preview for the item tile. For example, a height of 120
		/// gives a width of 160, so the tile is 178 high and 220 wide. The new height is also saved
		/// to preferences.
		/// </summary>
		private void OnPreviewHeightChanged()
		{
			ItemHeight = PreviewHeight + 58;
			ItemWidth = PreviewWidth + 60;
			Preferences.UpdateUserPreference(StaticReflection.GetMemberName(UserPreferences, p => p.FileBrowserPreviewHeight), PreviewHeight);
		}

		/// <summary>
		/// The list is rebuilt through OnSearchChanged, so an active search is rerun in the new
		/// mode. The selection is cleared because the old elements may no longer be listed.
		/// </summary>
		private void OnFlatViewChanged()
		{
			OnSearchChanged();
			SelectedBrowserElements.Clear();
		}

		/// <summary>
		/// Recomputes the status line, re-raises CanExecute on the selection-dependent commands,
		/// and rebuilds the show-path menu header.
		/// </summary>
		private void OnSelectedBrowserElementsChanged()
		{
			if (BrowserElements != null)
			{
				if (SelectedBrowserElements.Count > 0)
				{

					// The notes tile is excluded from the counts. For example, 2 of 5 files
					// selected reads "2 of 5 selected".
					Status = string.Format(CultureInfo.InvariantCulture, "{0} of {1} selected", SelectedBrowserElements.Count, BrowserElements.Count(e => !(e is VMLibraryBrowserNotes)));
				}
				else
				{
					var count = BrowserElements.Count(e => !(e is VMLibraryBrowserNotes));
					if (count == 1) Status = "1 item";
					else Status = string.Format(CultureInfo.InvariantCulture, "{0} items", count);
				}
			}
			VMUtils.RaiseCanExecuteChanged(OpenSelectionCommand);
			VMUtils.RaiseCanExecuteChanged(OpenSelectionNewWindowCommand);
			VMUtils.RaiseCanExecuteChanged(RemoveSelectedItemsCommand);
			VMUtils.RaiseCanExecuteChanged(ShowExplorerCommand);
			VMUtils.RaiseCanExecuteChanged(PreviewCommand);
			VMUtils.RaiseCanExecuteChanged(PresentationCommand);
			VMUtils.RaiseCanExecuteChanged(AddFavouriteCommand);

			IsShowPathMenuEnabled = ShowPathMenuEnabled();
			VMUtils.RaiseCanExecuteChanged(ShowPathCommand);

			if (SelectedBrowserElements.Count == 1)
			{
				var element = SelectedBrowserElements.First();
				if (element.Path != null)
				{
					// The breadcrumb is the file's path with its extension dropped. For a file
					// under a library, the library root is replaced by the library name and each
					// separator by an arrow, for example "Reference ➤ Salts ➤ NaCl". Paths outside
					// the libraries keep their full form.
					var path = Path.Combine(Path.GetDirectoryName(element.Path), Path.GetFileNameWithoutExtension(element.Path));
					if (path.StartsWith(ExamplesPath) || path.StartsWith(ReferencePath) || path.StartsWith(TeachingPath) || path.StartsWith(ThematicPath))
					{
						path = path.Replace(ExamplesPath, "Examples");
						path = path.Replace(ReferencePath, "Reference");
						path = path.Replace(TeachingPath, "Teaching");
						path = path.Replace(ThematicPath, "Thematic");
						path = path.Replace("\\", " ➤ ");
					}
					ShowPathCommandHeader = path;
				}
				else
				{
					// Elements without a path, such as favourite folders and documentation
					// entries, get an empty header.
					ShowPathCommandHeader = string.Empty;
				}
			}
			else ShowPathCommandHeader = "(Please Select an Item)";
		}

		private void OnSelectedCollectionChanged()
		{
			if (Updating) return;

			// Dragging is enabled only inside the favourites tree, which is the only place Drop
			// and CanAcceptData let items be rearranged.
			CanDrag = SelectedCollection != null && (SelectedCollection.IsFavourite || SelectedCollection.BrowserCollection == BrowserCollection.Favourite);

			if (SelectedCollection != null)
			{
				var browserElements = SetBrowserElements(FlatView);
				AddNotesToBrowserElements(browserElements, SelectedCollection.Notes, SelectedCollection.Title);

				// Elements with null Children are plain files and so have no items to count.
				if (SelectedCollection.Children != null)
				{
					OnSelectedBrowserElementsChanged();
				}
				else
				{
					Status = string.Format(CultureInfo.InvariantCulture, "No items");
				}

				// A collection is pushed only if it differs from the last entry. GoBack and
				// GoForward rely on this: they make the target the last entry before selecting it,
				// so it is not pushed twice.
				var last = BackBuffer.LastOrDefault();
				if (last != SelectedCollection)
				{
					// Returning to the root clears the tree highlight of the collection that was
					// shown before.
					if (SelectedCollection == FixedCollections && last != null) last.IsSelected = false;
					BackBuffer.Add(SelectedCollection);
				}

				FindTitle(SelectedCollection);
			}
			else
			{
				// A null selection falls back to the root. This assignment re-enters this method
				// through the setter.
				SelectedCollection = FixedCollections;
			}

			if (SelectedCollection == Reference || SelectedCollection == Favourites)
			{
				// Reference and Favourites already have their own search locations, so the
				// separate "search in selected" option is hidden for them.
				ShowSearchInSelected = false;
			}
			else
			{
				ShowSearchInSelected = true;
			}
		}
		/// <summary>
		/// Walks up the parent chain to the top-level collection under the root, and uses its name
		/// as the window title. For example, a folder Reference\Salts\Chlorides gives the title
		/// "Reference".
		/// </summary>
		private void FindTitle(VMLibraryBrowserElement collection)
		{
			if (collection.Parent == null || collection.Parent == FixedCollections) Title = collection.Title;
			else FindTitle(collection.Parent);
		}
		public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// The notes tile changes width: it takes its own preferred width when shown, or collapses
		/// to one item width when hidden.
		/// </summary>
		private void OnIsFolderNotesVisibleChanged()
		{
			if (Updating) return;

			if (FolderNotesElement == null) return;
			// Assigning a copy gives BrowserElements a new list instance. That passes the setter's
			// Equals check and makes the view redraw the tile at its new width.
			var browserElements = BrowserElements.ToList(); 

			if (IsFolderNotesVisible)
			{
				FolderNotesWidth = FolderNotesElement.FolderNotesWidth;
			}
			else
			{
				FolderNotesWidth = ItemWidth;
			}

			BrowserElements = browserElements;
			Preferences.UpdateUserPreference(StaticReflection.GetMemberName(UserPreferences, p => p.FileBrowserShowFolderNotes), IsFolderNotesVisible);
		}

		/// <summary>
		/// The library is read from the "Structures\&lt;name&gt;" folder next to the executable. A
		/// missing directory is only logged, and the collection is still added, empty.
		/// </summary>
		private void LoadCollection(ref VMLibraryBrowserElement collection, string name, ref string path, BrowserCollection browserCollection)
		{
			path = Path.Combine(VMUtils.GetExecutingPath(), string.Format("Structures\\{0}", name));
			if (!Directory.Exists(path)) WindowLogger.Instance.InfoFormat("Could not find Library directory in: {0}", path);
			collection = new VMLibraryBrowserCollection(name, browserCollection, path);
			GetFileSystemEntries(collection, path);
			Collections.Add(collection);
		}
		#endregion

		#region Recent

		private void RecentFilesManager_NewFileEvent(object sender, EventArgs e)
		{
			ReloadRecentFiles(true);
		}

		

		/// <summary>
		/// Rebuilds the Recent children from a freshly loaded recent-files list. When previews is
		/// true, the preview worker is signalled one second later on a task continuation.
		/// </summary>
		private void ReloadRecentFiles(bool previews)
		{
			Logger.Instance.Debug("Updating recent files");
			SmartRecentFilesManager recentFileManager = new SmartRecentFilesManager();
			recentFileManager.Load();
			
			Recent.Clear();

			foreach (string file in recentFileManager.Files)
			{
				Recent.AddChildren(new VMLibraryBrowserElement(Path.GetFileNameWithoutExtension(file), Recent.BrowserCollection, file) { HasToGeneratePreview = true });
			}

			if (previews)
			{
				Task.Delay(1000).ContinueWith(_ => 
				{
					GeneratePreviews();
				});
			}
			Logger.Instance.Debug("End updating recent files");
		}
		#endregion

		#region Folders and Files

		/// <summary>
		/// Recursively mirrors a directory tree under element. Subfolders become child nodes, files
		/// with an extension known to FileImporter become leaves, and every other file is skipped.
		/// </summary>
		private void GetFileSystemEntries(VMLibraryBrowserElement element, string path)
		{
			if (!Directory.Exists(path)) return;

			var files = Directory.EnumerateFileSystemEntries(path);

			foreach (string file in files)
			{
				var attributes = File.GetAttributes(file);
				if (attributes.HasFlag(FileAttributes.Directory))
				{
					VMLibraryBrowserElement child = new VMLibraryBrowserElement(Path.GetFileName(file), element.BrowserCollection, file);

					// Empty array to set the HasChildren to true and add the directory to the library
					child.AddChildren(null);
					element.AddChildren(child);

					// Recursively GetFileSystemEntries on the directory to create the trew
					GetFileSystemEntries(child, file);
				}
				else
				{
					// A file named folder.txt (in any letter case) is not listed. Its text becomes
					// the notes of the folder that contains it.
					if (Path.GetFileName(file).ToLower() == "folder.txt")
					{
						element.Notes = File.ReadAllText(file);
                        continue;
					}
					
                    string ext = Path.GetExtension(file).ToLower();

                    if (FileImporter.IsKnowExtension(ext))
					{
						VMLibraryBrowserElement child = new VMLibraryBrowserElement(Path.GetFileNameWithoutExtension(file), element.BrowserCollection, file);
						element.AddChildren(child);
					}
				}
			}
		}

		/// <summary>
		/// Only wakes the worker. The worker then redraws high-resolution previews for all six
		/// collections, presumably only for elements flagged HasToGeneratePreview.
		/// </summary>
		private void GeneratePreviews()
		{
			PreviewsEvent.Set();
		}

		/// <summary>
		/// Runs once per OnOpen. It first makes low-resolution previews and metadata for recent
		/// files, loads metadata for the libraries and then the favourites, and afterwards loops
		/// waiting on PreviewsEvent until ClosePreviewsThread is set.
		/// </summary>
		private void DoPreviewsThread()
		{
			try
			{
				PreviewsThreadCancellation = new CancellationTokenSource();
				var cancellationToken = PreviewsThreadCancellation.Token;

				Stopwatch sw = Stopwatch.StartNew();

				// Update recent files
				Recent.CreatePreview(false, PreviewGraphicsEngine, cancellationToken);

				Recent.LoadMetadata(false);
				// Recent items are processed in parallel. Each item checks the close flag, so a
				// closing window skips work not yet started.
				Parallel.ForEach(Recent.Children, element =>
				{
					if (!ClosePreviewsThread)
					{
						element.LoadMetadata(false);
						element.CreatePreview(false, PreviewGraphicsEngine, cancellationToken);
					}
				});

				// Update examples, reference and teaching libraries
				var libraries = UnrollElements(new[] { Examples, Reference, Teaching, Thematic }, true).ToList();
				Parallel.ForEach(libraries, element =>
				{
					if (!ClosePreviewsThread)
					{
						element.LoadMetadata(false);
					}
				});

				// The first placeholder is the elapsed seconds and the second is the number of
				// library elements.
				Logger.Instance.DebugFormat("Generate {1} previews for file browser in {0} s", sw.Elapsed.TotalSeconds, libraries.Count);

				// Update favourites
				var favourites = UnrollElements(new[] { Favourites }, true).ToList();
				foreach (var element in favourites)
				{
					if (ClosePreviewsThread) break;
					element.LoadMetadata(false);
				}

				while (!ClosePreviewsThread)
				{
					PreviewsEvent.WaitOne();
					if (!ClosePreviewsThread)
					{
						try
						{
							// Load higher resolution previews when needed for this collections
							Recent.CreatePreview(true, PreviewGraphicsEngine, cancellationToken);
							Favourites.CreatePreview(true, PreviewGraphicsEngine, cancellationToken);
							Examples.CreatePreview(true, PreviewGraphicsEngine, cancellationToken);
							Reference.CreatePreview(true, PreviewGraphicsEngine, cancellationToken);
							Teaching.CreatePreview(true, PreviewGraphicsEngine, cancellationToken);
							Thematic.CreatePreview(true, PreviewGraphicsEngine, cancellationToken);
						}
						catch (Exception e)
						{
							Logger.Instance.WarnFormat("Generate previews exception: {0}", e.ToString());
						}
					}
				}
			}
			catch(Exception e)
			{
				Logger.Instance.WarnFormat("Generate previews exception: {0}", e.ToString());
			}
		}

		/// <summary>
		/// Builds a lazy sequence of the given elements followed by the contents of each folder,
		/// recursively. For [A(f1, f2), f3], the result is f3, f1, f2 without folders, and A, f3,
		/// f1, f2 with them.
		/// </summary>
		private IEnumerable<VMLibraryBrowserElement> UnrollElements(IEnumerable<VMLibraryBrowserElement> elements, bool includeFolders = false)
		{

			var ret = includeFolders ? elements : elements.Where(e => !e.IsDirectory);
			foreach (var element in elements.Where(e => e.IsDirectory))
			{
				ret = ret.Concat(UnrollElements(element.Children,includeFolders));
			}
			return ret;
		}

		/// <summary>
		/// Returns a new list for the current selection (empty if there is none), which callers may
		/// insert the notes tile into. The preview worker is signalled on every call.
		/// </summary>
		private IList<VMLibraryBrowserElement> SetBrowserElements(bool flatView, bool includeFolders = false)
		{
			ShowMessage = false;
			MessageText = string.Empty;

			// this array becomes either the browser elements of the selected collection
			// or the browser elements found after searching the given text
			IList<VMLibraryBrowserElement> browserElements = Enumerable.Empty<VMLibraryBrowserElement>().ToList();

			if (SelectedCollection != null)
			{
				if (SelectedCollection == Documentation)
				{
					// Documentation entries keep their fixed order and never get a generated
					// preview.
					browserElements = SelectedCollection.Children.ToList();
					foreach (var element in browserElements)
					{
						element.HasToGeneratePreview = false;
					}
				}
				else
				{
					if (flatView == false)
					{
						// Tree view lists only the direct children, sorted by the element
						// comparer.
						browserElements = SelectedCollection.Children.OrderBy(e => e, new VMFileBrowserElementComparer()).ToList();
					}
					else
					{
						// unroll all elements in the treeview; result is all files in alfabetical order (directories are excluded)
						if (!includeFolders)
						{
							browserElements = UnrollElements(SelectedCollection.Children, includeFolders).OrderBy(e => e, new VMFileBrowserElementComparer()).ToList();
						}
						else
						{
							// The search path, which includes folders, is left unsorted, so
							// folders and files keep their tree walk order.
							browserElements = UnrollElements(SelectedCollection.Children, includeFolders).ToList();
						}
					}

					foreach (var element in browserElements)
					{
						element.HasToGeneratePreview = true;
					}
				}

				GeneratePreviews();

				// Empty favourites and recent lists show a hint instead of a blank area. Other
				// empty collections show nothing.
				if (browserElements.Count() == 0)
				{
					if (SelectedCollection.BrowserCollection == BrowserCollection.Favourite)
					{
						MessageText = "Drag your favourite files or folders into this space";
						ShowMessage = true;
					}
					else if (SelectedCollection.BrowserCollection == BrowserCollection.Recent)
                    {
                        MessageText = "Recently-opened files will appear here";
                        ShowMessage = true;
                    }
                }
			}
			return browserElements;
		}

		/// <summary>
		/// Puts a notes tile at index 0 of the given list when there is either notes text or a
		/// title, then publishes the list. The list passed in is changed in place.
		/// </summary>
		private void AddNotesToBrowserElements(IList<VMLibraryBrowserElement> browserElements,string notes, string title)
		{
			bool containsNote = (!string.IsNullOrEmpty(notes) || !string.IsNullOrEmpty(title));
			
			if (containsNote)
			{
				FolderNotesElement = new VMLibraryBrowserNotes(title, notes);

				if (!IsFolderNotesVisible)
					FolderNotesWidth = ItemWidth;
				else
					FolderNotesWidth = FolderNotesElement.FolderNotesWidth;
				
				containsNote = containsNote && IsFolderNotesVisible;
				browserElements.Insert(0, FolderNotesElement);
				BrowserElements = browserElements;
			}
			else
			{
				BrowserElements = browserElements;
				FolderNotesElement = null;
			}
		}

		/// <summary>
		/// Stores the whole favourites tree in preferences. It is called after every favourites
		/// edit and also from a background thread for renames.
		/// </summary>
		private void SaveFavourites()
		{
			var favourites = new List<CMFileBrowserElement>();
			foreach (var child in Favourites.Children)
			{
				favourites.Add(FromBrowserToPreferences(child));
			}
			Preferences.UpdateUserPreference(StaticReflection.GetMemberName(UserPreferences, p => p.Favourites), favourites);
		}

		/// <summary>
		/// Folders are saved with their title and children, and files with only their path. For
		/// example, a folder "Salts" holding NaCl becomes { Title = "Salts", Children = [{ Path =
		/// NaCl's path }] }.
		/// </summary>
		private CMFileBrowserElement FromBrowserToPreferences(VMLibraryBrowserElement element)
		{
			if (element.IsDirectory)
			{
				var c = new CMFileBrowserElement { Title = element.Title };
				var children = new List<CMFileBrowserElement>();
				foreach (var child in element.Children)
				{
					children.Add(FromBrowserToPreferences(child));
				}
				c.Children = children;
				return c;
			}
			else
			{
				return new CMFileBrowserElement { Path = element.Path };
			}
		}

		private void LoadFavourites()
		{
			foreach (var element in UserPreferences.Favourites)
			{
				var child = FromFavouriteToBrowser(element);
				if (child != null) Favourites.AddChildren(child);
			}
		}

		/// <summary>
		/// A stored element with Children is a folder. A file whose path no longer exists is logged
		/// and dropped, while folders are kept even when all of their files are gone.
		/// </summary>
		private VMLibraryBrowserElement FromFavouriteToBrowser(CMFileBrowserElement element)
		{
			if (element.Children != null)
			{
				var c = new VMLibraryBrowserElement(element.Title, BrowserCollection.Favourite, null) { IsFavourite = true };
				c.AddChildren(null);

				foreach (var child in element.Children)
				{
					var ch = FromFavouriteToBrowser(child);
					if (ch != null) c.AddChildren(ch);
				}

				return c;
			}
			else
			{
				if (!File.Exists(element.Path))
				{
					Logger.Instance.WarnFormat("Could not find favourite file: {0}", element.Path);
					return null;
				}
				return new VMLibraryBrowserElement(Path.GetFileNameWithoutExtension(element.Path), BrowserCollection.Favourite, element.Path) { IsFavourite = true };
			}
		}

		/// <summary>
		/// Documentation entries have no path. Each one carries an icon key and an application
		/// command that runs when it is opened.
		/// </summary>
		private void LoadDocumentation()
		{
			Documentation.CreatePreview(false, PreviewGraphicsEngine, default);

			// Load notes from folder.txt
			var fname = Path.Combine(VMUtils.GetExecutingPath(), "Structures\\Documentation\\folder.txt");
			if (File.Exists(fname)) Documentation.Notes = File.ReadAllText(fname);

			var userguide = new VMLibraryBrowserElement("User's Guide", BrowserCollection.Documentation, null, "UsersGuide", AppData.UsersGuideCommand);
			var tutorial = new VMLibraryBrowserElement("Self-Guided Tutorials", BrowserCollection.Documentation, null, "SelfGuidedTutorials", AppData.TutorialCommand);
			var films = new VMLibraryBrowserElement("Video Tour", BrowserCollection.Documentation, null, "FilmStripVertical", AppData.QuickTourCommand);
            var videoTutorials = new VMLibraryBrowserElement("Video Tutorials", BrowserCollection.Documentation, null, "FilmStripVertical", AppData.VideoTutorialsCommand);
            var help = new VMLibraryBrowserElement("Help Index", BrowserCollection.Documentation, null, "HelpIcon", AppData.HelpCommand);
			var releaseNotes = new VMLibraryBrowserElement("Release Notes", BrowserCollection.Documentation, null, "ReleaseNotes", AppData.ReleaseNotesCommand);
			var news = new VMLibraryBrowserElement("News", BrowserCollection.Documentation, null, "News", AppData.NewsCommand);
			var updates = new VMLibraryBrowserElement("Updates", BrowserCollection.Documentation, null, "Download", AppData.UpdatesCommand);
			var register = new VMLibraryBrowserElement("Register", BrowserCollection.Documentation, null, "Registration", AppData.RegisterCommand);
			var newsletter = new VMLibraryBrowserElement("Subscribe to Newsletter", BrowserCollection.Documentation, null, "Newsletter", AppData.NewsletterCommand);
			var requestSupport = new VMLibraryBrowserElement("Request Support", BrowserCollection.Documentation, null, "QuestionBubble", AppData.RequestTechnicalSupportCommand);

			Documentation.AddChildren(userguide);
            Documentation.AddChildren(tutorial);
            Documentation.AddChildren(films);
            Documentation.AddChildren(videoTutorials);
			Documentation.AddChildren(help);
			Documentation.AddChildren(releaseNotes);
			Documentation.AddChildren(news);
			Documentation.AddChildren(updates);
			Documentation.AddChildren(register);
			Documentation.AddChildren(newsletter);
			Documentation.AddChildren(requestSupport);
		}
		#endregion

		#region Drag and drop

		/// <summary>
		/// Handles three kinds of drop: files from the shell, one browser element, or several
		/// browser elements. Afterwards favourites are saved, the view is rebuilt and previews are
		/// requested.
		/// </summary>
		public override void Drop(IDropInfo dropInfo)
		{
			var targetBrowserElement = dropInfo.TargetItem as VMLibraryBrowserElement;
			var targetCollection = targetBrowserElement != null ? targetBrowserElement : SelectedCollection;
			// Dropping onto a file (an element with null Children) is redirected to the collection
			// being shown.
			if (targetCollection.Children == null) targetCollection = SelectedCollection;

			if (dropInfo.Data is IDataObject data && data.GetDataPresent(DataFormats.FileDrop))
			{
				int index = dropInfo.InsertIndex;
				string[] files = (string[])data.GetData(DataFormats.FileDrop);
				if (files != null)
				{
					Mouse.OverrideCursor = Cursors.Wait;
					foreach (string file in files)
					{
						if (Directory.Exists(file))
						{
							// A dropped directory becomes a favourite folder filled by scanning
							// the disk. Unlike the library scan, dropped single files are not
							// filtered by extension.
							var browserCollection = new VMLibraryBrowserCollection(Path.GetFileName(file), BrowserCollection.Favourite, null) { IsFavourite = true };
							targetCollection.AddChildren(browserCollection);
							GetFileSystemEntries(browserCollection, file);
						}
						else
						{
							var browserElement = new VMLibraryBrowserElement(Path.GetFileNameWithoutExtension(file), BrowserCollection.Favourite, file) { IsFavourite = true };
							targetCollection.AddChildren(browserElement);
						}
					}
					Mouse.OverrideCursor = null;
				}
			}
			else if (dropInfo.Data is VMLibraryBrowserElement element)
			{
				// Internal moves take the element out of the collection being shown before adding
				// it to the target.
				SelectedCollection.RemoveChildren(element);
				targetCollection.AddChildren(element);
			}
			else if (dropInfo.Data is IEnumerable<VMLibraryBrowserElement> elements)
			{
				foreach (var item in elements)
				{
					SelectedCollection.RemoveChildren(item);
					targetCollection.AddChildren(item);
				}
			}
			else
			{
				base.Drop(dropInfo);
			}

			SaveFavourites();
			OnSelectedCollectionChanged();
			GeneratePreviews();
		}

		protected override bool CanAcceptData(IDropInfo dropInfo)
		{
			var targetBrowserElement = dropInfo.TargetItem as VMLibraryBrowserElement;

			// An element cannot be dropped onto itself. Tree targets accept drops only when they
			// are the Favourites root or a favourite folder.
			if (dropInfo.TargetItem == dropInfo.Data) return false;
			if (targetBrowserElement != null)
			{
				if (targetBrowserElement == Favourites || targetBrowserElement.IsFavourite) return true;
				return false;
			}

			var targetCollection = dropInfo.TargetCollection.Cast<VMLibraryBrowserElement>();
			if (targetCollection != null)
			{
				return targetCollection != Collections;
			}
			return false;
		}

		public override void DragOver(IDropInfo dropInfo)
		{
			// Files
			if((dropInfo.Data as IDataObject)?.GetDataPresent(DataFormats.FileDrop) == true ||
				dropInfo.Data is VMLibraryBrowserElement || dropInfo.Data is IEnumerable<VMLibraryBrowserElement>)
			{
				var targetBrowserElement = dropInfo.TargetItem as VMLibraryBrowserElement;
				// A highlighted move is shown only over a folder-like target that accepts the
				// data. Otherwise the base handler decides, for example to show an insertion line
				// between items.
				if (CanAcceptData(dropInfo) && (targetBrowserElement != null && targetBrowserElement.Children != null))
				{
					dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
					dropInfo.Effects = DragDropEffects.Move;
				}
				else
				{
					base.DragOver(dropInfo);
				}
			}
			else // Commands (External links)
			{
				base.DragOver(dropInfo);
			}
		}

		#endregion

		#region Commands

		/// <summary>
		/// Starts another copy of the running executable, with the file's full path quoted as its
		/// only argument.
		/// </summary>
		private void OpenInNewWindow(string path)
		{
			var p = new Process
			{
				StartInfo = new ProcessStartInfo(VMUtils.GetExecutingAssembly().Location, "\"" + Path.GetFullPath(path) + "\"")
			};
            VMUtils.OpenProcessWithWaitingCursor(p);
        }

		/// <summary>
		/// Folders open as the new selection. Documentation entries run their command. Files either
		/// open in a separate process (holding Alt also closes the browser) or are published to the
		/// host, after which the browser closes.
		/// </summary>
		private void OnOpenItemCommand(object o)
		{
			if (!(o is VMLibraryBrowserElement element))
			{
				Logger.Instance.ErrorFormat("OnOpenItemCommand with null parameter");
				return;
			}

			if (element.Children != null)
			{
				SelectedCollection = o as VMLibraryBrowserElement;
				SelectedCollection.IsSelected = true;
			}
			else
			{
				if (element.BrowserCollection == BrowserCollection.Documentation)
				{
					element.Command?.Execute(null);
				}
				else
				{
					if (OpenInWindow)
					{
						OpenInNewWindow(element.Path);
						if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
						{
							Close = true;
						}
					}
					else
					{
						OpenFileEvent.Publish(new[] { element.Path });
						Close = true;
					}
				}
			}
		}

		/// <summary>
		/// Example: with back [Recent, Reference, Salts], Salts moves to forward, Reference is
		/// selected, and back becomes [Recent, Reference]. Reference is already last there, so the
		/// selection handler does not push it again. With one entry left, that entry moves to
		/// forward and the selection stays.
		/// </summary>
		private void OnGoBackCommand()
		{
			var element = BackBuffer.LastOrDefault();
			if (element != null)
			{
				ForwardBuffer.Add(element);
				BackBuffer.RemoveAt(BackBuffer.Count - 1);
				var e2 = BackBuffer.LastOrDefault();
				if (e2 != null)
				{
					SelectedCollection.IsSelected = false;
					SelectedCollection = e2;
					SelectedCollection.IsSelected = true;
				}
			}
		}

		/// <summary>
		/// The target is pushed onto BackBuffer before it is selected, so the selection handler
		/// finds it already last and does not add it a second time.
		/// </summary>
		private void OnGoForwardCommand()
		{
			var element = ForwardBuffer.LastOrDefault();
			if (element != null)
			{
				BackBuffer.Add(element);
				ForwardBuffer.RemoveAt(ForwardBuffer.Count - 1);
				SelectedCollection.IsSelected = false;
				SelectedCollection = element;
				SelectedCollection.IsSelected = true;
			}
		}
		/// <summary>
		/// Publishes one open event per file, recursing into folders.
		/// </summary>
		private void OpenElement(VMLibraryBrowserElement element)
		{
			if (element.Children != null)
			{
				foreach (var child in element.Children)
				{
					OpenElement(child);
				}
			}
			else
			{
				OpenFileEvent.Publish(new[] { element.Path });
			}
		}

		/// <summary>
		/// Selected folders contribute every file beneath them, and all paths go out in one open
		/// event.
		/// </summary>
		private void OnOpenSelectionCommand()
		{
			var elements = UnrollElements(SelectedBrowserElements);
			OpenFileEvent.Publish(elements.Select(e => e.Path));

			if(!OpenInWindow)
				Close = true;
		}

		/// <summary>
		/// Each selected file opens in its own process. Selected folders are skipped rather than
		/// unrolled.
		/// </summary>
		private void OnOpenSelectionNewWindowCommand()
		{
			foreach (var element in SelectedBrowserElements)
			{
				if (element.Children == null)
				{
					if (element.BrowserCollection == BrowserCollection.Documentation)
					{
						element.Command?.Execute(null);
					}
					else
					{
						OpenInNewWindow(element.Path);
					}
				}
			}
		}

		private void OnNewDocumentCommand()
		{
			Process.Start(VMUtils.GetExecutingAssembly().Location, AppData.EmptyArgument);
		}

		private void OnOpenOtherCommand()
		{
			OpenFileDialog dialog = VMUtils.BuildOpenFileDialog(false);

			if (dialog.ShowDialog() == true)
			{
				Process.Start(VMUtils.GetExecutingAssembly().Location, "\"" + dialog.FileName + "\"");
			}
		}

		/// <summary>
		/// Only favourite folders reach this command. The folder is removed from its parent,
		/// favourites are saved, and the parent becomes the shown collection.
		/// </summary>
		private void OnRemoveSelectedCollectionCommand()
		{
			var favourite = SelectedCollection.IsFavourite;
			var parent = SelectedCollection.Parent;
			if (parent == null) return;
			parent.RemoveChildren(SelectedCollection);
			if (favourite) SaveFavourites();
			SelectedCollection = parent;
			SelectedCollection.IsSelected = true;
			var browserElements = SetBrowserElements(FlatView);
			AddNotesToBrowserElements(browserElements, SelectedCollection.Notes, SelectedCollection.Title);
		}
		/// <summary>
		/// Items are removed only from the collection being shown. Favourites are saved when that
		/// collection belongs to the favourites tree.
		/// </summary>
		private void OnRemoveSelectedItemsCommand()
		{
			foreach (var element in SelectedBrowserElements)
			{
				SelectedCollection.RemoveChildren(element);
			}

			if (SelectedCollection == Favourites || SelectedCollection.IsFavourite) SaveFavourites();
			var browserElements = SetBrowserElements(FlatView);
			AddNotesToBrowserElements(browserElements, SelectedCollection.Notes, SelectedCollection.Title);
		}

		private void OnClearRecentFilesCommand()
		{
			SmartRecentFilesManager.Clear();
			ReloadRecentFiles(false);

			if(SelectedCollection == Recent)
			{
				var browserElements = SetBrowserElements(FlatView);
				AddNotesToBrowserElements(browserElements, SelectedCollection.Notes, SelectedCollection.Title);
			}
		}

		private void OnCloseBrowserCommand()
		{
			Close = true;
		}

		/// <summary>
		/// Opens the directory that contains each selected element through the shell. Elements
		/// whose directory does not exist are skipped.
		/// </summary>
		private void OnShowExplorerCommand()
		{
			foreach(var element in SelectedBrowserElements)
				if(Directory.Exists(Path.GetDirectoryName(element.Path))) Process.Start(Path.GetDirectoryName(element.Path));
		}

		/// <summary>
		/// Creates a favourite folder titled "Folder" in the current collection and moves any
		/// selected items into it.
		/// </summary>
		private void OnNewFolderCommand()
		{
			var newFolder = new VMLibraryBrowserElement("Folder", SelectedCollection.BrowserCollection, null) { IsFavourite = true };
			newFolder.AddChildren(null);
			SelectedCollection.AddChildren(newFolder);
			newFolder.CreatePreview(true, null, default);

			// Add selected browse elements to new folder
			if (SelectedBrowserElements != null && SelectedBrowserElements.Count > 0)
			{
				// The selection is copied first, so changes to SelectedBrowserElements while items
				// are moved do not affect the loop.
				var list = new List<VMLibraryBrowserElement>();
				foreach (var item in SelectedBrowserElements)
				{
					item.IsSelected = false;
					list.Add(item);
				}
				
				foreach (var item in list)
				{
					SelectedCollection.RemoveChildren(item);
					newFolder.AddChildren(item);
				}
			}

			var browserElements = SetBrowserElements(FlatView);
			AddNotesToBrowserElements(browserElements, SelectedCollection.Notes, SelectedCollection.Title);
			SaveFavourites();
		}

		/// <summary>
		/// The graph view settings are read again after the preferences window is shown, so changes
		/// made there reach the embedded viewer.
		/// </summary>
		private void OnPreferencesCommand()
		{
			NavigationService.ShowPreferencesWindow(false);
			LoadGraphViewPreferences();
		}

		private void LoadGraphViewPreferences()
		{
			VMLibraryBrowserViewer.GraphView.GraphicsEngine.UseFastRotationMode = UserPreferences.UseFastRotationMode;
			VMLibraryBrowserViewer.GraphView.GraphicsEngine.TurnOffDepthFadingOnFastRotation = UserPreferences.TurnOffDepthFadingOnFastRotation;
			VMLibraryBrowserViewer.GraphView.AnimationTimerPerStructure = UserPreferences.AnimationTimePerStructure;
			VMLibraryBrowserViewer.GraphView.AnimationLoopBackAndForth = UserPreferences.AnimationLoopBackAndForth;
		}
		/// <summary>
		/// The viewer gets every file in the current list, excluding folders and the notes tile. It
		/// opens the given element, or the first selected one when the command has no parameter,
		/// and a folder parameter loads nothing.
		/// </summary>
		private void OnPreviewCommand(object o)
		{
			var element = o as VMLibraryBrowserElement;
			VMLibraryBrowserViewer.SetElements(BrowserElements.Where(e => !e.IsDirectory && !e.IsNote));
			IsViewerVisible = true;
			if (element == null)
				VMLibraryBrowserViewer.LoadLibraryBrowserElement(SelectedBrowserElements.First());
			else
				if(!element.IsDirectory) VMLibraryBrowserViewer.LoadLibraryBrowserElement(element);
		}
		/// <summary>
		/// The first call opens the viewer maximized, moves to the first item and starts the timer.
		/// Later calls toggle the running presentation and switch the window between normal and
		/// maximized to match.
		/// </summary>
		private void OnPresentationCommand()
		{
			if (!IsViewerVisible)
			{
				VMLibraryBrowserViewer.SetElements(BrowserElements.Where(e => !e.IsDirectory && !e.IsNote));
				IsViewerVisible = true;
				WindowState = WindowState.Maximized;
				VMLibraryBrowserViewer.GoForwardCommand.Execute(null);
                VMLibraryBrowserViewer.StartPresentationTimer();
            }
            else
            {
                if (VMLibraryBrowserViewer.IsPresentationRunning())
                {
                    WindowState = WindowState.Normal;
                }
                else
                {
                    WindowState = WindowState.Maximized;
                }
                VMLibraryBrowserViewer.PresentationCommand.Execute(null);
            }

		}

		/// <summary>
		/// Only files that still exist and are not already among the top-level favourites (matched
		/// by path) are added. Files inside favourite subfolders are not checked for duplicates.
		/// </summary>
		private void OnAddFavouriteCommand()
		{
			Mouse.OverrideCursor = Cursors.Wait;
			var files = SelectedBrowserElements.Where(s => !s.IsDirectory);
			foreach(var file in files)
			{
				string path = file.Path;
				if(File.Exists(path))
				{
					if(!Favourites.Children.Select(e => e.Path).Contains(path))
					{
						var element = new VMLibraryBrowserElement(Path.GetFileNameWithoutExtension(path), BrowserCollection.Favourite, path) { IsFavourite = true };
						Favourites.AddChildren(element);
					}
				}
			}
			SaveFavourites();
			OnSelectedCollectionChanged();
			GeneratePreviews();
			Mouse.OverrideCursor = null;
		}


		/// <summary>
		/// Same rules as OnAddFavouriteCommand for a single element, but the shown list is not
		/// rebuilt. Favourites are saved even when nothing was added.
		/// </summary>
		private void OnAddElementToFavouriteCommand(object o)
		{
			var element = o as VMLibraryBrowserElement;

			string path = element.Path;
			if (File.Exists(path))
			{
				if (!Favourites.Children.Select(e => e.Path).Contains(path))
				{
					var e = new VMLibraryBrowserElement(Path.GetFileNameWithoutExtension(path), BrowserCollection.Favourite, path) { IsFavourite = true };
					Favourites.AddChildren(e);
				}
			}

			SaveFavourites();
			GeneratePreviews();
		}

		public void CloseViewer()
		{
			VMLibraryBrowserViewer.OnClose();
			IsViewerVisible = false;
			WindowState = WindowState.Normal;
		}
		private void OnCloseViewerCommand()
		{
			CloseViewer();
		}

		/// <summary>
		/// A selected item whose folder is the shown collection just beeps. An item found in
		/// another folder under the Structures directory is shown in that folder, and anything
		/// outside it opens in the shell instead.
		/// </summary>
		private void OnShowPathCommand()
		{
			var selectedItem = SelectedBrowserElements.FirstOrDefault();
			if (selectedItem == null) return;

			var parent = selectedItem.Parent;
			if (parent == SelectedCollection)
			{
				// We are already in the current Collection
				Console.Beep();
			}
			else
			{
				var path = Path.Combine(VMUtils.GetExecutingPath(), "Structures\\");
				if (Directory.Exists(parent.Path))
				{
					var searchParent = parent.Path;
					if (searchParent.StartsWith(path))
					{
						SelectedCollection = parent;
					}
					else
					{
						OnShowExplorerCommand();
					}
				}
				else if (parent == Recent || parent == Favourites)
				{
					// Its a file
					var filePath = selectedItem.Path;
					if (filePath.StartsWith(path))
					{
						SelectedCollection = parent;
					}
					else
					{
						OnShowExplorerCommand();
					}
				}
			}
		}

		/// <summary>
		/// Requires exactly one selected item whose folder is neither the shown collection nor
		/// Documentation.
		/// </summary>
		private bool OnShowPathCommandCanExecute()
		{
			if (SelectedBrowserElements.Count == 1)
			{
				var selectedItem = SelectedBrowserElements.First();
				var parent = selectedItem.Parent;
				if (parent == SelectedCollection || parent == Documentation)
				{
					return false;
				}
				else return true;
			}
			else return false;
		}

		/// <summary>
		/// Drives the menu item's enabled state separately from CanExecute. It needs exactly one
		/// selected item, outside Documentation, whose path is an existing file.
		/// </summary>
		public bool ShowPathMenuEnabled()
		{
			var enabled = false;
			if (SelectedBrowserElements.Count == 1)
			{
				var selectedItem = SelectedBrowserElements.FirstOrDefault();
				if (selectedItem != null)
				{
					var parent = selectedItem.Parent;
					if (parent != Documentation)
					{
						if (File.Exists(selectedItem.Path)) enabled = true;
					}
				}
			}

			return enabled;
		}

		#endregion
	}
}
