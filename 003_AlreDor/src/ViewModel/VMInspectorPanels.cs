/*
 * Declares several inspector panel view models that differ only in the title they pass to the base
 * constructor and all start expanded, plus a small column descriptor holding visibility and width.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AlreDor.Model;
using AlreDor.View;
using MelteVan;
using AlreDor;
using CMUtils;
using System.Windows.Threading;
using Prism.Commands;
using VelriRia;
using PropertyChanged;

namespace AlreDor.ViewModel {
    public class VMAtoms : VMInspectorPanelBase {
        public VMAtoms() : base("ATOMS") {
            IsExpanded = true;
        }
    }

    public class VMBonds : VMInspectorPanelBase {
        public VMBonds() : base("BOND SPECIFICATIONS") {
            IsExpanded = true;
            // Only the bonds panel assigns a preferences region; the other panels here leave it at
            // whatever the base class sets.
            PreferencesRegion = "BONDS";
        }
    }

    public class VMNotes : VMInspectorPanelBase {
        public VMNotes() : base("NOTES") {
            IsExpanded = true;
        }
    }

    public class VMModel : VMInspectorPanelBase {
        public VMModel() : base("MODEL") {
            IsExpanded = true;
        }
    }

    public class VMRendering : VMInspectorPanelBase {
        public VMRendering() : base("RENDERING") {
            IsExpanded = true;
        }
    }

    /// <summary>
    /// The event is declared so the PropertyChanged weaving library can raise it when the Visible
    /// or Width setters run.
    /// </summary>
    public class VMAtomColumn : INotifyPropertyChanged {
        public bool Visible { get; set; }
        public DataGridLength Width { get; set; }

        /// <summary>
        /// The field target puts NonSerialized on the event's backing field, so serializing this
        /// object skips its subscribers.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
