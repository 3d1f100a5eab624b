/*
 * Browser element for documentation notes that always reports itself as a note. The constructor
 * stores the raw text, converts its tags into a single paragraph in size 15 Segoe UI, and measures
 * the text to set a width. Both derived properties raise change notifications only when their
 * value actually changes.
 */
using VelriRia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;

namespace AlreDor.ViewModel {
    public class VMLibraryBrowserNotes : VMLibraryBrowserElement {
        public override Boolean IsNote {
            get { return true; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        IEnumerable<Block> _formattedNotes;
        /// <summary>
        /// The Object.Equals check means assigning an equal value raises no PropertyChanged event.
        /// </summary>
        public IEnumerable<Block> FormattedNotes { get { return _formattedNotes; } private set { if (Object.Equals(_formattedNotes, value)) return; _formattedNotes = value; OnPropertyChanged("FormattedNotes"); } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        Double _folderNotesWidth;
        public Double FolderNotesWidth { get { return _folderNotesWidth; } private set { if (_folderNotesWidth == value) return; _folderNotesWidth = value; OnPropertyChanged("FolderNotesWidth"); } }
        
        public VMLibraryBrowserNotes(String title, String notes) : base(title, BrowserCollection.Documentation, null) {
            // notes
            Notes = notes;

            CMFont                          font            = new VelriRia.CMFont("Segoe UI") { Size = 15 };
            IEnumerable<Inline>             inlines         = StringFormatting.ConvertTags(notes, font, null);
            Paragraph                       paragraph       = new Paragraph();
            // If ConvertTags returns null, the paragraph stays empty but is still published as the
            // only block.
            if (inlines != null) paragraph.Inlines.AddRange(inlines);
            FormattedNotes                                  = new List<Block>() { paragraph };

            // Width is measured on the raw notes string, not on the converted inlines. Null or
            // empty notes skip measuring and give 0.
            if (!String.IsNullOrEmpty(notes)) {
                Size                        size            = font.MeasureString(notes);
                FolderNotesWidth                            = size.Width;
            } else
                FolderNotesWidth = 0;
        }
    }
}
