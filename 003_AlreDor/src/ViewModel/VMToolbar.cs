/*
 * Defines preset toolbar items and the Prism PubSubEvent types, with their payload classes, used
 * to pass messages through the event aggregator. Each toolbar subclass only fills fields of its
 * base class, such as Text, ImagePath, Tooltip or Visible, in its constructor. Each event class
 * adds nothing to PubSubEvent, so its identity and generic argument decide what publishers and
 * subscribers exchange. The payload classes are set once in their constructors and read-only
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using CMUtils;
using MelteVan;

using DryIoc;
using Prism.Commands;
using Prism.Events;
using AlreDor.Utils;
using AlreDor.Model;
using System.Windows.Threading;

namespace AlreDor.ViewModel {
	/// <summary>
	/// Sets only Text and Tooltip; all other fields keep the base defaults.
	/// </summary>
	public class CMToolbarUnitsItem : CMToolbarItem {
		public CMToolbarUnitsItem() : base() {
			Text = "Units";
			Tooltip = "Units selection";
		}


	}

	public class CMToolbarAnimationItem : CMToolbarItem {
		public CMToolbarAnimationItem() : base() {
			Text = "Animation";
		}

    }

    /// <summary>
    /// The nullable bool payload allows three states: true, false and null.
    /// </summary>
    public class SelectionEvent : PubSubEvent<bool?> { }
    public class SelectionInfoEvent : PubSubEvent<CMStructure> { }
    public class AtomHighlightEvent : PubSubEvent<AtomHighlightEventArgs> { }

    /// <summary>
    /// Stores the given sequence reference without copying it. A lazily built sequence is therefore
    /// enumerated again by each subscriber that reads Atoms.
    /// </summary>
    public class AtomHighlightEventArgs {
        public CMStructure Structure { get; private set; }
        public IEnumerable <CMAtomDescriptor> Atoms { get; private set; }
    
        public AtomHighlightEventArgs (CMStructure structure, IEnumerable<CMAtomDescriptor> atoms) {
            Structure = structure;
            Atoms = atoms;
        }
    }

    public class BondHighlightEvent : PubSubEvent<CMBond> { }

    public class WindowLogEvent : PubSubEvent<String> { }
    public class ActiveSelectionEvent : PubSubEvent<VMStructure> { }

    public class StructureSelectedEvent : PubSubEvent<VMStructure> { }
    public class StructureInfoEvent : PubSubEvent<CMStructure> { }

    public class ReplotStructureEvent : PubSubEvent<ReplotStructureEventArgs> { }

    public class ReplotStructureEventArgs {
        public CMStructure Structure { get; private set; }
        public Object Sender { get; private set; }
        public Boolean OnlyRedraw { get; private set; }
        /// <summary>
        /// onlyRedraw defaults to false, so callers that omit it request more than a redraw. Sender
        /// lets subscribers identify the publisher.
        /// </summary>
        public ReplotStructureEventArgs(CMStructure structure, Object sender, Boolean onlyRedraw = false) {
            Structure = structure;
            Sender = sender;
            OnlyRedraw = onlyRedraw;
        }
    }


    /// <summary>
    /// Used to reregister structure's parsing and create topas string
    /// </summary>
    public class ReplotStructureModellingEvent : PubSubEvent<ReplotStructureEventArgs> { }
    public class AtomChangeEvent : PubSubEvent<object> { } // we have this extra event because it doesn't trigger reevaluation of anisotropics
    public class AutoCentreEvent : PubSubEvent<bool> { }
    public class LegendEvent : PubSubEvent<VMStructure> { }
    public class HiliteColorEvent : PubSubEvent<CMColor> { }
    public class NewStructureEvent : PubSubEvent<VMStructure> { }
    /// <summary>
    /// Carries a sequence of paths, so one publish can open several files.
    /// </summary>
    public class OpenFileEvent : PubSubEvent<IEnumerable<string>> { }
    public class SimulationEnergyEvent: PubSubEvent<double> { }

    public class LatticePlanesEvent: PubSubEvent<object> { }
    public class LatticePlanesSelectionEvent: PubSubEvent<object> { }
    public class ElementColoursEvent: PubSubEvent<object> { }

    public class ShowAtomLabelsEvent: PubSubEvent<object> { }

    /// <summary>
    /// Both live events carry the whole CMStructure rather than a view model.
    /// </summary>
    public class LiveDiffractionEvent : PubSubEvent<CMStructure>{}
    public class LiveSingleCrystalIntensitiesEvent : PubSubEvent<CMStructure>{}

    /// <summary>
    /// The only item here that sets Text, ImagePath and Tooltip together.
    /// </summary>
    public class CMToolbarAnimateItem : CMToolbarItem {
        public CMToolbarAnimateItem() : base() {
            Text = "Play";
            ImagePath = "Animation";
            Tooltip = "Click to animate the structures list. Click-and-hold for animation options (frame rate, etc.)";
        }
    }
    /// <summary>
    /// Both double items add nothing to the base constructor; they differ from CMToolbarDoubleItem
    /// and from each other only as types.
    /// </summary>
    public class CMToolbarTwoItem : CMToolbarDoubleItem {
        public CMToolbarTwoItem() : base() {

        }
    }
    public class CMToolbarTwoRepeatItem : CMToolbarDoubleItem {
        public CMToolbarTwoRepeatItem() : base() {

        }
    }
    /// <summary>
    /// Sets Visible to true explicitly, unlike the other items here.
    /// </summary>
    public class CMToolbarTidyItem: CMToolbarItem {
        public CMToolbarTidyItem() : base() {
            ImagePath = "OptimizeRange";
            Text = "Tidy";
            Visible = true;
            Tooltip = "Shows the Tidy sheet, letting you optimize the display of your structure.";
        }
    }



}
