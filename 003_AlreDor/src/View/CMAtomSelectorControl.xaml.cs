/*
 * Shows an element symbol backed by dependency properties that the XAML binds to through the root
 * element. Changing AtomList makes the MultiBinding on the background border's Background call
 * UpdateSource. Changing IsPrimaryBond switches the symbol text between extra-bold and normal
 * weight. CurrentElements and SelectCommand have no callbacks and are only carried for the XAML to
 * use.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using AlreDor.ViewModel;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMAtomSelectorControl.xaml
    /// </summary>
    public partial class CMAtomSelectorControl : UserControl
    {
        public static readonly DependencyProperty SymbolProperty;
        public static readonly DependencyProperty CurrentElementsProperty;
        public static readonly DependencyProperty AtomListProperty;
        public static readonly DependencyProperty SelectCommandProperty;
        public static readonly DependencyProperty IsPrimaryBondProperty;

        public string Symbol
        {
            get => (string) GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        public IEnumerable<string> CurrentElements
        {
            get => (IEnumerable<string>) GetValue(CurrentElementsProperty);
            set => SetValue(CurrentElementsProperty, value);
        }

        public IEnumerable<VMAtom> AtomList
        {
            get => (IEnumerable<VMAtom>) GetValue(AtomListProperty);
            set => SetValue(AtomListProperty, value);
        }

        /// <summary>
        /// Registered as AtomList's change callback, so it runs whenever the list reference
        /// changes, not when items inside the same list change. It needs background's Background to
        /// be set by a MultiBinding, because GetMultiBindingExpression returns null otherwise.
        /// </summary>
        public static void AtomListChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // force the content to completely recalculate when the atom list changes.
            if (d is CMAtomSelectorControl control)
            {
                BindingOperations.GetMultiBindingExpression(control.background, Border.BackgroundProperty).UpdateSource();
            }
        }

        public ICommand SelectCommand
        {
            get => (ICommand) GetValue(SelectCommandProperty);
            set => SetValue(SelectCommandProperty, value);
        }

        public bool IsPrimaryBond
        {
            get => (bool) GetValue(IsPrimaryBondProperty);
            set => SetValue(IsPrimaryBondProperty, value);
        }

        /// <summary>
        /// WPF only calls this on a change, so the registered default of true never triggers it by
        /// itself. Until the value changes, the symbol keeps the weight set in XAML. For example,
        /// setting false gives Normal, and setting true again gives ExtraBold.
        /// </summary>
        public static void IsPrimaryBondChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CMAtomSelectorControl control)
            {
                if (control.IsPrimaryBond)
                {
                    control.symbol.FontWeight = FontWeights.ExtraBold;
                }
                else
                {
                    control.symbol.FontWeight = FontWeights.Normal;
                }
            }
        }


        static CMAtomSelectorControl()
        {
            // An unset Symbol shows "O".
            SymbolProperty = DependencyProperty.Register("Symbol", typeof(string), typeof(CMAtomSelectorControl),
                new PropertyMetadata("O"));

            CurrentElementsProperty = DependencyProperty.Register("CurrentElements",
                typeof(IEnumerable<string>), typeof(CMAtomSelectorControl),
                new PropertyMetadata(null));

            // The metadata holds only the callback, so the default is null and the callback does
            // not run for it.
            AtomListProperty = DependencyProperty.Register("AtomList", typeof(IEnumerable<VMAtom>),
                typeof(CMAtomSelectorControl),
                new PropertyMetadata(AtomListChangedCallback));

            SelectCommandProperty = DependencyProperty.Register("SelectCommand", typeof(ICommand),
                typeof(CMAtomSelectorControl),
                new PropertyMetadata(null));


            // The default of true is paired with IsPrimaryBondChangedCallback, which only reacts
            // to later changes.
            IsPrimaryBondProperty = DependencyProperty.Register("IsPrimaryBond", typeof(bool),
                typeof(CMAtomSelectorControl),
                new PropertyMetadata(true, IsPrimaryBondChangedCallback));
        }

        public CMAtomSelectorControl()
        {
            InitializeComponent();

            root.DataContext = this;
        }
    }
}
