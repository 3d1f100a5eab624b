/*
 * A tag editor. Text typed in a box becomes a keyword when Return, Tab or comma is pressed, and
 * Backspace in an empty box removes the last keyword. Both paths change the Keywords list in
 * place, refresh keywordsList by hand and then run KeywordCommand with the control as the
 * parameter. Assigning a whole new list rebinds the displayed items through the property-changed
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace AlreDor.View {
    /// <summary>
    /// Interaction logic for KeywordsControl.xaml
    /// </summary>
    public partial class KeywordsUserControl : UserControl {

        #region Keywords

        /// <summary>
        /// The callback only runs when a different list is assigned; Add and RemoveAt on the same
        /// list don't trigger it, which is why the handlers call Items.Refresh.
        /// </summary>
        public static readonly DependencyProperty KeywordsProperty =
            DependencyProperty.Register("Keywords", typeof(List<string>), typeof(KeywordsUserControl), new PropertyMetadata(null, OnKeywordsPropertyChanged));

        public List<string> Keywords {
            get { return (List<string>)GetValue(KeywordsProperty); }
            set { SetValue(KeywordsProperty, value); }
        }
        static void OnKeywordsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            KeywordsUserControl control = d as KeywordsUserControl;
            if (control != null) {
                control.keywordsList.ItemsSource = e.NewValue as List<string>;
            }
        }


        #endregion
        
        #region Command

        // DependencyProperty for the custom add command
        public ICommand KeywordCommand {
            get { return (ICommand)GetValue(KeywordCommandProperty); }
            set { SetValue(KeywordCommandProperty, value); }
        }

        /// <summary>
        /// Registered as an attached property, but also used through the instance wrapper; the
        /// handlers read it with GetKeywordCommand(this), which returns the same value.
        /// </summary>
        public static readonly DependencyProperty KeywordCommandProperty =
            DependencyProperty.RegisterAttached("KeywordCommand", typeof(ICommand), typeof(KeywordsUserControl), new PropertyMetadata(null));

        public static ICommand GetKeywordCommand(DependencyObject obj) {
            return (ICommand)obj.GetValue(KeywordCommandProperty);
        }

        public static void SetKeywordCommand(DependencyObject obj, ICommand value) {
            obj.SetValue(KeywordCommandProperty, value);
        }


        #endregion

        public KeywordsUserControl() {
            InitializeComponent();
            // The preview handler catches Backspace in an empty box before the textbox processes
            // it; commit keys go through the ordinary KeyDown.
            textBox.PreviewKeyDown += TextBlock_PreviewKeyDown;
            textBox.KeyDown += TextBlock_KeyDown;
        }

        #region Event Handlers

        private void Control_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Clicking anywhere on the control sends keyboard focus to the textbox.
            GetFocus();
        }

        private void TextBlock_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Back) {
                if (textBox.Text.Length > 0) { 
                    // Do nothing: If catching keydown event for backspace that would prevent user from 
                    // seeing & editing part-typed tag only later to find that they deleted it.
                } else {
                    RemoveLastKeyword();
                    // Marking it handled stops the Backspace from reaching the later KeyDown
                    // handling.
                    e.Handled = true;
                }
            }
        }


        private void TextBlock_KeyDown(object sender, KeyEventArgs e) {
            // Comma is treated as a commit key, and because the event is handled it is never typed
            // into the box.
            if (e.Key == Key.Return || e.Key == Key.Tab || e.Key == Key.OemComma) {
                var keyword = textBox.Text;

                // Assigning a new list goes through the property callback, so keywordsList gets it
                // as ItemsSource before the first Add.
                if (Keywords == null) Keywords = new List<string>();

                // Check for duplicate tag (not case sensitive)
                if (keyword.Length > 0 && !Keywords.Select(k => k.ToLower()).Contains(keyword.ToLower())) {
                    // Update UI
                    Keywords.Add(keyword);
                    // Empty text and case-insensitive duplicates are skipped with no command run;
                    // for example, "Graphene" is rejected when "graphene" is already in the list.
                    keywordsList.Items.Refresh();

                    // Fire command
                    if (GetKeywordCommand(this) != null) {
                        GetKeywordCommand(this).Execute(this);
                    }
                }

                // Reset editor textbox
                textBox.Clear();
                // The box is cleared even when the keyword was rejected, and handling the key
                // stops Tab from moving focus away.
                e.Handled = true;
            } else if (e.Key == Key.Back) {
                if (textBox.Text.Length > 0) {
                    // Do nothing: If catching keydown event for backspace that would prevent user from 
                    // seeing & editing part-typed tag only later to find that they deleted it.
                } else {
                    RemoveLastKeyword();
                    e.Handled = true;
                }
            }
        }

        #endregion

        public void GetFocus() {
            Keyboard.Focus(textBox);
        }

        private void RemoveLastKeyword() {
            // Does nothing on a null or empty list, and in that case the command is not run
            // either.
            if (Keywords != null && Keywords.Any()) {
                Keywords.RemoveAt(Keywords.Count - 1);
                keywordsList.Items.Refresh();

                if (GetKeywordCommand(this) != null) {
                    GetKeywordCommand(this).Execute(this);
                }
            }
        }

    }
}
