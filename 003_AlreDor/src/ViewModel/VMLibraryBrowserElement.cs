/*
 * A WPF view-model node for a file browser tree that holds a title, a path, preview images and
 * chemistry metadata read from a file importer. Elements form a tree through AddChildren, which
 * sets Parent and keeps two lists: every child, and only those children that were directories when
 * added. CreatePreview and LoadMetadata walk the tree recursively. For a file, CreatePreview first
 * asks FileImporter for stored previews; if there are none and preferences allow, it imports the
 * file and renders each structure on the UI dispatcher, stacking several images into one
 * thumbnail. Setters raise "Tooltip" whenever an input of the computed tooltip changes, and the
 * filter methods compare element lists or a formula against the stored formula dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Globalization;
using CMUtils;
using AlreDor.Files;
using AlreDor.Model;
using AlreDor.Utils;
using AlreDor.CMGraphics;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// Node of the browser tree. An element counts as a directory exactly when its child list
    /// exists, whatever its Path holds.
    /// </summary>
    public class VMLibraryBrowserElement: INotifyPropertyChanged
    {
        #region Properties

        string mTitle = null;
        public string Title
        {
            get
            {
                return mTitle;
            }
            set
            {
                // An ordinal comparison skips the notification when the value is unchanged.
                // Tooltip is raised too, because the tooltip text starts from the title.
                if (string.Equals(mTitle, value, StringComparison.Ordinal)) return;
                mTitle = value;
                OnPropertyChanged("Tooltip");
                OnPropertyChanged("Title");
            }
        }

        string mPath = null;
        public string Path
        {
            get
            {
                return mPath;
            }
            private set
            {
                // Only the public constructors set Path. CreatePreview and LoadMetadata treat a
                // null or empty path like a directory.
                if (string.Equals(mPath, value, StringComparison.Ordinal)) return;
                mPath = value;
                OnPropertyChanged("Path");
            }
        }

        public string Tooltip
        {
            get
            {
                // Rebuilt on every read. Each setter whose value feeds the text also raises
                // "Tooltip", so bound tooltips refresh.
                return StringForTooltip();
            }
        }

        string mNotes = null;
        public string Notes
        {
            get
            {
                return mNotes;
            }
            set
            {
                if (string.Equals(mNotes, value, StringComparison.Ordinal)) return;
                mNotes = value;
                // For directories, non-empty notes replace the title in the tooltip.
                OnPropertyChanged("Tooltip");
                OnPropertyChanged("Notes");
            }
        }

        /// <summary>
        /// One dictionary per formula, keyed by element symbol with its amount as the value. The
        /// filter methods read every entry, and the tooltip shows only the first.
        /// </summary>
        List<Dictionary<string, double>> mFormulaeDictionaries = null;
        public List<Dictionary<string, double>> FormulaeDictionaries
        {
            get
            {
                return mFormulaeDictionaries;
            }
            private set
            {
                // Equals on lists compares references, so assigning the same list instance again
                // raises nothing.
                if (Equals(mFormulaeDictionaries, value)) return;
                mFormulaeDictionaries = value;
                OnPropertyChanged("Tooltip");
                OnPropertyChanged("FormulaeDictionaries");
            }
        }

        bool mContainsCrystal = false;
        /// <summary>
        /// Copied from the importer. When true, FormulaMatchesFormula scales the required formula
        /// before comparing.
        /// </summary>
        public bool ContainsCrystal
        {
            get
            {
                return mContainsCrystal;
            }
            private set
            {
                if (mContainsCrystal == value) return;
                mContainsCrystal = value;
                OnPropertyChanged("ContainsCrystal");
            }
        }

        bool mContainsMolecule = false;
        public bool ContainsMolecule
        {
            get
            {
                return mContainsMolecule;
            }
            private set
            {
                if (mContainsMolecule == value) return;
                mContainsMolecule = value;
                OnPropertyChanged("ContainsMolecule");
            }
        }

        /// <summary>
        /// Shared streams built once by the static constructor and handed to many elements.
        /// Comparing a preview against DefaultPreviewStream by reference is how the preview methods
        /// detect that an element has no real preview yet.
        /// </summary>
        private static MemoryStream DefaultPreviewStream;
        private static MemoryStream DocumentationFolderPreview;
        private static MemoryStream RecentFolderPreview;
        private static MemoryStream FavouriteFolderPreview;
        private static MemoryStream ExamplesFolderPreview;
        private static MemoryStream LibraryFolderPreview;

        MemoryStream mPreviewImageStream = null;
        /// <summary>
        /// The single image shown for the element: the shared loading image, a folder image, an
        /// icon, a stored preview, a generated preview or a stacked thumbnail.
        /// </summary>
        public MemoryStream PreviewImageStream
        {
            get
            {
                return mPreviewImageStream;
            }
            set
            {
                if (Equals(mPreviewImageStream, value)) return;
                mPreviewImageStream = value;
                OnPropertyChanged("PreviewImageStream");
            }
        }

        List<MemoryStream> mPreviewsImageStream = null;
        /// <summary>
        /// One image per structure. A count above one drives UseAnimation and the structure count
        /// in the tooltip.
        /// </summary>
        public List<MemoryStream> PreviewsImageStream
        {
            get
            {
                return mPreviewsImageStream;
            }
            private set
            {
                if (Equals(mPreviewsImageStream, value)) return;
                mPreviewsImageStream = value;
                OnPropertyChanged("Tooltip");
                OnPropertyChanged("PreviewsImageStream");
            }
        }

        bool mGeneratePreview = true;
        /// <summary>
        /// Set to false whenever CreatePreview settles on an icon or the default image instead of a
        /// real preview.
        /// </summary>
        public bool GeneratePreview
        {
            get
            {
                return mGeneratePreview;
            }
            set
            {
                if (mGeneratePreview == value) return;
                mGeneratePreview = value;
                OnPropertyChanged("GeneratePreview");
            }
        }

        bool mIsSelected = false;
        public bool IsSelected
        {
            get
            {
                return mIsSelected;
            }
            set
            {
                if (mIsSelected == value) return;
                mIsSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        bool mIsExpanded = false;
        public bool IsExpanded
        {
            get
            {
                return mIsExpanded;
            }
            set
            {
                if (mIsExpanded == value) return;
                mIsExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        bool mIsFavourite = false;
        public bool IsFavourite
        {
            get
            {
                return mIsFavourite;
            }
            set
            {
                if (mIsFavourite == value) return;
                mIsFavourite = value;
                OnPropertyChanged("IsFavourite");
            }
        }

        BrowserCollection mBrowserCollection = BrowserCollection.None;
        /// <summary>
        /// The collection picks the icon name, so changing it raises every property derived from
        /// that name.
        /// </summary>
        public BrowserCollection BrowserCollection
        {
            get
            {
                return mBrowserCollection;
            }
            set
            {
                if (mBrowserCollection == value) return;
                mBrowserCollection = value;
                OnPropertyChanged("Children");
                OnPropertyChanged("Tooltip");
                OnPropertyChanged("IconPath");
                OnPropertyChanged("CollectionIcon");
                OnPropertyChanged("BrowserCollection");
            }
        }

        public string CollectionIcon
        {
            get
            {
                // The format places ImageRoot first although it is argument 1. For Library this
                // yields ImageRoot + "/Resources/FileBrowser/CMLibraryFile.png".
                string collectionIcon = string.Format("{1}/Resources/FileBrowser/CM{0}File.png", IconPath, ImageRoot);
                return collectionIcon;
            }
        }

        public IEnumerable<VMLibraryBrowserElement> Children
        {
            get
            {
                // Returns the child list itself, or null for a leaf. The tooltip's item count
                // relies on that null.
                if (_Children == null) return null;
                else return _Children;
            }
        }

        ObservableCollection<VMLibraryBrowserElement> mCollectionChildren = null;
        /// <summary>
        /// Holds only children that were directories at the moment AddChildren ran, so it offers a
        /// folder-only view.
        /// </summary>
        public ObservableCollection<VMLibraryBrowserElement> CollectionChildren
        {
            get
            {
                return mCollectionChildren;
            }
            protected set
            {
                if (Equals(mCollectionChildren, value)) return;
                mCollectionChildren = value;
                OnPropertyChanged("Children");
                OnPropertyChanged("Tooltip");
                OnPropertyChanged("CollectionChildren");
            }
        }

        public bool IsDirectory
        {
            get
            {
                return _Children != null;
            }
        }

        /// <summary>
        /// Set by AddChildren. RemoveChildren leaves it as it is.
        /// </summary>
        VMLibraryBrowserElement mParent = null;
        public VMLibraryBrowserElement Parent
        {
            get
            {
                return mParent;
            }
            private set
            {
                if (Equals(mParent, value)) return;
                mParent = value;
                OnPropertyChanged("Parents");
                OnPropertyChanged("Parent");
            }
        }

        public IEnumerable<VMLibraryBrowserElement> Parents
        {
            get
            {
                // Builds the path from the root down to this element. For root → A → B, B yields
                // [root, A, B].
                if (Parent == null) return new List<VMLibraryBrowserElement>() { this };
                else return Parent.Parents.Concat(new List<VMLibraryBrowserElement>() { this });
            }
        }

        bool mUseAnimation = false;
        /// <summary>
        /// True only when CreatePreview found several images and the importer has no document
        /// preview. It also changes the structure count shown in the tooltip.
        /// </summary>
        public bool UseAnimation
        {
            get
            {
                return mUseAnimation;
            }
            private set
            {
                if (mUseAnimation == value) return;
                mUseAnimation = value;
                OnPropertyChanged("Tooltip");
                OnPropertyChanged("UseAnimation");
            }
        }

        double mAnimationTimePerFrame = 0.1;
        /// <summary>
        /// Starts at 0.1 and is replaced by the importer's window-state value when one exists.
        /// </summary>
        public double AnimationTimePerFrame
        {
            get { return mAnimationTimePerFrame; }
            set
            {
                if (mAnimationTimePerFrame == value) return;
                mAnimationTimePerFrame = value;
                OnPropertyChanged("AnimationTimePerFrame");
            }
        }

        bool mAnimationLoopBackAndForth = true;
        public bool AnimationLoopBackAndForth
        {
            get { return mAnimationLoopBackAndForth; }
            set
            {
                if (mAnimationLoopBackAndForth == value) return;
                mAnimationLoopBackAndForth = value;
                OnPropertyChanged("AnimationLoopBackAndForth");
            }
        }
        bool mHasToGeneratePreview = false;
        /// <summary>
        /// Gates preview generation for files. The constructor sets it to false, so CreatePreview
        /// skips a file until a caller sets it to true.
        /// </summary>
        public bool HasToGeneratePreview
        {
            get
            {
                return mHasToGeneratePreview;
            }
            set
            {
                if (mHasToGeneratePreview == value) return;
                mHasToGeneratePreview = value;
                OnPropertyChanged("HasToGeneratePreview");
            }
        }

        ICommand mCommand = null;
        /// <summary>
        /// Set only by the constructor that also takes an icon name.
        /// </summary>
        public ICommand Command
        {
            get
            {
                return mCommand;
            }
            private set
            {
                if (Equals(mCommand, value)) return;
                mCommand = value;
                OnPropertyChanged("Command");
            }
        }

        public virtual bool IsNote
        {
            get
            {
                return false;
            }
        }

        string IconPath
        {
            get
            {
                return GetIcon(BrowserCollection);
            }
        }

        List<VMLibraryBrowserElement> mChildren = null;
        /// <summary>
        /// The child list behind Children and IsDirectory. Adding to the list in place, as
        /// AddChildren does, raises no notification; only replacing it does.
        /// </summary>
        protected List<VMLibraryBrowserElement> _Children
        {
            get
            {
                return mChildren;
            }
            set
            {
                if (Equals(mChildren, value)) return;
                mChildren = value;
                OnPropertyChanged("Children");
                OnPropertyChanged("Tooltip");
                OnPropertyChanged("IsDirectory");
                OnPropertyChanged("_Children");
            }
        }

        static string ImageRoot
        {
            get
            {
                return "pack://application:,,,/AlreDor;component";
            }
        }

        /// <summary>
        /// Lazy so the preferences load on first use, and that single instance is then shared by
        /// all elements.
        /// </summary>
        static Lazy<Preferences<CMPreferences>> LazyPreferences = new Lazy<Preferences<CMPreferences>>(() => Preferences<CMPreferences>.Load(false));
        protected static Preferences<CMPreferences> Preferences { get { return LazyPreferences.Value; } }
        protected static CMPreferences UserPreferences { get { return Preferences.UserPreferences; } }
        #endregion

        #region INotifyPropertyChanged implementation

        /// <summary>
        /// The field target marks the event's backing delegate, not the event itself, as excluded
        /// from serialization.
        /// </summary>
        [field: NonSerializedAttribute()]
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Skipped in the designer, so no pack resources load there and every shared stream stays
        /// null. Otherwise the loading image is copied into memory and one folder image is composed
        /// per collection.
        /// </summary>
        static VMLibraryBrowserElement()
        {
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                var res = Application.GetResourceStream(new Uri(@"pack://application:,,,/Resources/CMLoading.png"));
                DefaultPreviewStream = new MemoryStream(); res.Stream.CopyTo(DefaultPreviewStream);
                DocumentationFolderPreview = CreateFolderImage(GetIcon(AlreDor.ViewModel.BrowserCollection.Documentation));
                RecentFolderPreview = CreateFolderImage(GetIcon(AlreDor.ViewModel.BrowserCollection.Recent));
                FavouriteFolderPreview = CreateFolderImage(GetIcon(AlreDor.ViewModel.BrowserCollection.Favourite));
                ExamplesFolderPreview = CreateFolderImage(GetIcon(AlreDor.ViewModel.BrowserCollection.Example));
                LibraryFolderPreview = CreateFolderImage(GetIcon(AlreDor.ViewModel.BrowserCollection.Library));
            }
        }

        /// <summary>
        /// Sets every default through the setters. No handler can be attached yet, so these
        /// notifications reach no one. Path stays null here.
        /// </summary>
        VMLibraryBrowserElement(string title, BrowserCollection browserCollection)
        {
            Title = title;
            BrowserCollection = browserCollection;
            FormulaeDictionaries = null;
            ContainsCrystal = false;
            ContainsMolecule = false;
            PreviewImageStream = DefaultPreviewStream;
            UseAnimation = false;
            AnimationTimePerFrame = 0.1;
            AnimationLoopBackAndForth = true;
            GeneratePreview = true;
            HasToGeneratePreview = false;
            Command = null;
        }

        /// <summary>
        /// Despite its name, iconPath is a collection value that chooses the folder icon.
        /// </summary>
        public VMLibraryBrowserElement(string title, BrowserCollection iconPath, string path)
            : this(title, iconPath)
        {
            Path = path;
        }

        /// <summary>
        /// The icon name selects the resource "CM{icon}.png". Because the preview is then neither
        /// null nor the default, CreatePreview and LoadMetadata leave the element's image in place.
        /// </summary>
        public VMLibraryBrowserElement(string title, BrowserCollection iconPath, string path, string icon, ICommand command)
            : this(title, iconPath, path)
        {
            Command = command;
            PreviewImageStream = CreateImageFromIcon(icon);
        }

        #region Public methods
        /// <summary>
        /// Fills PreviewImageStream and, for files, the metadata and per-structure images. A null
        /// cancellation token becomes CancellationToken.None when rendering is queued.
        /// </summary>
        public void CreatePreview(bool createChildrenPreviews = true, CMPreviewGraphicsEngine previewGraphicsEngine = null, CancellationToken? cancellationToken = null)
        {
            // Directories and pathless elements get a folder image only if they have none yet. For
            // None, GetFolderImage returns null, which leaves the preview null.
            if (IsDirectory || string.IsNullOrEmpty(Path))
            {
                if (PreviewImageStream == null || PreviewImageStream == DefaultPreviewStream)
                {
                    PreviewImageStream = GetFolderImage();
                }
                if (IsDirectory && createChildrenPreviews)
                {
                    // ToList takes a snapshot, so children added or removed during the recursion
                    // cannot break the enumeration.
                    foreach (var child in _Children.ToList())
                    {
                        child.CreatePreview(true, previewGraphicsEngine, cancellationToken);
                    }
                }
            }
            else if (HasToGeneratePreview && (PreviewImageStream == null || PreviewImageStream == DefaultPreviewStream))
            {
                // Files get work only when asked to and only while they still show the loading
                // image or nothing.
                MemoryStream image = null;
                List<MemoryStream> images = null;

                // When no importer is returned, image stays null and the element falls back to the
                // default image below.
                var importer = FileImporter.GetFileImporter(Path, false, true);
                if (importer != null)
                {
                    importer.HideErrors = true;
                    image = importer.PreviewImage();
                    images = importer.PreviewImages();
                    // Several stored previews are stacked into one thumbnail, which replaces the
                    // single stored preview.
                    if (images != null && images.Count > 1)
                    {
                        image = DocumentThumbnail(images);
                    }
                    if (image == null)
                    {
                        // With no stored preview, the file's icon becomes the fallback that the
                        // next two early returns keep.
                        image = importer.IconImage();

                        // Dont generate image
                        bool allowPreviewGeneration = UserPreferences.FileBrowserAllowPreviewGeneration;
                        if (!allowPreviewGeneration)
                        {
                            GeneratePreview = false;
                            PreviewImageStream = image;
                            return;
                        }
                        // The preference is in kilobytes. For example, 500 allows files up to
                        // 512000 bytes; a larger file keeps its icon and gets no generated
                        // preview.
                        var allowedSize = UserPreferences.FileBrowserPreviewGenerationMaxSize*1024;
                        if (new System.IO.FileInfo(Path).Length > allowedSize)
                        {
                            GeneratePreview = false;
                            PreviewImageStream = image;
                            return;
                        }

                        // Generate image
                        using (var fileStream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // Structures become available only after a successful import. If the
                            // import fails, image keeps the icon and images keeps whatever the
                            // importer offered.
                            if (importer.Import(fileStream, Path))
                            {
                                List<MemoryStream> mImages = new List<MemoryStream>();
                                var converter = new System.Drawing.ImageConverter();

                                foreach (var structure in importer.Structures)
                                {
                                    structure.Visible = true;
                                    // Scales each structure so its largest dimension fills the
                                    // preview height in device pixels. For example, a preview
                                    // height of 100, a backing factor of 2 and MaxDim 20 give a
                                    // scale of 10.
                                    structure.PlotSpecs.Scale = CMGraphicsEngine.kPreviewImageSize.Height * VMLibraryBrowser.BackingScaleFactor / structure.MaxDim;

                                    // Rendering runs on the UI dispatcher at idle priority.
                                    // Waiting on each operation before the next structure keeps
                                    // mImages in structure order and keeps every Add on one thread
                                    // at a time.
                                    var mImageOperation = Application.Current.Dispatcher.InvokeAsync(() =>
                                    {
                                        try
                                        {
                                            var mImage = previewGraphicsEngine.PreviewImageForStructure(structure, structure.PlotSpecs, CMGraphicsEngine.kPreviewImageSize);
                                            mImages.Add(new MemoryStream((byte[])converter.ConvertTo(mImage, typeof(byte[]))));
                                        }
                                        catch (Exception e)
                                        {
                                            // A failing structure is logged and skipped, so the
                                            // list can end up shorter than the structure count or
                                            // empty.
                                            Logger.Instance.WarnFormat("Could not generate preview for file ({0}): {1}", Path, e.ToString());
                                        }
                                    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle, cancellationToken.GetValueOrDefault());
                                    mImageOperation.Wait();

                                }
                                // Several generated images are stacked and one is used directly.
                                // An empty list marks the file as having no preview, and image
                                // still holds the icon.
                                images = mImages;
                                if (images.Count > 1)
                                {
                                    image = DocumentThumbnail(images);
                                } else if (images.Count == 1)
                                    image = images.FirstOrDefault();
                                else GeneratePreview = false;
                            }
                        }
                        

                    }
                    // Stored even when null, so a previous set of images is cleared.
                    PreviewsImageStream = images;

                    if (importer.WindowState != null)
                    {
                        // Animation settings come from the file's saved window state when it has
                        // one; otherwise the defaults stay.
                        AnimationTimePerFrame = importer.WindowState.AnimationTimePerStructure;
                        AnimationLoopBackAndForth = importer.WindowState.AnimationLoopBackAndForth;
                    }
                    Notes = importer.Notes;
                    FormulaeDictionaries = importer.FormulaeDictionaries();
                    ContainsCrystal = importer.ContainsCrystal;
                    ContainsMolecule = importer.ContainsMolecule;

                    if (PreviewsImageStream != null)
                    {
                        // Animation is used only for several images without a document preview. A
                        // null image list leaves UseAnimation unchanged.
                        if (PreviewsImageStream.Count > 1 && !importer.HasDocumentPreview())
                            UseAnimation = true;
                        else
                            UseAnimation = false;
                    }

                }
                importer = null;

                // With nothing usable, the shared loading image stays and GeneratePreview turns
                // off so the element is not treated as pending.
                if (image == null)
                {
                    image = DefaultPreviewStream;
                    GeneratePreview = false;
                }
                PreviewImageStream = image;
            }
        }

        /// <summary>
        /// Same tree walk as CreatePreview, but files get only notes, formulae and structure flags,
        /// without images. Files that already have a real preview are skipped because CreatePreview
        /// set these fields at the same time.
        /// </summary>
        public void LoadMetadata(bool createChildrenPreviews = true)
        {
            if (IsDirectory || string.IsNullOrEmpty(Path))
            {
                if( PreviewImageStream == null || PreviewImageStream == DefaultPreviewStream)
                {
                    PreviewImageStream = GetFolderImage();
                }
                if (IsDirectory && createChildrenPreviews)
                {
                    foreach (var child in _Children.ToList())
                    {
                        child.LoadMetadata(true);
                    }
                }
            }
            else if( PreviewImageStream == null || PreviewImageStream == DefaultPreviewStream)
            {
                var importer = FileImporter.GetFileImporter(Path, false, true);
                if (importer != null)
                {
                    importer.HideErrors = true;
                    Notes = importer.Notes;
                    FormulaeDictionaries = importer.FormulaeDictionaries();
                    ContainsCrystal = importer.ContainsCrystal;
                    ContainsMolecule = importer.ContainsMolecule;

                }
                importer = null;

            }
        }
        public void AddChildren(VMLibraryBrowserElement element )
        {
            // The list is created even for a null element, so AddChildren(null) turns a leaf into
            // an empty directory.
            if( _Children == null ) _Children = new List<VMLibraryBrowserElement>();
            if( element != null)
            {
                _Children.Add(element);
                element.Parent = this;
                // The child's directory state is read once here. A child that gains children later
                // does not join CollectionChildren.
                if( element.IsDirectory )
                {
                    if( CollectionChildren == null)
                        CollectionChildren = new ObservableCollection<VMLibraryBrowserElement>();
                    CollectionChildren.Add(element);
                }
            }
        }

        /// <summary>
        /// Removes the element from both lists if present, without clearing its Parent. Calling
        /// this on a leaf does nothing.
        /// </summary>
        public void RemoveChildren(VMLibraryBrowserElement element)
        {
            if (_Children == null) return;
            if( element != null && _Children.Contains(element)) _Children.Remove(element);
            if( element != null && CollectionChildren != null && CollectionChildren.Contains(element)) CollectionChildren.Remove(element);
        }

        /// <summary>
        /// Recurses only into directory children, then empties both lists. The lists stay
        /// allocated, so the element is still a directory afterwards.
        /// </summary>
        public void Clear()
        {
            if (CollectionChildren != null)
            foreach( var e in CollectionChildren)
            {
                e.Clear();
            }
            if (_Children != null) _Children.Clear();
            if (CollectionChildren != null && CollectionChildren.Count > 0) CollectionChildren.Clear();
        }

        /// <summary>
        /// True when some formula has exactly the required elements: the same number of keys, and
        /// every required element, after StringUtils.Capitalize, present. For ["C","H"], {C:2,H:6}
        /// matches, while {C:2,H:6,O:1} is skipped on its count. An empty or null requirement
        /// matches everything.
        /// </summary>
        public bool MatchesElements(List<string> requiredElements)
        {
            if (requiredElements == null || requiredElements.Count == 0) return true;
            else if (FormulaeDictionaries == null || FormulaeDictionaries.Count == 0) return false;

            foreach (var formula in FormulaeDictionaries)
            {
                if (formula.Count != requiredElements.Count)
                    continue;

                int matches = 0;
                foreach (var element in requiredElements)
                {
                    // The inner loop stops at the first missing element, so matches reaches the
                    // required count only when every element was found.
                    var capital = StringUtils.Capitalize(element);
                    if (formula.ContainsKey(capital))
                        matches++;
                    else
                        break;
                }
                if (matches == (requiredElements.Count)) return true;
            }
            return false;
        }

        /// <summary>
        /// Each required element may come from a different formula. For ["C","O"], the formulas
        /// {C:1,H:4} and {O:2} together satisfy it. A miss returns false at once.
        /// </summary>
        public bool ContainsElements(List<string> requiredElements)
        {
            if (requiredElements == null || requiredElements.Count == 0) return true;
            else if (FormulaeDictionaries == null || FormulaeDictionaries.Count == 0) return false;

            foreach (var element in requiredElements)
            {
                var capital = StringUtils.Capitalize(element);
                bool found = false;
                foreach( var formula in FormulaeDictionaries)
                if( formula.ContainsKey(capital))
                {
                    found = true;
                    break;
                }
                if (!found)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A formula matches when it has the same number of elements as the requirement and every
        /// required amount agrees to within 0.01, absolute, after the optional crystal scaling.
        /// </summary>
        public bool FormulaMatchesFormula(Dictionary<string, double> requiredFormulaDictionary)
        {
            if (requiredFormulaDictionary == null || requiredFormulaDictionary.Count == 0) return true;
            else if (FormulaeDictionaries == null || FormulaeDictionaries.Count == 0) return false;

            foreach( var formula in FormulaeDictionaries)
            {
                if (formula.Count != requiredFormulaDictionary.Count)
                    continue;

                var ratio = 1.0;
                if (ContainsCrystal)
                {
                    // For crystals, the requirement is scaled by the ratio of the two formula
                    // sums, so a multiple of it can match. If the sums were 8 and 2, the ratio 4
                    // makes a required amount of 1 compare against 4.
                    var numA = CMStructure.FormulaSumForDictionary(formula);
                    var numB = CMStructure.FormulaSumForDictionary(requiredFormulaDictionary);
                    ratio = numA / numB;
                }

                var foundFormula = true;
                foreach (var element in requiredFormulaDictionary.Keys)
                {
                    double numElement;
                    if (formula.TryGetValue(element, out numElement))
                    {
                        var numElementFound = requiredFormulaDictionary[element] * ratio;
                        if (Math.Abs(numElement - numElementFound) > 0.01)
                        {
                            foundFormula = false;
                            break;
                        }
                    }
                    else
                    {
                        // A required element absent from this formula rejects it, and the search
                        // moves on to the next formula.
                        foundFormula = false;
                        break;
                    }
                }
                if (foundFormula) return true;
            }
            return false;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Returns one of the shared streams built by the static constructor, so every folder of a
        /// collection shares a single image instance.
        /// </summary>
        private MemoryStream GetFolderImage()
        {
            switch( BrowserCollection )
            {
                case BrowserCollection.None:        return null;
                case BrowserCollection.Documentation: return DocumentationFolderPreview;
                case BrowserCollection.Recent:        return RecentFolderPreview;
                case BrowserCollection.Favourite:     return FavouriteFolderPreview;
                case BrowserCollection.Example:       return ExamplesFolderPreview;
                case BrowserCollection.Library:       return LibraryFolderPreview;
            }
            return null;
        }

        /// <summary>
        /// The returned fragment is put between "CM" and "File.png" to form resource names. Both
        /// the folder previews and CollectionIcon use it.
        /// </summary>
        private static string GetIcon(BrowserCollection browserCollection)
        {
            switch( browserCollection)
            {
                case BrowserCollection.None:          return "";
                case BrowserCollection.Documentation: return "Help";
                case BrowserCollection.Recent:        return "Recent";
                case BrowserCollection.Favourite:     return "Favourite";
                case BrowserCollection.Example:       return "Example";
                case BrowserCollection.Library:       return "Library";
            }
            return string.Empty;
        }

        /// <summary>
        /// Draws a collection icon over the generic folder icon and encodes the result as a PNG
        /// stream. Returns null in the designer.
        /// </summary>
        private static MemoryStream CreateFolderImage(string iconPath)
        {
            if( DesignerProperties.GetIsInDesignMode(new DependencyObject()) ) return null;

            var folder = new BitmapImage();
            folder.BeginInit();
            folder.UriSource = new Uri(@"pack://application:,,,/Resources/FileBrowser/CMFolderIcon.png");
            folder.EndInit();

            var icon = new BitmapImage();
            icon.BeginInit();
            icon.UriSource = new Uri(string.Format(@"pack://application:,,,/Resources/FileBrowser/CM{0}File.png", iconPath));
            icon.EndInit();

            //~ SubMol.1 = bounding box of folder icon
            var boundingBox = new Rect(0, 0, folder.Width, folder.Height);
            //~ SubMol.2 = w,h of CM icon
            var sizeCMIcon = new System.Windows.Size(boundingBox.Width * 0.4, boundingBox.Height * 0.4);
            //~ SubMol.3 = placement of CM icon in SubMol.1
            var placementCMIcon = new Rect(boundingBox.Width * 0.5 - sizeCMIcon.Width * 0.5, boundingBox.Height * 0.5 - sizeCMIcon.Height * 0.5 + 0.05 * boundingBox.Height, sizeCMIcon.Width, sizeCMIcon.Height);
            //~ SubMol.4 = create folder image with CM icon in it
            DrawingVisual drawingVisual = new DrawingVisual();
            // The icon is 40% of the folder's size, centred horizontally and shifted down by 5% of
            // the height. A 100×80 folder gets a 40×32 icon placed at (30, 28).
            DrawingContext drawingContext = drawingVisual.RenderOpen();
            drawingContext.DrawRectangle(null, null, boundingBox);
            drawingContext.DrawImage(folder, new Rect(boundingBox.X, boundingBox.Y, boundingBox.Width, boundingBox.Height));
            drawingContext.DrawImage(icon, new Rect(placementCMIcon.X, placementCMIcon.Y, placementCMIcon.Width, placementCMIcon.Height));
            drawingContext.Close();
            var dpiScale = 1.0;
            // At 96 DPI with a scale of 1, units map one-to-one to pixels. Adding 1 before
            // truncating turns a 100×80 box into a 101×81 bitmap.
            var folderImage = new RenderTargetBitmap((int)((boundingBox.Width + 1) * dpiScale), (int)((boundingBox.Height + 1) * dpiScale), 96 * dpiScale, 96 * dpiScale, System.Windows.Media.PixelFormats.Pbgra32);
            folderImage.Render(drawingVisual);
            //~ SubMol.5 = memory stream with image
            var cmFolder = new MemoryStream();
            var pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(folderImage));
            pngEncoder.Save(cmFolder);
            return cmFolder;
        }

        /// <summary>
        /// Re-renders the resource "CM{icon}.png" into a PNG stream one pixel larger in each
        /// direction than the icon. Returns null in the designer.
        /// </summary>
        private static MemoryStream CreateImageFromIcon(string iconPath)
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject())) return null;

            var icon = new BitmapImage();
            icon.BeginInit();
            icon.UriSource = new Uri(string.Format(@"pack://application:,,,/Resources/FileBrowser/CM{0}.png", iconPath));
            icon.EndInit();

            //~ SubMol.1 = bounding box of icon
            var boundingBox = new Rect(0, 0, icon.Width, icon.Height);
            //~ SubMol.4 = draw icon image
            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();
            drawingContext.DrawImage(icon, boundingBox);
            drawingContext.Close();
            var dpiScale = 1.0;
            var iconImage = new RenderTargetBitmap((int)((boundingBox.Width + 1) * dpiScale), (int)((boundingBox.Height + 1) * dpiScale), 96 * dpiScale, 96 * dpiScale, System.Windows.Media.PixelFormats.Pbgra32);
            iconImage.Render(drawingVisual);
            //~ SubMol.5 = memory stream with image
            var cmIcon = new MemoryStream();
            var pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(iconImage));
            pngEncoder.Save(cmIcon);
            return cmIcon;
        }

        /// <summary>
        /// Render the provided images to one single stack of images, to be displayed when zoomed in enough
        /// </summary>
        /// <param name="images"></param>
        /// <returns></returns>
        public MemoryStream DocumentThumbnail(List<MemoryStream> images)
        {
            // No images gives null. A single image is returned as the same stream instance,
            // without being redrawn.
            if (images.Count == 0) return null;
            else if (images.Count == 1) return images.First();

            //~ SubMol.1 = canvas
            var imageA = System.Drawing.Image.FromStream(images.First()) as System.Drawing.Bitmap;

            //~ SubMol.2 = parameters
            var widthA = 1.0 * CMGraphicsEngine.kPreviewImageSize.Height * 0.8;
            // Every size here derives from the preview height: the base sheet width is 80% of it,
            // each step back adds 14% of that width, and sizeCanvas is 40% of the preview height.
            var rateImg = 0.14 * CMGraphicsEngine.kPreviewImageSize.Height * 0.8;
            var sizeCanvas = 0.4 * CMGraphicsEngine.kPreviewImageSize.Height;
            var height = widthA; var angle = 45.0;
            var lengthLine = Math.Sqrt(sizeCanvas * sizeCanvas + height * height + 2 * sizeCanvas * height * Math.Sin(CMMath.DegToRad * angle));
            var angleTran = sizeCanvas * Math.Sin(CMMath.DegToRad * (90 + angle)) / lengthLine;
            var angleTranIn = Math.Asin(angleTran) * 180.0 / Math.PI;
            var extraSizeAlongCM = Math.Abs((height - sizeCanvas * Math.Sin(CMMath.DegToRad * angle)) * Math.Tan(CMMath.DegToRad * angleTranIn));
            var widthAAlongCM = sizeCanvas * Math.Cos(CMMath.DegToRad * angle);
            var fixPixelSizeWidth = 0.8 * CMGraphicsEngine.kPreviewImageSize.Width;
            var sizeAlongCM = extraSizeAlongCM + widthAAlongCM;
            // scaleA maps the computed length onto 80% of the preview height, after which
            // sizeAlongCM is set to that height directly.
            var scaleA = 0.8 * CMGraphicsEngine.kPreviewImageSize.Height / sizeAlongCM;
            sizeAlongCM = 0.8 * CMGraphicsEngine.kPreviewImageSize.Height;

            // Any images after the sixth are left out of the stack.
            var maxNumOfSheet = images.Count;
            if (maxNumOfSheet > 6) maxNumOfSheet = 6;    // limit number of sheet printed behind CM image

            var widthMaxImg = widthA;
            Rect imgRc = new Rect(0.0, 0.0,
                                            CMGraphicsEngine.kPreviewImageSize.Width, CMGraphicsEngine.kPreviewImageSize.Height);
            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();

            //~ SubMol.2.5 = Create 'reader' between images as some are of different sizes
            Rect[] aRect = new Rect[maxNumOfSheet];
            for (var i = maxNumOfSheet - 1; i >= 0; i--)
            {
                // Sheet i is scaled by widthA / (widthA + i·rateImg), so sheet 0 keeps full size
                // and sheet 1 scales to 1/1.14 ≈ 0.877. Each sheet is centred horizontally, and
                // its top comes from the corner-angle computation.
                widthMaxImg = widthA + i * rateImg;
                var angleLineGr = widthMaxImg - widthA;
                var angleLine = (widthA * Math.Sin(CMMath.DegToRad * angle) - sizeCanvas) / (widthA * Math.Cos(CMMath.DegToRad * angle) + angleLineGr);

                var angleGressCorner = Math.Atan(angleLine) * 180.0 / Math.PI;
                var angleLineNewGr = Math.Sin(CMMath.DegToRad * angleGressCorner) * angleLineGr / Math.Sin(CMMath.DegToRad * (90 + angle - angleGressCorner));
                angleLineNewGr *= scaleA; // Fix scale
                var scaleForA = widthA / widthMaxImg;
                var sizeWidthImg = scaleForA * fixPixelSizeWidth;
                var sizeHeightImg = scaleForA * sizeAlongCM;
                var renderA = new Rect(0.5 * (CMGraphicsEngine.kPreviewImageSize.Width - sizeWidthImg), angleLineNewGr, sizeWidthImg, sizeHeightImg);
                aRect[i] = renderA;
            }

            // Holds the gaps between the tops of neighbouring sheets, filled from the back: entry
            // 0 is the top of the last sheet minus the top of the one before it.
            double[] aHeightBetweenImg = new double[maxNumOfSheet - 1];
            for (var i = maxNumOfSheet - 1; i >= 1; i--)
            {
                aHeightBetweenImg[(maxNumOfSheet - 1) - i] = aRect[i].Top - aRect[i - 1].Top;
            }

            //~ SubMol.3 = place the images along the 'reader'
            var roadStart = aRect[0].Top;
            int readerCount = 0;
            for (var i = maxNumOfSheet - 1; i >= 0; i--)
            {
                var rectA = aRect[i];
                var rectB = new Rect(new System.Windows.Point(rectA.Left, roadStart), rectA.Size);

                // Each sheet is decoded from its stream, converted for WPF drawing and outlined
                // with a 2-unit black border.
                var img = System.Drawing.Image.FromStream(images[i]) as System.Drawing.Bitmap;
                drawingContext.DrawImage(VelriRia.ImageUtils.BitmapToBitmapSource(img), rectB);
                drawingContext.DrawRectangle(null, new Pen(Brushes.Black, 2.0), rectB);

                // There is one gap fewer than sheets, so the last pass leaves roadStart unchanged.
                if (readerCount < aHeightBetweenImg.Length)
                    roadStart += aHeightBetweenImg[readerCount];
                readerCount++;
            }
            drawingContext.Close();

            var dpiScale = 1.0;
            // The canvas is the preview size plus one pixel in each direction.
            var stackImage = new RenderTargetBitmap((int)((imgRc.Width + 1) * dpiScale), (int)((imgRc.Height + 1) * dpiScale), 96 * dpiScale, 96 * dpiScale, System.Windows.Media.PixelFormats.Pbgra32);
            stackImage.Render(drawingVisual);
            var renderedMS = new MemoryStream();
            var pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(stackImage));
            pngEncoder.Save(renderedMS);

            return renderedMS;
        }

        /// <summary>
        /// Directories show their title, or notes cut to 256 characters, followed by the item
        /// count. Files show the title, a structure count when there are several images, and the
        /// first formula on a new line.
        /// </summary>
        private string StringForTooltip()
        {
            string tooltip = string.Empty;
            tooltip = Title;
            if (Children != null)
            {
                if (!string.IsNullOrEmpty(Notes))
                {
                    int kMaxCharacters = 256; string notes = Notes;
                    if (notes.Length > kMaxCharacters)
                    {
                        notes = notes.Substring(0, kMaxCharacters);
                    }
                    // Notes replace the title, for example "Some notes (3 items)".
                    tooltip = string.Format(CultureInfo.InvariantCulture, "{0} ({1} items)", notes, Children.Count());
                }
                else
                {
                    tooltip += string.Format(CultureInfo.InvariantCulture, " ({0} items)", Children.Count());
                }
            }
            else
            {
                if (PreviewsImageStream != null && PreviewsImageStream.Count > 1)
                {
                    int count = PreviewsImageStream.Count;
                    // Without animation one image is left out of the count, so four images show "
                    // (4 structures)" when animating and " (3 structures)" otherwise.
                    if (!UseAnimation) count--;
                    tooltip += string.Format(CultureInfo.InvariantCulture, " ({0} structures)", count);
                }
                if (FormulaeDictionaries != null)
                {
                    // Only the first formula appears, even when a file holds several.
                    var formula = FormulaeDictionaries.First();
                    var formulaText = CMStructure.FormulaStringWithDictionary(formula);
                    tooltip += Environment.NewLine;
                    tooltip += string.Format(CultureInfo.InvariantCulture, "{0}", formulaText);
                }
            }
            // Wraps the text at 80 characters and then strips any trailing line break so the
            // tooltip does not end with an empty line.
            tooltip = StringUtils.Wrap(tooltip, 80);
            if (tooltip.EndsWith(Environment.NewLine)) tooltip = tooltip.TrimEnd(new[] { '\r', '\n' });

            return tooltip;
        }
        #endregion
    }
}
