using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using CMUtils;
using AlreDor.Model;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// View-model entry in an atom tree. An entry whose Children collection is non-null acts as a
    /// parent and summarises its children. An entry with null Children is a leaf whose display
    /// strings come from its Descriptor. Every setter raises PropertyChanged so bound views
    /// refresh, and most setters skip the event when the new value equals the old one.
    /// </summary>
    public class VMAtom : INotifyPropertyChanged
    {
        public VMAtom ()
        {
            Preview = null;
            PreviewDescription = null;
            Multiplicity = 1;
            // The coordinate, occupancy and Uiso columns start as "-" placeholders, so a row shows
            // something before UpdateFracCoordinateStrings or Update fills them in. Multiplicity
            // starts at 1 rather than the int default of 0.
            XString = "-";
            YString = "-";
            ZString = "-";
            OccupancyString = "-";
            UisoString = "-";
        }

        // Static format strings here are to speed up the string concatenation which typically happens
        // after adding each new atom to a crystal (for the number of atoms display update).
        private static string CMAtomRowCrystalCoordinateFormat = "{0:F4}";
        /// <summary>
        /// Molecules get three decimals and crystals four. For example, 0.123456 becomes "0.123"
        /// for a molecule and "0.1235" for a crystal.
        /// </summary>
        private static string CMAtomRowMoleculeCoordinateFormat = "{0:F3}";

        /// <summary>
        /// The attribute targets the compiler-generated delegate field behind the event, so
        /// formatters that honour NonSerialized leave the subscribed handlers out when this object
        /// is serialized.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged (string propertyName)
        {
            // With no subscribers the null-conditional call does nothing, so raising a
            // notification before any view binds is harmless.
            PropertyChanged?.Invoke (this, new PropertyChangedEventArgs (propertyName));
        }

        /// <summary>
        /// Recurses through the tree with the same isMolecule flag. Any entry with a non-null
        /// Children collection shows "-" in all three coordinate columns, even when the collection
        /// is empty, and passes the call down. Only entries with null Children format numbers, and
        /// those need a non-null Descriptor with FracCoordinates, because it is dereferenced
        /// without a check.
        /// </summary>
        public void UpdateFracCoordinateStrings (bool isMolecule)
        {
            // For atom titles, update the strings showing fractional coordinates. These are always in crystals,
            // and if not, they are in molecules.

            if (this.Children != null) // If not atom type, and this is a parent with children
            {
                XString = "-";
                YString = "-";
                ZString = "-";
                foreach (VMAtom child in Children)
                {
                    child.UpdateFracCoordinateStrings (isMolecule);
                }
            }
            else // If atom type, or a parent with no children
            {
                string format = null;
                if (isMolecule)
                    format = CMAtomRowMoleculeCoordinateFormat;
                else
                    format = CMAtomRowCrystalCoordinateFormat;

                // InvariantCulture keeps a period as the decimal separator whatever the user's
                // locale, so 0.5 never renders as "0,5000".
                XString = string.Format (CultureInfo.InvariantCulture, format, Descriptor.FracCoordinates.X);
                YString = string.Format (CultureInfo.InvariantCulture, format, Descriptor.FracCoordinates.Y);
                ZString = string.Format (CultureInfo.InvariantCulture, format, Descriptor.FracCoordinates.Z);
            }
        }

        // Make sure the label and tooltip string reflect the number of children, when there's e.g. multiple atom types.
        public string StringForLabelTooltip
        {
            get
            {
                // Parents show a site count instead of occupancy. With Label "O" and three
                // children the text is "O (3 sites)". A count of 1 or less gives "O (1 site)".
                if (Children != null)
                {
                    int count = Children.Count;
                    if (count > 1)
                        return string.Format (CultureInfo.InvariantCulture, "{0} ({1} sites)", Label, count);
                    else
                        return string.Format (CultureInfo.InvariantCulture, "{0} (1 site)", Label);
                }
                else
                {
                    // For a leaf, the occupancy string goes through
                    // CMStructure.SubscriptedStringForFormulaString before it is wrapped in
                    // parentheses. When OccupancyString is null or empty, the result is the label
                    // followed by an empty "()".
                    string subscriptedOccupancyString = string.Empty;
                    if (!string.IsNullOrEmpty (OccupancyString))
                    {
                        subscriptedOccupancyString = CMStructure.SubscriptedStringForFormulaString (OccupancyString);
                    }
                    return string.Format (CultureInfo.InvariantCulture, "{0} ({1})", Label, subscriptedOccupancyString);
                }
            }
        }

        /// <summary>
        /// Resolves which descriptor to use. Its own Descriptor wins if set. Otherwise a parent
        /// adopts its first child's descriptor and stores it, or stores null when it has no
        /// children. It then refreshes OccupancyString, whose setter also re-raises
        /// StringForLabelTooltip so the label text follows.
        /// </summary>
        public void Update ()
        {
            // When an atom type is removed, this gets used to update the atom type entity

            CMAtomDescriptor descriptor = null;
            if (Descriptor != null)
            {
                descriptor = Descriptor;
            }
            else
            {
                if (Children != null)
                {
                    VMAtom child = Children.FirstOrDefault ();
                    if (child != null)
                    {
                        descriptor = child.Descriptor;
                    }
                    // This runs even when descriptor is still null, so a childless parent keeps a
                    // null Descriptor.
                    Descriptor = descriptor;
                }
            }

            // Parents mirror their Label into OccupancyString. Leaves call SymbolOrOccupancyString
            // on the resolved descriptor, so a leaf reaching this point must have a Descriptor.
            if (Children != null)
                OccupancyString = Label;
            else
                OccupancyString = descriptor.SymbolOrOccupancyString ();
        }

        private bool _visible;
        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value)
                    return;
                _visible = value;
                RaisePropertyChanged (nameof (VMAtom.Visible));
            }
        }

        private bool _showLabel;
        public bool ShowLabel
        {
            get => _showLabel;
            set
            {
                if (_showLabel == value)
                    return;
                _showLabel = value;
                RaisePropertyChanged (nameof (VMAtom.ShowLabel));
            }
        }

        private string _label;
        public string Label
        {
            get => _label;
            set
            {
                // Ordinal comparison means only an exact character change counts.
                // StringForLabelTooltip is raised as well because its text embeds Label.
                if (string.Equals (_label, value, StringComparison.Ordinal))
                    return;
                _label = value;
                RaisePropertyChanged (nameof (VMAtom.StringForLabelTooltip));
                RaisePropertyChanged (nameof (VMAtom.Label));
            }
        }

        private CMColor _color;
        public CMColor Color
        {
            get => _color;
            set
            {
                // The static object.Equals handles null on either side and then defers to the
                // type's own Equals. A Color equal by value therefore raises no event.
                if (Equals (_color, value))
                    return;
                _color = value;
                RaisePropertyChanged (nameof (VMAtom.Color));
            }
        }

        private double _radius;
        public double Radius
        {
            get => _radius;
            set
            {
                // Unlike most setters here, Radius, SphereStyle, PolyStyle, EllipsoidStyle and
                // PlotEllipsoidAsSphere raise PropertyChanged on every assignment, even when the
                // value is unchanged.
                _radius = value;
                RaisePropertyChanged (nameof (VMAtom.Radius));
            }
        }

        private CMSphereStyle _sphereStyle;
        public CMSphereStyle SphereStyle
        {
            get => _sphereStyle;
            set
            {
                _sphereStyle = value;
                RaisePropertyChanged (nameof (VMAtom.SphereStyle));
            }
        }

        private CMPolyStyle _polyStyle;
        public CMPolyStyle PolyStyle
        {
            get => _polyStyle;
            set
            {
                _polyStyle = value;
                RaisePropertyChanged (nameof (VMAtom.PolyStyle));
            }
        }

        private CMEllipsoidStyle _ellipsoidStyle;
        public CMEllipsoidStyle EllipsoidStyle
        {
            get => _ellipsoidStyle;
            set
            {
                _ellipsoidStyle = value;
                RaisePropertyChanged (nameof (VMAtom.EllipsoidStyle));
            }            
        }

        private bool _plotEllipsoidAsSphere;
        public bool PlotEllipsoidAsSphere
        {
            get => _plotEllipsoidAsSphere;
            set
            {
                _plotEllipsoidAsSphere = value;
                RaisePropertyChanged (nameof (VMAtom.PlotEllipsoidAsSphere));
            }
        }

        /// <summary>
        /// Contains a reference to the Atom Type for each atom
        /// </summary>
        private CMAtomDescriptor _descriptor;
        public CMAtomDescriptor Descriptor
        {
            get => _descriptor;
            set
            {
                // Changing the descriptor does not refresh the coordinate or occupancy strings.
                // UpdateFracCoordinateStrings or Update has to be called for that.
                if (Equals (_descriptor, value))
                    return;
                _descriptor = value;
                RaisePropertyChanged (nameof (VMAtom.Descriptor));
            }
        }

        /// <summary>
        /// The string for rotaional point group partial coordination
        /// </summary>
        public string CoordinationString
        {
            // This auto-property raises no PropertyChanged, so a view bound to it does not see
            // later changes.
            get;
            set;
        }

        private int _multiplicity;
        public int Multiplicity
        {
            get => _multiplicity;
            set
            {
                // Multiplicity is stored as given, with no range check.
                if (_multiplicity == value)
                    return;
                _multiplicity = value;
                RaisePropertyChanged (nameof (VMAtom.Multiplicity));
            }
        }

        #region Atom Row Display Values

        private string _xString;
        public string XString
        {
            get => _xString;
            set
            {
                if (string.Equals (_xString,value,StringComparison.Ordinal))
                    return;
                _xString = value;
                RaisePropertyChanged (nameof (VMAtom.XString));
            }
        }

        private string _yString;
        public string YString
        {
            get => _yString;
            set
            {
                if (string.Equals (_yString, value, StringComparison.Ordinal))
                    return;
                _yString = value;
                RaisePropertyChanged (nameof (VMAtom.YString));
            }
        }

        private string _zString;
        public string ZString
        {
            get => _zString;
            set
            {
                if (string.Equals (_zString, value, StringComparison.Ordinal))
                    return;
                _zString = value;
                RaisePropertyChanged (nameof (VMAtom.ZString));
            }
        }

        private string _occupancyString;
        public string OccupancyString
        {
            get => _occupancyString;
            set
            {
                if (string.Equals (_occupancyString,value,StringComparison.Ordinal))
                    return;
                _occupancyString = value;
                // Also notifies StringForLabelTooltip, because a leaf's label text includes the
                // subscripted occupancy.
                RaisePropertyChanged (nameof (VMAtom.StringForLabelTooltip));
                RaisePropertyChanged (nameof (VMAtom.OccupancyString));
            }
        }

        private string _UisoString;
        public string UisoString
        {
            get => _UisoString;
            set
            {
                if (string.Equals (_UisoString, value, StringComparison.Ordinal))
                    return;
                _UisoString = value;
                RaisePropertyChanged (nameof (VMAtom.UisoString));
            }
        }

        private object _preview;
        public object Preview
        {
            get => _preview;
            set
            {
                // Preview is typed as object, so equality is reference or overridden equality,
                // depending on what is stored.
                if (Equals (_preview, value))
                    return;
                _preview = value;
                RaisePropertyChanged (nameof (VMAtom.Preview));
            }
        }

        private string _previewDescription;
        public string PreviewDescription
        {
            get => _previewDescription;
            set
            {
                if (string.Equals (_previewDescription, value, StringComparison.Ordinal))
                    return;
                _previewDescription = value;
                RaisePropertyChanged (nameof (VMAtom.PreviewDescription));
            }
        }

        private bool _canDrawSolidPolyhedra;
        public bool CanDrawSolidPolyhedra
        {
            get => _canDrawSolidPolyhedra;
            set
            {
                if (_canDrawSolidPolyhedra == value)
                    return;
                _canDrawSolidPolyhedra = value;
                RaisePropertyChanged (nameof (VMAtom.CanDrawSolidPolyhedra));
            }
        }
        #endregion

        #region Row Expansion State Tracker

        /// <summary>
        /// These events are static. One subscription hears expand and collapse events from every
        /// VMAtom, and the sender is passed as the argument. Handlers stay referenced by the class
        /// until they unsubscribe.
        /// </summary>
        public static event Action<VMAtom> RowExpanding;
        public static event Action<VMAtom> RowCollapsing;

        /// <summary>
        /// Nullable, so a row starts in a third state, null, before it is first expanded or
        /// collapsed.
        /// </summary>
        private bool? _isExpanded;
        public bool? IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                if (IsExpanded == value)
                    return;

                if ((_isExpanded != value))
                {
                    _isExpanded = value;
                    // True fires RowExpanding and false fires RowCollapsing. These static handlers
                    // run before PropertyChanged for IsExpanded is raised.
                    if (_isExpanded.Value)
                    {
                        RowExpanding?.Invoke (this);
                    }
                    else
                    {
                        RowCollapsing?.Invoke (this);
                    }
                }

                RaisePropertyChanged (nameof (VMAtom.IsExpanded));
            }
        }
        #endregion

        #region Children
        private ObservableCollection<VMAtom> _children;
        public ObservableCollection<VMAtom> Children
        {
            get => _children;
            set
            {
                // Only replacing the whole collection raises StringForLabelTooltip here. Adding or
                // removing items in the existing collection does not refresh the site count
                // through this class.
                if (Equals (_children, value))
                    return;
                _children = value;
                RaisePropertyChanged (nameof (VMAtom.StringForLabelTooltip));
                RaisePropertyChanged (nameof (VMAtom.Children));
            }
        }
        #endregion

        #region Parent, Level
        private VMAtom _parent;
        public VMAtom Parent
        {
            get
            {
                return _parent;
            }
            set
            {
                if (Equals (_parent, value))
                    return;
                _parent = value;
                RaisePropertyChanged (nameof (VMAtom.Parent));
                // Level is derived once, when Parent is assigned. A child of a level-2 parent
                // becomes level 3. Setting Parent to null leaves Level as it was, and a later
                // change to the parent's Level does not propagate to existing children.
                if (_parent != null)
                    Level = _parent.Level + 1;
            }
        }

        private int _level;
        public int Level
        {
            get => _level;
            set
            {
                // Roots keep the int default of 0 unless Level is set directly.
                if (_level == value)
                    return;
                _level = value;
                RaisePropertyChanged (nameof (VMAtom.Level));
            }
        }
        #endregion

        #region Row Visbility State Tracker
        /// <summary>
        /// IsVisible has its own backing field, separate from Visible, and setting one never
        /// changes the other.
        /// </summary>
        private bool _isVisible;
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value)
                    return;
                _isVisible = value;
                RaisePropertyChanged (nameof (VMAtom.IsVisible));
            }
        }
        #endregion
    }
}
