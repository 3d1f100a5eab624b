/*
 * Library browser element that can hold children: the constructor passes title, collection and
 * path to the base, then starts an empty child list and an empty observable child collection.
 */
using System;

namespace AlreDor.ViewModel {
    public class VMLibraryBrowserCollection : VMLibraryBrowserElement {
        public VMLibraryBrowserCollection(String title, BrowserCollection browserCollection, String path) : base(title, browserCollection, path) {
            _Children           = new System.Collections.Generic.List<VMLibraryBrowserElement>();
            CollectionChildren   = new System.Collections.ObjectModel.ObservableCollection<VMLibraryBrowserElement>();
        }
    }
}
