/*
 * Wraps a lattice plane as a bindable view model in which every setter ignores an unchanged value
 * and otherwise raises PropertyChanged, also for the properties derived from it. H, K and L read
 * and write the components of the Indices vector. The label properties come from the wrapped
 * plane's tagged label, and writing a label parses the indices back into H, K and L outside
 * four-index notation. FormattedLabel turns the label into WPF inlines with the shared Font. Only
 * the second constructor takes a plane, copying its display settings; the default constructor
 * leaves it null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using CMUtils;
using DryIoc;
using AlreDor.Model;
using System.Windows.Documents;
using VelriRia;

namespace AlreDor.ViewModel {
    public class VMLatticePlane : INotifyPropertyChanged {
        public double H {
            get => Indices.H;
            set {
                if (H == value) return;
                // The value is written into the existing vector instead of replacing it, so only H
                // is announced, not Indices.
                Indices.H = value;
                OnPropertyChanged(nameof(H));
            }
        }
        public double K {
            get => Indices.K;
            set {
                if (K == value) return;
                Indices.K = value;
                OnPropertyChanged(nameof(K));
            }
        }
        public double L {
            get => Indices.L;
            set {
                if (L == value) return;
                Indices.L = value;
                OnPropertyChanged(nameof(L));
            }
        }
        public CMVector Indices {
            get => _Indices;
            set {
                if (Equals(_Indices, value)) return;
                _Indices = value;
                // H, K and L read through the vector, so a new vector changes all three, and each
                // is announced before Indices itself.
                OnPropertyChanged(nameof(H));
                OnPropertyChanged(nameof(K));
                OnPropertyChanged(nameof(L));
                OnPropertyChanged(nameof(Indices));
            }
        }
        public bool ShowMultiple {
            get => _ShowMultiple;
            set {
                if (_ShowMultiple == value) return;
                _ShowMultiple = value;
                OnPropertyChanged(nameof(ShowMultiple));
            }
        }
        public bool Show {
            get => _Show;
            set {
                if (_Show == value) return;
                _Show = value;
                OnPropertyChanged(nameof(Show));
            }
        }
        public CMColor Color {
            get => _Color;
            set {
                if (Equals(_Color, value)) return;
                _Color = value;
                OnPropertyChanged(nameof(Color));
            }
        }
        public double Opacity {
            get => _Opacity;
            set {
                if (_Opacity == value) return;
                _Opacity = value;
                OnPropertyChanged(nameof(Opacity));
            }
        }
        public double DSpacing {
            get => _DSpacing;
            set {
                if (_DSpacing == value) return;
                _DSpacing = value;
                OnPropertyChanged(nameof(DSpacing));
            }
        }
        public double RelativePosition {
            get => _RelativePosition;
            set {
                if (_RelativePosition == value) return;
                _RelativePosition = value;
                OnPropertyChanged(nameof(RelativePosition));
            }
        }
        public CMLatticePlane LatticePlane {
            get => _LatticePlane;
            // Only the second constructor sets this, and the label properties are read from it, so
            // a change announces them as well.
            private set {
                if (Equals(_LatticePlane, value)) return;
                _LatticePlane = value;
                OnPropertyChanged(nameof(TaggedLabelInBrackets));
                OnPropertyChanged(nameof(Label));
                OnPropertyChanged(nameof(FormattedLabel));
                OnPropertyChanged(nameof(LatticePlane));
            }
        }
        public string TaggedLabelInBrackets {
            get {
                // With no plane, as after the default constructor, a is null and the result is "(
                // )".
                var a = LatticePlane?.TaggedLabel();
                return "( " + a + " )";
            }
            set {
                // This guard, with the matching one in Label, ends the mutual calls between the
                // two setters: when Label is assigned below, it already equals the current label
                // and returns at once.
                if (string.Equals(TaggedLabelInBrackets, value, StringComparison.Ordinal)) { return; }
                var newValue = value;
                if (LatticePlane?.UseFourIndexNotation == true) {

                }
                else {
                    int h, k, l;
                    // Read reports whether three indices were parsed; on failure H, K and L keep
                    // their values, but the notifications below are still raised.
                    if (CMLatticePlane.Read(out h, out k, out l, newValue)) {
                        H = h;
                        K = k;
                        L = l;
                    }
                }

                Label = TaggedLabelInBrackets;
                OnPropertyChanged(nameof(Label));
                OnPropertyChanged(nameof(FormattedLabel));
                OnPropertyChanged(nameof(TaggedLabelInBrackets));
            }
        }
        public string Label {
            get {
                // The text comes only from the wrapped plane, so Label and TaggedLabelInBrackets
                // always give the same string.
                return TaggedLabelInBrackets;
            }
            set {
                if (string.Equals(Label, value, StringComparison.Ordinal)) { return; }
                // Parsing and the label notifications happen in TaggedLabelInBrackets; this setter
                // only repeats two of them.
                TaggedLabelInBrackets = value;
                OnPropertyChanged(nameof(FormattedLabel));
                OnPropertyChanged(nameof(Label));
            }
        }
        /// <summary>
        /// Shared by every instance; changing it raises no notification, so bound views pick up a
        /// new font only when they next read FormattedLabel.
        /// </summary>
        public static CMFont Font = new CMFont("Verdana") { Size = 12 };
        public IEnumerable<Inline> FormattedLabel {
            get {
                // The label is wrapped in glyph tags before formatting, with typeface, size and
                // color taken from Font.
                return StringFormatting.FormatString(string.Format(@"<glyph>{0}</glyph>", Label), Font.Typeface, Font.Size, Font.Color);
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public VMLatticePlane() {
            // LatticePlane stays null here and RelativePosition keeps its default of 0.
            Indices = new CMVector(1, 1, 1);
            DSpacing = 0;
            ShowMultiple = false;
            Show = true;
            Color = new CMColor(1, 0, 0, 1);
            Opacity = 0.5;
        }
        public VMLatticePlane(CMLatticePlane latticePlane) {
            // Set before the other values are copied. A null argument passes this setter unchanged
            // and then throws NullReferenceException on the next line.
            LatticePlane = latticePlane;
            Indices = latticePlane.Indices;
            DSpacing = latticePlane.DSpacing;
            ShowMultiple = latticePlane.ShowMultiple;
            Show = latticePlane.Show;
            Color = latticePlane.Color;
            Opacity = latticePlane.Opacity;
            RelativePosition = latticePlane.RelativePosition;
        }

        protected void OnPropertyChanged(string propertyName) {
            // The null-conditional call avoids an error when nobody has subscribed, as is the case
            // while the constructors run.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Backing fields are hidden from the debugger, so only the notifying properties appear
        /// there.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CMVector _Indices;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _ShowMultiple;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _Show;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CMColor _Color;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _Opacity;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _DSpacing;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _RelativePosition;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CMLatticePlane _LatticePlane;
    }
}
