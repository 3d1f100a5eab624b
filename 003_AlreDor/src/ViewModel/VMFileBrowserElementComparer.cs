using System;
using System.Collections.Generic;

namespace AlreDor.ViewModel {
    public class VMFileBrowserElementComparer :IComparer<VMLibraryBrowserElement> {
        public Int32 Compare(VMLibraryBrowserElement elementA, VMLibraryBrowserElement elementB) {
            // A null element sorts before anything else, so two nulls also return -1 rather than
            // 0.
            if (elementA == null)
                return -1;
            else if (elementB == null)
                return 1;
            else
                // folders first
                if (elementA.IsDirectory) {
                    if (elementB.IsDirectory) {
                        return elementA.Title.CompareTo(elementB.Title);    // folder versus folder  - alphabetise by name
                    } else
                        return -1;                                          // folder versus file    - folder wins
                } else {
                    if (elementB.IsDirectory) {
                        return 1;                                           // file versus folder    - folder wins
                    } else
                        return elementA.Title.CompareTo(elementB.Title);    // file versus file      - alphabetise by name
                }
        }
    }
}
