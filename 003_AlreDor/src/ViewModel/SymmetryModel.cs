/*
 * View-models for symmetry editing. VMSymmetryOperator shows a CMSymmetryOperator as three
 * editable axis strings for a data grid row. VMLatticeType pairs a lattice letter with a cell
 * choice. SymmetryOperatorValidationRule compares an edited row with the other rows held in Rows.
 * VMSymmetryExplorerViewDirection turns fixed axis buttons into calls on a view callback it is
 * given. The axis strings are never cached here: every read and write goes straight to the wrapped
 * operator, so replacing that operator has to re-announce X, Y and Z.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Resources;
using Prism.Commands;
using AlreDor.Model;
using System.ComponentModel;
using CMUtils;
using System;

namespace AlreDor.ViewModel
{
    public class VMSymmetryOperator : INotifyPropertyChanged
    {
        private CMSymmetryOperator _symmetryOperator;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reads ask the wrapped operator for axis 0; Y and Z below use indices 1 and 2. A write
        /// whose text matches the current string under ordinal comparison is dropped, so retyping
        /// the same text raises no event and leaves the operator untouched.
        /// </summary>
        public string X
        {
            get { return SymmetryOperator.StringForAxis(0); }
            set
            {
                if (string.Equals(X, value, StringComparison.Ordinal)) return;
                SymmetryOperator.SetXString(value);
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(X)));
            }
        }

        public string Y
        {
            get { return SymmetryOperator.StringForAxis(1); }
            set
            {
                if (string.Equals(Y, value, StringComparison.Ordinal)) return;
                SymmetryOperator.SetYString(value);
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Y)));
            }
        }

        public string Z
        {
            get { return SymmetryOperator.StringForAxis(2); }
            set
            {
                if (string.Equals(Z, value, StringComparison.Ordinal)) return;
                SymmetryOperator.SetZString(value);
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Z)));
            }
        }

        /// <summary>
        /// Only the constructors assign this, so each row keeps one operator object for its
        /// lifetime, and the axis properties edit that object in place.
        /// </summary>
        public CMSymmetryOperator SymmetryOperator
        {
            get { return _symmetryOperator; }
            private set
            {
                // When the new operator equals the current one, the axis notifications are skipped
                // entirely.
                if (Equals(_symmetryOperator, value)) return;
                _symmetryOperator = value;
                // Order matters here because we want to populate the datagrid with 'x','y' and 'z' where applicable
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(X)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Y)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Z)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SymmetryOperator))); // We don't really use this to update the datagrid, but we keep it if we ever need it in the future
            }
        }

        public VMSymmetryOperator()
        {
            // A new empty row starts from the operator built from the text "x y z", so the grid
            // shows those three strings in a fresh row.
            SymmetryOperator = new CMSymmetryOperator("x y z"); 
        }
                
        public VMSymmetryOperator(CMSymmetryOperator sym)
        {
            SymmetryOperator = sym;
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }

    public class VMLatticeType
    {
        public string Description { get; set; }

        /// <summary>
        /// Fixed at construction, while CellChoice stays writable and can flip IsPrimitiveLattice
        /// later.
        /// </summary>
        public char LatticeType { get; private set; } 
        
        public char CellChoice { get; set; }


        public bool IsPrimitiveLattice
        {
            get
            {
                // 'P' is primitive whatever the cell choice. 'R' counts only with the rhombohedral
                // cell choice: a fresh 'R' has CellChoiceNone from the constructor, so it reports
                // false until CellChoice is changed. Every other letter gives false.
                if (LatticeType == 'P')                
                    return true;                
                else if (LatticeType == 'R' && CellChoice == CMSpaceGroups.CellChoiceRhombohedral)
                    return true;
                else
                    return false;
            }
        }
        
        public VMLatticeType(char lt)
        {
            LatticeType = lt;
            CellChoice = CMSpaceGroups.CellChoiceNone;
            // Description starts as null, and concatenating the letter onto null gives just the
            // letter, so new VMLatticeType('F') has Description "F".
            Description += LatticeType.ToString();
        }
    }

    public class SymmetryOperatorValidationRule : ValidationRule
    {
        public object Rows { get; set; }

        /// <summary>
        /// Runs on the binding group after the edited values are committed to the row. The false
        /// argument means it does not run when the target is updated from the source.
        /// </summary>
        public SymmetryOperatorValidationRule() : base(ValidationStep.CommittedValue, false)
        {            
        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // The value is expected to be a BindingGroup whose first item is the edited row, and
            // Rows must be an ICollection of VMSymmetryOperator.
            var bindingGroup = value as BindingGroup;
            var modifiedRow = bindingGroup.Items[0] as VMSymmetryOperator;

            foreach (VMSymmetryOperator row in Rows as ICollection<VMSymmetryOperator>)
            {
                // Compared by reference, so the edited row is never matched against itself.
                if (row == modifiedRow)
                    continue;

                // A row is a duplicate only when both its rotation and its translation match. The
                // duplicate edited row is removed from the collection instead of being reported
                // invalid. Returning straight after Remove means the foreach never advances over
                // the changed collection.
                if (row.SymmetryOperator.HasSameRotation(modifiedRow.SymmetryOperator) && row.SymmetryOperator.HasSameTranslation(modifiedRow.SymmetryOperator))
                {
                    (Rows as ICollection<VMSymmetryOperator>).Remove(modifiedRow);
                    return ValidationResult.ValidResult;
                }
            }

            // Every path returns ValidResult, so this rule never blocks the edit; its only effect
            // is the removal above.
            return ValidationResult.ValidResult;
        }
    }


    public class VMSymmetryExplorerViewDirection
    {
        /// <summary>
        /// Called with a view direction, a second vector and a flag. The owner supplies it, and
        /// every command below forwards through it.
        /// </summary>
        private Action<CMVector, CMVector, bool> SetViewDirection;

        public System.Windows.Input.ICommand SetViewDirectionACommand { get; private set; }
        public System.Windows.Input.ICommand SetViewDirectionBCommand { get; private set; }
        public System.Windows.Input.ICommand SetViewDirectionCCommand { get; private set; }

        public System.Windows.Input.ICommand SetViewDirection111Command { get; private set; }
        public System.Windows.Input.ICommand SetViewDirection110Command { get; private set; }
        public System.Windows.Input.ICommand SetViewDirection101Command { get; private set; }
        public System.Windows.Input.ICommand SetViewDirection011Command { get; private set; }

        public System.Windows.Input.ICommand SetViewDirectionAStarCommand { get; private set; }
        public System.Windows.Input.ICommand SetViewDirectionBStarCommand { get; private set; }
        public System.Windows.Input.ICommand SetViewDirectionCStarCommand { get; private set; }

        public VMSymmetryExplorerViewDirection(Action<CMVector, CMVector, bool> setViewDirection)
        {
            SetViewDirection = setViewDirection;

            SetViewDirectionACommand = new DelegateCommand(OnSetViewDirectionA);
            SetViewDirectionBCommand = new DelegateCommand(OnSetViewDirectionB);
            SetViewDirectionCCommand = new DelegateCommand(OnSetViewDirectionC);

            SetViewDirectionAStarCommand = new DelegateCommand(OnSetViewDirectionAStar);
            SetViewDirectionBStarCommand = new DelegateCommand(OnSetViewDirectionBStar);
            SetViewDirectionCStarCommand = new DelegateCommand(OnSetViewDirectionCStar);

            SetViewDirection111Command = new DelegateCommand(OnSetViewDirection111);
            SetViewDirection110Command = new DelegateCommand(OnSetViewDirection110);
            SetViewDirection101Command = new DelegateCommand(OnSetViewDirection101);
            SetViewDirection011Command = new DelegateCommand(OnSetViewDirection011);
        }

        private void OnSetViewDirectionA()
        {
            // Looks along (-1,0,0) with (0,0,1) as the second vector. The B and C commands use
            // their own fixed pairs in the same way.
            SetViewDirection(new CMVector(-1, 0, 0), new CMVector(0, 0, 1), false);
        }

        private void OnSetViewDirectionB()
        {
            SetViewDirection(new CMVector(0, 1, 0), new CMVector(0, 0, 1), false);
        }

        private void OnSetViewDirectionC()
        {
            SetViewDirection(new CMVector(0, 0, -1), new CMVector(0, 1, 0), false);
        }

        private void OnSetViewDirection111()
        {
            SetViewDirection(new CMVector(1, 1, 1), new CMVector(0, -1, 0), false);
        }

        private void OnSetViewDirection110()
        {
            SetViewDirection(new CMVector(1, 1, 0), new CMVector(0, 0, 1), false);
        }

        private void OnSetViewDirection101()
        {
            SetViewDirection(new CMVector(1, 0, 1), new CMVector(0, -1, 0), false);
        }

        private void OnSetViewDirection011()
        {
            SetViewDirection(new CMVector(0, 1, 1), new CMVector(-1, 0, 0), false);
        }

        private void OnSetViewDirectionAStar()
        {
            // The star commands pass exactly the same vector pairs as A, B and C; the only
            // difference is the final flag, which is true here.
            SetViewDirection(new CMVector(-1, 0, 0), new CMVector(0, 0, 1), true);
        }

        private void OnSetViewDirectionBStar()
        {
            SetViewDirection(new CMVector(0, 1, 0), new CMVector(0, 0, 1), true);
        }

        private void OnSetViewDirectionCStar()
        {
            SetViewDirection(new CMVector(0, 0, -1), new CMVector(0, 1, 0), true);
        }
    }
}
