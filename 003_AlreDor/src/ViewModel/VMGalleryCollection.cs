/*
 * A gallery node that is a folder from the start: assigning an empty child list makes IsDirectory
 * true before any child is added.
 */
using System.Collections.Generic;

namespace AlreDor.ViewModel
{
    public class VMGalleryCollection : VMGalleryElement
    {
        public VMGalleryCollection(string title, GalleryCollection browserCollection, string path = null) : base(title, browserCollection, path)
        {
            this._Children                   = new List<VMGalleryElement>();
            this.CollectionChildren          = new System.Collections.ObjectModel.ObservableCollection<VMGalleryElement>();
        }
    }
}
