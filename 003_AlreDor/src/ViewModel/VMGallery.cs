/*
 * Drives a start-up gallery: it loads user preferences, builds a tree of gallery elements and
 * exposes the items of the chosen collection as BrowserElements for the view. The tree holds
 * recent files, bundled folders under Bundle\Gallery beside the executable, and fixed
 * documentation and support entries. A hidden root ("All") holds each top-level collection, so a
 * saved selection can be found again and a nested folder's title traced to its collection.
 * Changing the selection rebuilds the list and signals a background thread that creates previews.
 * OnOpen starts that thread and restores the selection; OnClose stops and joins it and saves the
 * selection. Opening an item runs its command, shows a web video, or starts the same executable
 * with the file path.
 */
using AlreDor.Files;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using AlreDor.View;
using CMUtils;
using Prism.Commands;
using Prism.Ioc;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AlreDor.ViewModel
{
    [AddINotifyPropertyChangedInterface]
    public partial class VMGallery : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Top-level collections in the order the constructor adds them: Recent, Examples,
        /// Animations, 3D Stereo, Video Tutorials, Self-Guided Tutorial, Documentation, Support.
        /// LoadCollection adds the bundled ones itself.
        /// </summary>
        public ObservableCollection<VMGalleryElement> Collections { get; private set; }
        public VMGalleryElement SelectedCollection { get; set; }
        public VMGalleryElement SelectedBrowserElement { get; set; }
        /// <summary>
        /// Replaced with a new list by SetBrowserElements on every selection change and after a
        /// removal, so the view sees a new list rather than changes to an existing one.
        /// </summary>
        public IList<VMGalleryElement> BrowserElements { get; private set; }

        public ICommand CloseCommand { get; private set; }
        public ICommand PreferencesCommand { get; private set; }
        public ICommand ShowSymmetryExplorerCommand { get; private set; }
        public ICommand RemoveSelectedCollectionCommand { get; private set; }
        public ICommand OpenItemCommand { get; private set; }

        /// <summary>
        /// True by default, so the contents of nested folders are unrolled into one list instead of
        /// showing folders.
        /// </summary>
        public bool FlatView { get; set; }

        public double PreviewHeight { get; set; }
        /// <summary>
        /// Keeps a 4:3 preview; for example, a height of 90 gives a width of 120.
        /// </summary>
        public double PreviewWidth => PreviewHeight * 4 / 3;

        /// <summary>
        /// Set only by OnPreviewHeightChanged, which derives both from the preview size.
        /// </summary>
        public double ItemHeight { get; private set; }
        public double ItemWidth { get; private set; }

        public string Title { get; private set; }
        public ICommand OpenSelectionCommand { get; private set; }
        public ICommand NewDocumentCommand { get; private set; }
        public ICommand OpenCommand { get; private set; }
        public ICommand StructuresLibraryCommand { get; private set; }

        public WindowState WindowState { get; set; }
        public bool OpenInWindow { get; set; }
        /// <summary>
        /// Setting this to true asks the view to close; CloseCommand sets it, and so does opening
        /// an item with Alt held.
        /// </summary>
        public bool Close { get; set; }
        public bool ShowMessage { get; set; }
        public string MessageText { get; set; }
        /// <summary>
        /// Written on the UI thread and polled by the previews thread; OnOpen resets it so the
        /// gallery can be reopened after OnClose.
        /// </summary>
        private bool ClosePreviewsThread = false;
        /// <summary>
        /// Wakes the previews thread; every request for new previews ends in a Set on this event.
        /// </summary>
        private AutoResetEvent PreviewsEvent = new AutoResetEvent(false);

        public bool ShowGalleryAtStartup
        {
            get => UserPreferences.ShowGalleryAtStartup;
            // The setter writes into the loaded preferences and also persists the change; the
            // preference key is taken from the property expression rather than from a string
            // literal.
            set
            {
                if (ShowGalleryAtStartup == value) { return; }

                UserPreferences.ShowGalleryAtStartup = value;
                Preferences.UpdateUserPreference(StaticReflection.GetMemberName<CMPreferences>(UserPreferences, p => p.ShowGalleryAtStartup), ShowGalleryAtStartup);
            }
        }

        /// <summary>
        /// Root of the collection tree, of kind None and never added to Collections. OnOpen
        /// searches below it, and FindTitle stops at its direct children.
        /// </summary>
        private VMGalleryElement FixedCollections;
        private VMGalleryElement Examples;
        private VMGalleryElement Animations;
        private VMGalleryElement Stereo;
        private VMGalleryElement Tutorial;
        private VMGalleryElement VideoTutorials;
        private VMGalleryElement Recent;
        private VMGalleryElement Documentation;
        private VMGalleryElement Support;

        private CMUtils.Preferences<CMPreferences> Preferences;
        private CMPreferences UserPreferences => Preferences.UserPreferences;

        /// <summary>
        /// Shared by both tutorial loads, so after the constructor it holds the Self-Guided
        /// Tutorial folder, which is loaded last.
        /// </summary>
        private string ReferencePath;
        private string ExamplesPath;
        private string AnimationsPath;
        private string StereoPath;
        private Thread PreviewsThread;
        private CancellationTokenSource PreviewsThreadCancellation;

        public VMGallery()
        {
            // Loaded first because ShowGalleryAtStartup and the preview height at the end of the
            // constructor read from UserPreferences.
            Preferences = Preferences<CMPreferences>.Load();

            ShowMessage = false;
            MessageText = string.Empty;

            CloseCommand = new DelegateCommand(() => Close = true);
            // The same preferences and symmetry explorer as the main window and the library browser.
            PreferencesCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(() => ContainerLocator.Container.Resolve<INavigationService>().ShowPreferencesWindow(false), false));
            ShowSymmetryExplorerCommand = new DelegateCommand(() => ContainerLocator.Container.Resolve<INavigationService>().ShowSymmetryExplorer(false, null, null));
            // As in the library browser, only a favourite collection can be removed.
            RemoveSelectedCollectionCommand = new DelegateCommand(OnRemoveSelectedCollectionCommand, () => SelectedCollection != null && SelectedCollection.IsFavourite).ObservesProperty(() => SelectedCollection);

            WindowState = WindowState.Normal;
            OpenInWindow = false;
            // The view passes the clicked element as the command parameter.
            OpenItemCommand = new DelegateCommand<object>(OnOpenItemCommand);
            FlatView = true;
            Collections = new ObservableCollection<VMGalleryElement>();
            // Created before the collections so that each one can be attached to it once all are
            // loaded.
            FixedCollections = new VMGalleryElement("All", GalleryCollection.None, null);
            Collections.Add(Recent = new VMGalleryCollection("Recent Files", GalleryCollection.Recent));
            // No preview pass is requested here; DoPreviewsThread builds the recent-file previews
            // itself when OnOpen starts it.
            ReloadRecentFiles(false);

            // The order of these calls sets the order in Collections. For tutorials the folder is
            // chosen by kind, and for the others by display name.
            LoadCollection(ref Examples, "Examples", ref ExamplesPath, GalleryCollection.Example);
            LoadCollection(ref Animations, "Animations", ref AnimationsPath, GalleryCollection.Example);
            LoadCollection(ref Stereo, "3D Stereo", ref StereoPath, GalleryCollection.Example);
            LoadCollection(ref VideoTutorials, "Video Tutorials", ref ReferencePath, GalleryCollection.VideoTutorials);
            LoadCollection(ref Tutorial, "Self-Guided Tutorial", ref ReferencePath, GalleryCollection.Tutorial);

            Collections.Add(Documentation = new VMGalleryCollection("Documentation", GalleryCollection.Documentation));
            LoadDocumentation();

            Collections.Add(Support = new VMGalleryCollection("Support", GalleryCollection.Support));
            LoadSupport();
            // Detached again in Dispose; each new recent file reloads the Recent collection with a
            // delayed preview pass.
            SmartRecentFilesManager.NewFileEvent += RecentFilesManager_NewFileEvent;

            FixedCollections.AddChildren(Recent);
            FixedCollections.AddChildren(Examples);
            FixedCollections.AddChildren(Animations);
            FixedCollections.AddChildren(Stereo);
            FixedCollections.AddChildren(VideoTutorials);
            FixedCollections.AddChildren(Tutorial);
            FixedCollections.AddChildren(Documentation);
            FixedCollections.AddChildren(Support);

            OpenSelectionCommand = new DelegateCommand(OnOpenSelectionCommand, () => SelectedBrowserElement != null)
                .ObservesProperty(() => SelectedBrowserElement);
            NewDocumentCommand = new DelegateCommand(OnNewDocumentCommand);
            OpenCommand = new DelegateCommand(OnOpenCommand);
            StructuresLibraryCommand = new DelegateCommand(() => ContainerLocator.Container.Resolve<INavigationService>().ShowLibraryBrowser());
            // Enforces a minimum of 90; a saved height of 60 becomes 90. Assigning it also sets
            // ItemHeight and ItemWidth through OnPreviewHeightChanged.
            PreviewHeight = UserPreferences.GalleryPreviewHeight < 90 ? 90 : UserPreferences.GalleryPreviewHeight;
        }

        public void Dispose()
        {
            SmartRecentFilesManager.NewFileEvent -= RecentFilesManager_NewFileEvent;
        }

        public void OnClose()
        {
            // The flag is set and the token cancelled before the event is signalled, so a thread
            // blocked in WaitOne wakes, sees the flag and leaves its loop. Without the Set, Join
            // would wait forever on an idle thread.
            ClosePreviewsThread = true;
            if (PreviewsThreadCancellation != null) { PreviewsThreadCancellation.Cancel(); }
            PreviewsEvent.Set();
            if (PreviewsThread != null) { PreviewsThread.Join(); }
            // Stores the title and path of the selected collection, or null when nothing is
            // selected; OnOpen uses both to find it again.
            Preferences.UpdateUserPreference(StaticReflection.GetMemberName<CMPreferences>(UserPreferences, p => p.GallerySelectedCollection), SelectedCollection == null ? null : new CMFileBrowserElement { Title = SelectedCollection.Title, Path = SelectedCollection.Path });
        }

        public void OnOpen()
        {
            ClosePreviewsThread = false;
            // A new background thread is made on each open, because OnClose joins the previous
            // one.
            PreviewsThread = new Thread(DoPreviewsThread) { IsBackground = true, Name = "GalleryPreviewsThread" };
            PreviewsThread.Start();

            if (SelectedCollection == null)
            {
                var savedSelectionCollection = UserPreferences.GallerySelectedCollection;
                if (savedSelectionCollection == null)
                {
                    SelectedCollection = Recent;
                }
                else
                {
                    // Locate element matching title and path
                    var elements = UnrollElements(FixedCollections.Children, true).ToList();
                    // Both title and path must match. If nothing matches, for example because a
                    // bundled folder is gone, the selection falls back to Recent.
                    SelectedCollection = elements.FirstOrDefault(e => e.Title == savedSelectionCollection.Title && e.Path == savedSelectionCollection.Path);
                    if (SelectedCollection == null) { SelectedCollection = Recent; }
                }
            }
        }

        private void OnPreviewHeightChanged()
        {
            // Adds fixed margins around the preview; a preview height of 90 gives an item of 180
            // by 148.
            ItemHeight = PreviewHeight + 58;
            ItemWidth = PreviewWidth + 60;
        }

        private void OnSelectedBrowserElementChanged()
        {
        }

        private void OnSelectedCollectionChanged()
        {
            // A null selection leaves the previous BrowserElements and Title as they are.
            if (SelectedCollection != null)
            {
                BrowserElements = SetBrowserElements(FlatView);

                FindTitle(SelectedCollection);
            }
        }

        /// <summary>
        /// Climbs the parent chain until it reaches a top-level collection, so a folder nested two
        /// levels under Examples yields the title "Examples".
        /// </summary>
        private void FindTitle(VMGalleryElement collection)
        {
            if (collection.Parent == null || ReferenceEquals(collection.Parent, FixedCollections)) { Title = collection.Title; }
            else FindTitle(collection.Parent);
        }

        private void LoadCollection(ref VMGalleryElement collection, string name, ref string path, GalleryCollection galleryCollection)
        {
            // Tutorial and video tutorial folders have fixed names; other kinds use the display
            // name, so "3D Stereo" maps to Bundle\Gallery\3D Stereo under the executable's folder.
            if (galleryCollection == GalleryCollection.Tutorial)
                path = Path.Combine(VMUtils.GetExecutingPath(), $@"Bundle\Gallery\Self-Guided Tutorial");
            else if (galleryCollection == GalleryCollection.VideoTutorials)
                path = Path.Combine(VMUtils.GetExecutingPath(), $@"Bundle\Gallery\Video Tutorials");
            else
                path = Path.Combine(VMUtils.GetExecutingPath(), $@"Bundle\Gallery\{name}");
            // A missing folder is only logged. The collection is still created and added, holding
            // at most its fixed launcher entry.
            if (!Directory.Exists(path)) Logger.Instance.InfoFormat("Could not find directory in: {0}", path);
            collection = new VMGalleryCollection(name, galleryCollection, path);

            // The tutorial launcher is added before the folder is scanned, while the video
            // tutorials entry is added after the scan.
            if (collection.GalleryCollection == GalleryCollection.Tutorial)
                collection.AddChildren(
                    new VMGalleryElement("Self-Guided Tutorial", GalleryCollection.Documentation, null,
                        "SelfGuidedTutorials", AppData.TutorialCommand));

            GetFileSystemEntries(collection, path);


            if (collection.GalleryCollection == GalleryCollection.VideoTutorials)
                collection.AddChildren(
                    new VMGalleryElement("Video Tutorials", GalleryCollection.Documentation, null,
                        "FilmStripVertical", AppData.VideoTutorialsCommand));

            Collections.Add(collection);
        }

        private void RecentFilesManager_NewFileEvent(object sender, EventArgs e)
        {
            ReloadRecentFiles(true);
        }

        private void ReloadRecentFiles(bool previews)
        {
            Logger.Instance.Debug("Updating recent files");
            // A new manager is loaded on each call, and Recent is cleared first, so the collection
            // mirrors the stored list without duplicates.
            var recentFilesManager = new SmartRecentFilesManager();
            recentFilesManager.Load();
            Recent.Clear();
            foreach (var file in recentFilesManager.Files)
            {
                Recent.AddChildren(new VMGalleryElement(Path.GetFileNameWithoutExtension(file), Recent.GalleryCollection, file) { HasToGeneratePreview = true });
            }
            if (previews)
            {
                // The preview request waits one second on a thread-pool task and then only signals
                // the previews thread.
                Task.Delay(1000).ContinueWith(_ =>
                {
                    GeneratePreviews();
                });
            }
            Logger.Instance.Debug("End updating recent files");
        }

        /// <summary>
        /// Walks a folder recursively. A directory whose extension is exactly ".webvideo"
        /// (case-sensitive) becomes one web-video element, and any other directory becomes a child
        /// element that is scanned in turn. Files are kept only if the importer knows the
        /// lowercased extension or an image encoder lists it.
        /// </summary>
        private void GetFileSystemEntries(VMGalleryElement element, string path)
        {
            if (!Directory.Exists(path)) return;
            var entries = Directory.EnumerateFileSystemEntries(path);
            foreach (var entry in entries)
            {
                var attributes = File.GetAttributes(entry);
                if (attributes.HasFlag(FileAttributes.Directory))
                {
                    var extension = Path.GetExtension(entry);
                    if (extension.Equals(".webvideo"))
                    {
                        var child = LoadGalleryElementFromWebFolderURL(entry);
                        element.AddChildren(child);
                    }
                    else
                    {
                        var child = new VMGalleryElement(Path.GetFileName(entry), element.GalleryCollection, entry);
                        child.AddChildren(null);
                        element.AddChildren(child);
                        GetFileSystemEntries(child, entry);
                    }
                    continue;
                }
                var fileExtension = Path.GetExtension(entry).ToLower();
                if (FileImporter.IsKnowExtension(fileExtension) || IsImage(fileExtension))
                {
                    var fileElement = new VMGalleryElement(Path.GetFileNameWithoutExtension(entry), element.GalleryCollection, entry);
                    element.AddChildren(fileElement);
                }
            }
        }

        private void GeneratePreviews()
        {
            // Only signals; DoPreviewsThread does the work, and several signals before it wakes
            // lead to one pass.
            PreviewsEvent.Set();
        }

        private void DoPreviewsThread()
        {
            try
            {
                // The token source is made on the previews thread, and OnClose cancels it to stop
                // the preview work.
                PreviewsThreadCancellation = new CancellationTokenSource();
                var token = PreviewsThreadCancellation.Token;
                var sw = Stopwatch.StartNew();
                // The first pass covers only Recent and its children, checking the flag between
                // items so that OnClose is not held up by a long list.
                Recent.CreatePreview(false, token);
                foreach (var galleryElement in Recent.Children)
                {
                    if (!ClosePreviewsThread)
                    {
                        galleryElement.CreatePreview(false, token);
                    }
                }
                while (!ClosePreviewsThread)
                {
                    // Several Set calls made while a pass is running collapse into a single later
                    // pass, because the event is auto-reset.
                    PreviewsEvent.WaitOne();
                    // Reset runs before the pass, so a Set that arrives during the pass is kept
                    // and starts the next pass.
                    PreviewsEvent.Reset();
                    if (!ClosePreviewsThread)
                    {
                        // Because of this inner catch, a failed pass is logged and the thread
                        // keeps waiting for the next signal; the outer catch logs the exception
                        // and ends the thread.
                        try
                        {
                            // Documentation and Support are absent here; their previews are
                            // created once, when they are loaded.
                            Recent.CreatePreview(true, token);
                            Tutorial.CreatePreview(true, token);
                            Examples.CreatePreview(true, token);
                            Animations.CreatePreview(true, token);
                            Stereo.CreatePreview(true, token);
                            VideoTutorials.CreatePreview(true, token);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.WarnFormat("Generate previews exception: {0}", e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.WarnFormat("Generate previews exception: {0}", e.ToString());
            }
        }

        private IEnumerable<VMGalleryElement> UnrollElements(IEnumerable<VMGalleryElement> elements, bool includeFolders = false)
        {
            // Without folders, keeps non-directories and web videos and descends into the real
            // directories. Items a, F (a folder holding b) and c give a, c, b, and with folders a,
            // F, c, b. The result is a lazy Concat chain that is read when ToList runs.
            var result = includeFolders ? elements : elements.Where(e => !e.IsDirectory || e.IsWebVideo);
            foreach (var e in elements.Where(e => e.IsDirectory && !e.IsWebVideo))
            {
                result = result.Concat(UnrollElements(e.Children, includeFolders));
            }
            return result;
        }

        /// <summary>
        /// Resets the message and returns an empty list when nothing is selected. Documentation is
        /// shown as is, with previews off. The tree view sorts the direct children with
        /// VMGalleryElementComparer, and the flat view unrolls them. Every shown item is marked for
        /// a preview, and the previews thread is signalled.
        /// </summary>
        private IList<VMGalleryElement> SetBrowserElements(bool flatView, bool includeFolders = false)
        {
            ShowMessage = false;
            MessageText = string.Empty;
            IList<VMGalleryElement> elements = Enumerable.Empty<VMGalleryElement>().ToList();
            if (SelectedCollection != null)
            {
                if (ReferenceEquals(SelectedCollection, Documentation))
                {
                    // Documentation
                    elements = SelectedCollection.Children.ToList();
                    foreach (var e in elements) { e.HasToGeneratePreview = false; }
                }
                else
                {
                    if (!flatView)
                    {
                        elements = SelectedCollection.Children.OrderBy(e => e, new VMGalleryElementComparer()).ToList();
                    }
                    else
                    {
                        if (!includeFolders)
                        {
                            elements = UnrollElements(SelectedCollection.Children).ToList();
                        }
                        else
                        {
                            elements = UnrollElements(SelectedCollection.Children, includeFolders).ToList();
                        }
                    }
                    foreach (var e in elements) { e.HasToGeneratePreview = true; }
                }
                GeneratePreviews();
            }
            return elements;
        }

        private void LoadDocumentation()
        {
            // Each entry carries a name string and an AppData command. Because its kind is
            // Documentation, opening it runs the command instead of a file.
            Documentation.CreatePreview();
            Documentation.AddChildren(new VMGalleryElement("What's New?", GalleryCollection.Documentation, null, "WhatsNew", AppData.WhatsNewPdfCommand));
            Documentation.AddChildren(new VMGalleryElement("User's Guide", GalleryCollection.Documentation, null, "UsersGuide", AppData.UsersGuideCommand));
            Documentation.AddChildren(new VMGalleryElement("Release Notes", GalleryCollection.Documentation, null, "ReleaseNotes", AppData.ReleaseNotesCommand));
        }

        private void LoadSupport()
        {
            // Support entries work like the documentation ones: opening one runs its AppData
            // command.
            Support.CreatePreview();
            Support.AddChildren(new VMGalleryElement("Company News", GalleryCollection.Support, null, "News", AppData.NewsCommand));
            Support.AddChildren(new VMGalleryElement("Software Updates", GalleryCollection.Support, null, "Download", AppData.UpdatesCommand));
            Support.AddChildren(new VMGalleryElement("Register", GalleryCollection.Support, null, "Registration", AppData.RegisterCommand));
            Support.AddChildren(new VMGalleryElement("Subscribe to Newsletter", GalleryCollection.Support, null, "Newsletter", AppData.NewsletterCommand));
            Support.AddChildren(new VMGalleryElement("Request Support", GalleryCollection.Support, null, "QuestionBubble", AppData.RequestTechnicalSupportCommand));
        }

        private bool IsImage(string fileExtension)
        {
            // The encoder list is built again on each call; ".png" matches because encoder
            // patterns are stripped of "*" and lowercased.
            var result = GetImageFileExtensions().Contains(fileExtension.ToLower());
            return result;
        }

        private static List<string> GetImageFileExtensions()
        {
            // Splits each GDI+ encoder pattern list on ';', so "*.JPG;*.JPEG" gives ".jpg" and
            // ".jpeg".
            var imageEncoders =
                from e in ImageCodecInfo.GetImageEncoders()
                from x in e.FilenameExtension.Split(';')
                select x.Replace("*", "").ToLower();
            return imageEncoders.ToList();
        }

        private VMGalleryElement LoadGalleryElementFromWebFolderURL(string webFolder)
        {
            var folder = webFolder;
            var webfiles = Directory.GetFiles(folder);
            string webPath = null;
            string jpgPath = null;

            // Case-sensitive checks; if several files share an extension, the last one listed
            // wins.
            foreach (var f in webfiles)
            {
                var filePath = f;
                if (Path.GetExtension(filePath).Equals(".jpg"))
                {
                    jpgPath = filePath;
                }
                else if (Path.GetExtension(filePath).Equals(".webloc"))
                {
                    webPath = filePath;
                }
            }
            // Both a .jpg and a .webloc are required; otherwise null is returned. The element's
            // Path is the .webloc file, which OpenWebVideo reads as the URL.
            if (!string.IsNullOrEmpty(jpgPath) && !string.IsNullOrEmpty(webPath))
            {
                var webElement = new VMGalleryElement(
                    Path.GetFileNameWithoutExtension(webFolder),
                    GalleryCollection.VideoTutorials,
                    webPath);

                // The thumbnail is re-encoded as JPEG into memory and used as the preview image of
                // this element.
                var stream = new MemoryStream();
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(new Uri(jpgPath, UriKind.Absolute)));
                encoder.Save(stream);
                webElement.PreviewImageStream = stream;
                return webElement;
            }
            return null;
        }

        private void OpenInNewWindow(string path)
        {
            // Starts the same executable with the full path in quotes, so paths with spaces arrive
            // as one argument; a relative path is resolved against the current directory.
            var process = new Process { StartInfo = new ProcessStartInfo(VMUtils.GetExecutingAssembly().Location, "\"" + Path.GetFullPath(path) + "\"") };
            process.Start();
        }

        private void OnOpenItemCommand(object o)
        {
            var element = o as VMGalleryElement;
            if (element == null)
            {
                Logger.Instance.ErrorFormat("OnOpenItemCommand with null parameter");
                return;
            }
            // An element with a Children list is a container, so opening it selects it as the
            // collection instead of launching anything.
            if (element.Children != null)
            {
                SelectedCollection = o as VMGalleryElement;
                SelectedCollection.IsSelected = true;
                return;
            }
            if (element.GalleryCollection == GalleryCollection.Documentation
                || element.GalleryCollection == GalleryCollection.Support
                || element.GalleryCollection == GalleryCollection.VideoTutorials)
            {
                if (element.IsWebVideo)
                {
                    OpenWebVideo(element);
                }
                else
                {
                    element.Command?.Execute(null);
                }
                return;
            }
            // Files open only when OpenInWindow is set; otherwise the command does nothing for
            // them. Holding Alt while opening also closes the gallery.
            if (OpenInWindow)
            {
                OpenInNewWindow(element.Path);
                if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
				{
					Close = true;	
				}
            }
        }

        private void OnOpenSelectionCommand()
        {
            var element = SelectedBrowserElement;
            // Unlike OnOpenItemCommand, containers are ignored here and files always open in a new
            // process whatever OpenInWindow says. CanExecute ensures that an element is selected.
            if (element.Children == null)
            {
                if (element.GalleryCollection == GalleryCollection.Documentation
                    || element.GalleryCollection == GalleryCollection.Support
                    || element.GalleryCollection == GalleryCollection.VideoTutorials)
                {
                    if (element.IsWebVideo)
                    {
                        OpenWebVideo(element);
                    }
                    else
                    {
                        element.Command?.Execute(null);
                    }
                }
                else
                {
                    OpenInNewWindow(element.Path);
                }
            }
        }

        private void OnRemoveSelectedCollectionCommand()
        {
            // CanExecute allows only a favourite with a selection, and the list is rebuilt so the
            // view stops showing the removed collection.
            SelectedCollection.Parent.RemoveChildren(SelectedCollection);
            BrowserElements = SetBrowserElements(FlatView);
        }

        private void OnNewDocumentCommand()
        {
            // Starts a new instance of the executable with AppData.EmptyArgument instead of a file
            // path.
            Process.Start(VMUtils.GetExecutingAssembly().Location, AppData.EmptyArgument);
        }

        private void OnCloseBrowserCommand()
        {
            Close = true;
        }

        private void OnOpenCommand()
        {
            var dialog = VMUtils.BuildOpenFileDialog();
            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, so both false and null leave without opening
            // anything.
            if (result == true)
            {
                var fileName = dialog.FileName;
                OpenInNewWindow(fileName);
            }
        }

        private void OpenWebVideo(VMGalleryElement element)
        {
            var video = new VideoBrowser();
            // The URL is read and navigated only after the window has loaded, so its browser
            // control exists; ShowDialog keeps the call modal.
            video.Loaded += (s, e) =>
            {
                var webPath = element.Path;
                var url = File.ReadAllText(webPath);
                video.webBrowser.Navigate(url);
            };
            video.ShowDialog();
        }

        /// <summary>
        /// Raised by the code that the PropertyChanged attribute weaves into the property setters,
        /// which also calls the On…Changed methods above.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
