/*
 * Models a tree of gallery entries for WPF binding, where each node is a folder when it holds a
 * child list and a file otherwise, and every property setter raises PropertyChanged only when the
 * value actually changes. AddChildren links a child to its Parent and mirrors folder children into
 * an observable list of sub-collections. Nodes start with a shared placeholder preview stream.
 * CreatePreview walks the tree and replaces that placeholder with an image read through a file
 * importer or loaded from the path itself. The comparer sorts folders ahead of files and each
 * group by title.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlreDor.ViewModel
{
    public class VMGalleryElementComparer : IComparer<VMGalleryElement>
    {
        /// <summary>
        /// Orders nulls first, then folders before files, and within each group by culture-aware
        /// Title comparison, so folder B sorts before file A. A null elementA gives -1 even when
        /// elementB is also null.
        /// </summary>
        public Int32 Compare(VMGalleryElement elementA, VMGalleryElement elementB)
        {
            if      (elementA == null            ) return -1;
            else if (elementB == null            ) return  1;
            else if (elementA.IsDirectory        )
            {
                if (elementB.IsDirectory)
                    return elementA.Title.CompareTo(elementB.Title);
                return -1;
            }
            else
            {
                if (elementB.IsDirectory)
                    return 1;
                return elementA.Title.CompareTo(elementB.Title);
            }
        }
    }

    public class VMGalleryElement : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public const String SCGalleryWebVideoExtension = "webvideo";

        /// <summary>
        /// Shared placeholder preview. CreatePreview compares against this exact instance to tell
        /// an unset preview from a real one, so nodes must keep the same reference rather than a
        /// copy. It stays null at design time.
        /// </summary>
        private static MemoryStream DefaultPreviewStream;

        private String title;
        private String path;
        private List<Dictionary<String, Double>> formulaeDictionaries;
        private Boolean containsCrystal;
        private Boolean containsMolecule;
        private MemoryStream previewImageStream;
        private List<MemoryStream> previewsImageStream;
        private Boolean generatePreview;
        private Boolean isSelected;
        private Boolean isExpanded;
        private Boolean isFavourite;
        private GalleryCollection galleryCollection;
        private System.Collections.ObjectModel.ObservableCollection<VMGalleryElement> _CollectionChildren;
        private VMGalleryElement parent;
        private Boolean hasToGeneratePreview;
        private ICommand command;
        private List<VMGalleryElement> children;

        static VMGalleryElement()
        {
            // Skipped at design time, so DefaultPreviewStream remains null there; otherwise the
            // resource is copied into one memory stream that all nodes share.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                System.Windows.Resources.StreamResourceInfo imageStreamInfo = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Gallery/CMLoading.png"));

                DefaultPreviewStream = new MemoryStream();
                imageStreamInfo.Stream.CopyTo(DefaultPreviewStream);
            }
        }

        /// <summary>
        /// Every public constructor chains through here, so each node begins with the placeholder
        /// preview and no command.
        /// </summary>
        private VMGalleryElement(string title, GalleryCollection browserCollection)
        {
            this.Title                = title;
            this.GalleryCollection    = browserCollection;
            this.PreviewImageStream   = DefaultPreviewStream;
            this.Command              = null;
        }

        public VMGalleryElement(string title, GalleryCollection iconPath, string path) : this(title, iconPath)
        {
            this.Path                 = path;
        }

        /// <summary>
        /// Command entries replace the placeholder with a PNG rendered from the named gallery icon.
        /// Because CreatePreview acts only on a null or placeholder preview, that icon is not
        /// overwritten later.
        /// </summary>
        public VMGalleryElement(string title, GalleryCollection iconPath, string path, string icon, ICommand command) : this(title, iconPath, path)
        {
            this.Command              = command;
            this.PreviewImageStream   = VMGalleryElement.CreateImageFromIcon(icon);
        }

        #region Properties

        public string Title
        {
            get { return this.title; }
            set { if (String.Equals(this.title, value, StringComparison.Ordinal)) return; this.title = value; OnPropertyChanged(nameof(this.Title)); }
        }

        public string Path
        {
            get { return this.path; }
            // IsWebVideo is computed from Path, so its change is announced together with Path's.
            private set { if (String.Equals(this.path, value, StringComparison.Ordinal)) return; this.path = value; OnPropertyChanged(nameof(this.IsWebVideo)); OnPropertyChanged(nameof(this.Path)); }
        }

        public string Tooltip
        {
            get { return String.Empty; }
        }

        public List<Dictionary<String, Double>> FormulaeDictionaries
        {
            get { return this.formulaeDictionaries; }
            private set { if (Object.Equals(this.FormulaeDictionaries, value)) return; this.formulaeDictionaries = value; OnPropertyChanged(nameof(this.FormulaeDictionaries)); }
        }

        public Boolean ContainsCrystal
        {
            get { return this.containsCrystal; }
            private set { if (this.containsCrystal == value) return; this.containsCrystal = value; OnPropertyChanged(nameof(this.ContainsCrystal)); }
        }

        public Boolean ContainsMolecule
        {
            get { return this.containsMolecule; }
            private set { if (this.containsMolecule == value) return; this.containsMolecule = value; OnPropertyChanged(nameof(this.ContainsMolecule)); }
        }

        public MemoryStream PreviewImageStream
        {
            get { return this.previewImageStream; }
            set { if (Object.Equals(this.previewImageStream, value)) return; this.previewImageStream = value; OnPropertyChanged(nameof(this.PreviewImageStream)); }
        }

        public List<MemoryStream> PreviewsImageStream
        {
            get { return this.previewsImageStream; }
            private set { if (Object.Equals(this.PreviewsImageStream, value)) return; this.previewsImageStream = value; OnPropertyChanged(nameof(this.PreviewsImageStream)); }
        }

        public bool GeneratePreview
        {
            get { return this.generatePreview; }
            set { if (this.generatePreview == value) return; this.generatePreview = value; OnPropertyChanged(nameof(this.GeneratePreview)); }
        }

        public Boolean IsSelected
        {
            get { return this.isSelected; }
            set { if (this.isSelected == value) return; this.isSelected = value; OnPropertyChanged(nameof(this.IsSelected)); }
        }

        public Boolean IsExpanded
        {
            get { return this.isExpanded; }
            set { if (this.isExpanded == value) return; this.isExpanded = value; OnPropertyChanged(nameof(this.IsExpanded)); }
        }

        public Boolean IsFavourite
        {
            get { return this.isFavourite; }
            set { if (this.isFavourite == value) return; this.isFavourite = value; OnPropertyChanged(nameof(this.IsFavourite)); }
        }

        public GalleryCollection GalleryCollection
        {
            get { return this.galleryCollection; }
            set { if (this.galleryCollection == value) return; this.galleryCollection = value; OnPropertyChanged(nameof(this.GalleryCollection)); }
        }

        public String CollectionIcon
        {
            // IconPath is always empty, so this yields ImageRoot followed by
            // /Resources/Gallery/CMFile.png for every node.
            get { return String.Format("{1}/Resources/Gallery/CM{0}File.png", this.IconPath, VMGalleryElement.ImageRoot); }
        }

        public IEnumerable<VMGalleryElement> Children
        {
            get { return this._Children; }
        }

        public System.Collections.ObjectModel.ObservableCollection<VMGalleryElement> CollectionChildren
        {
            get { return this._CollectionChildren; }
            protected set { if (Object.Equals(this.CollectionChildren, value)) return; this._CollectionChildren = value; OnPropertyChanged(nameof(this.CollectionChildren)); }
        }

        public Boolean IsDirectory
        {
            // A node is a folder exactly when its child list exists, even if that list is empty.
            // AddChildren turns a file node into a folder by creating the list.
            get { return this._Children != null; }
        }

        public VMGalleryElement Parent
        {
            get { return this.parent; }
            // Parents is derived from Parent, so both changes are raised.
            private set { if (Object.Equals(this.parent, value)) return; this.parent = value; OnPropertyChanged(nameof(this.Parents)); OnPropertyChanged(nameof(this.Parent)); } 
        }

        public IEnumerable<VMGalleryElement> Parents
        {
            // Builds the ancestry chain root first and ending with this node: for root > A > B,
            // B.Parents yields root, A, B. It is rebuilt recursively on every read.
            get { return this.Parent == null ? new List<VMGalleryElement> { this } : this.Parent.Parents.Concat(new List<VMGalleryElement> { this }); }
        }

        public Boolean HasToGeneratePreview
        {
            get { return this.hasToGeneratePreview; }
            set { if (this.hasToGeneratePreview == value) return; this.hasToGeneratePreview = value; OnPropertyChanged(nameof(this.HasToGeneratePreview)); }
        }

        public ICommand Command
        {
            get { return this.command; }
            private set { if (Object.Equals(this.command, value)) return; this.command = value; OnPropertyChanged(nameof(this.Command)); }
        }

        public virtual Boolean IsNote
        {
            get { return false; }
        }

        public Boolean IsWebVideo
        {
            get
            {
                if (String.IsNullOrEmpty(this.Path))
                    return false;

                // Case-sensitive substring test for .webvideo anywhere in the path, so
                // clip.webvideo and a.webvideo.bak both count, but CLIP.WEBVIDEO does not.
                String ext = String.Format(".{0}", VMGalleryElement.SCGalleryWebVideoExtension);
                return this.Path.Contains(ext);
            }
        }

        private String IconPath
        {
            get 
            { 
                return String.Empty;
            }
        }

        protected List<VMGalleryElement> _Children
        {
            get { return this.children; }
            // Children and IsDirectory both derive from this list, so they are raised along with
            // it.
            set { if (Object.Equals(this._Children, value)) return; this.children = value; OnPropertyChanged(nameof(this.Children)); OnPropertyChanged(nameof(this.IsDirectory)); OnPropertyChanged(nameof(this._Children)); }
        }

        #endregion

        #region Methods

        static private String ImageRoot
        {
            get{ return "pack://application:,,,/WinCD;component"; }
        }

        /// <summary>
        /// A file node with a path loads a preview only when HasToGeneratePreview is set and the
        /// current preview is null or the shared placeholder, so an image already loaded is not
        /// reloaded. A folder node recurses into all children when createChildrenPreviews is true.
        /// The recursive call always passes true, so the flag only limits the top-level call. The
        /// token is handed down unchanged.
        /// </summary>
        public void CreatePreview(Boolean createChildrenPreviews = true, CancellationToken? cancellationToken = default(CancellationToken?))
        {
            if (IsDirectory == false && String.IsNullOrEmpty(this.Path) == false)
            {
                //Set preview
                if (HasToGeneratePreview && (PreviewImageStream == null || PreviewImageStream == DefaultPreviewStream))
                {
                    MemoryStream imageStream       = null;
                    List<MemoryStream> imageStreams = null;

                    // When an importer exists for the path, it runs with HideErrors set. Its
                    // preview image is used, falling back to its icon image, and its list of extra
                    // previews is stored as is.
                    AlreDor.Files.FileImporter _FileImporter = AlreDor.Files.FileImporter.GetFileImporter(this.Path, false, true);
                    if (_FileImporter != null)
                    {
                        _FileImporter.HideErrors = true;
                        imageStream              = _FileImporter.PreviewImage();
                        if (imageStream          == null)
                            imageStream          = _FileImporter.IconImage();

                        imageStreams             = _FileImporter.PreviewImages();
                        this.PreviewsImageStream = imageStreams;
                    }
                    else
                    {
                        // Without an importer the path is opened directly as an image, so it must
                        // form an absolute URI such as a full file path.
                        BitmapImage image = new BitmapImage(new Uri(this.Path, UriKind.Absolute));
                        imageStream       = VelriRia.ImageUtils.BitmapImageToMemoryStream(image);
                    }

                    _FileImporter = null;

                    // Nothing was loaded, so the placeholder is kept and GeneratePreview is
                    // cleared. HasToGeneratePreview stays set and the preview is still the
                    // placeholder, so a later call tries again.
                    if (imageStream == null)
                    {
                        imageStream          = VMGalleryElement.DefaultPreviewStream;
                        this.GeneratePreview = false;
                    }

                    this.PreviewImageStream = imageStream;
                }
            }
            else if (this.IsDirectory == true && createChildrenPreviews == true)
            {
                // Iterates over a copy of the child list, so adding or removing a child during a
                // preview does not break the enumeration.
                foreach (VMGalleryElement childBrowserElement in this._Children.ToList())
                { 
                    childBrowserElement.CreatePreview(true, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Creates the child list even for a null element, which by itself makes this node a
        /// folder. The same element may be added twice. Only folder children that are not web
        /// videos also go into CollectionChildren.
        /// </summary>
        public void AddChildren(VMGalleryElement element)
        {
            if (this._Children == null) this._Children = new List<VMGalleryElement>();
            if (element != null)
            {
                this._Children.Add(element);
                element.Parent   = this;
                if (element.IsDirectory && !element.IsWebVideo)
                {
                    if (this.CollectionChildren == null) this.CollectionChildren = new System.Collections.ObjectModel.ObservableCollection<VMGalleryElement>();
                    this.CollectionChildren.Add(element);
                }
            }
        }

        /// <summary>
        /// Removes the element from both lists but leaves its Parent pointing at this node.
        /// </summary>
        public void RemoveChildren(VMGalleryElement element)
        {
            if (this._Children == null) return;
            if (element != null && this._Children.Contains(element)) this._Children.Remove(element);
            if (element != null && this.CollectionChildren != null && this.CollectionChildren.Contains(element)) this.CollectionChildren.Remove(element);
        }

        /// <summary>
        /// Recurses only into the children held in CollectionChildren, then empties both lists. The
        /// lists stay allocated, so this node still reports IsDirectory afterwards.
        /// </summary>
        public void Clear()
        {
            if (this.CollectionChildren != null)
            {
                foreach (VMGalleryElement child in this.CollectionChildren)
                { 
                    child.Clear();
                }
            }

            if(this._Children            != null) this._Children.Clear();
            if(this.CollectionChildren   != null && this.CollectionChildren.Count > 0) this.CollectionChildren.Clear();
        }

        /// <summary>
        /// Returns null at design time. Otherwise it draws the gallery icon CM{iconPath}.png into a
        /// visual and renders it at 96 DPI into a bitmap one pixel larger than the truncated image
        /// size in each direction. That bitmap is then encoded as PNG into a new stream, so a 32 x
        /// 32 icon yields a 33 x 33 bitmap.
        /// </summary>
        static private MemoryStream CreateImageFromIcon(String iconPath)
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject())) return null;

            BitmapImage image   = new BitmapImage();
            image.BeginInit();
            image.UriSource     = new Uri(String.Format("pack://application:,,,/Resources/Gallery/CM{0}.png", iconPath));
            image.EndInit();

            Rect imgSize        = new Rect(0.0, 0.0, image.Width, image.Height);

            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();

            drawingContext.DrawImage(image, imgSize);
            drawingContext.Close();

            // The scale is cast to int before it multiplies the size, so only whole-number scales
            // change the pixel dimensions.
            double renderingScale               = 1.0;
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(((int)(imgSize.Width  + 1)) * ((int)renderingScale),
                                                                        ((int)(imgSize.Height + 1)) * ((int)renderingScale),
                                                                        96 * renderingScale,
                                                                        96 * renderingScale,
                                                                        System.Windows.Media.PixelFormats.Pbgra32);

            renderTargetBitmap.Render(drawingVisual);

            MemoryStream mStream = new MemoryStream();
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            // Saving leaves the stream positioned at its end.
            encoder.Save(mStream);

            return mStream;
        }

        protected void OnPropertyChanged(String propertyName)
        {
            // Copying the handler first means a subscriber removed on another thread between the
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
