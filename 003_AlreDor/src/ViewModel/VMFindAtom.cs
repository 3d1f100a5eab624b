/*
 * Backs a dialog that looks up an atom either by site label or by a one-based atom number typed as
 * text. The caller supplies NumAtoms and SiteLabels. Assigning SiteLabels resets Label to the
 * first label. Each Label change makes the OK command re-query CanExecuteOkCommand, which runs
 * FoundLabel. Setting NumAtoms does not refresh the command, so set it before SiteLabels for the
 * number check to use it.
 */
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Media3D;

namespace AlreDor.ViewModel
{
    public class VMFindAtom : VMMenuBase
    {
        int _NumAtoms;
        public int NumAtoms
        {
            get { return _NumAtoms; }
            set
            {
                if (_NumAtoms != value) {
                    _NumAtoms  = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(NumAtoms)));
                }
            }
        }

        IEnumerable<string> _SiteLabels;
        public IEnumerable<string> SiteLabels
        {
            get { return _SiteLabels; }
            set
            {
                if (Equals(_SiteLabels, value)) return;
                _SiteLabels = value;
                OnSiteLabelsChanged();
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SiteLabels)));
            }
        }

        string _SelectedLabel;
        public string SelectedLabel
        {
            get { return _SelectedLabel; }
            set
            {
                if (string.Equals(_SelectedLabel, value, System.StringComparison.Ordinal)) return;
                _SelectedLabel  = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedLabel)));
            }
        }

        string _Label;
        public string Label
        {
            get { return _Label; }
            set
            {
                if (string.Equals(_Label, value, System.StringComparison.Ordinal)) return;
                _Label  = value;
                OnLabelChanged();
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Label)));
            }
        }

        public VMFindAtom() : base("Find Atom")
        {
            OkText = "Find";
        }

        void OnSiteLabelsChanged()
        {
            // First throws if SiteLabels is null or empty, so callers must supply at least one
            // label; the new Label then passes through its setter and refreshes the OK command.
            Label = SiteLabels.First();
        }

        /// <summary>
        /// OkCommand must be a Prism DelegateCommandBase; otherwise the cast gives null and the
        /// call throws.
        /// </summary>
        void OnLabelChanged()
        {
            (OkCommand as DelegateCommandBase).RaiseCanExecuteChanged();
        }

        protected override bool CanExecuteOkCommand()
        {
            return FoundLabel();
        }

        bool FoundLabel()
        {
            var tempLabel = Label;
            // An empty label is looked up as "?". Since "?" cannot parse as a number, it passes
            // only if that exact label is in SiteLabels.
            if (Label.Length == 0) tempLabel = "?";
            int index = SiteLabels.ToList().IndexOf(tempLabel);
            if (index == -1) {
                // Example: Label "7" with NumAtoms 10 and no site labeled "7" parses to 7 and
                // passes, while "0" or "11" fail the one-based range check.
                if (int.TryParse(tempLabel, out index)) {
                    if ((index > 0) && (index <= NumAtoms)) {
                        return true;
                    }
                }
                return false;
            } else {
                return true;
            }
        }
    }
}
