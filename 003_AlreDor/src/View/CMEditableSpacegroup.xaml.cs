/*
 * Provides an inline-editable label: a text block shows the Text dependency property, and a
 * left-button press or receiving focus swaps it for a text box. On entering edit mode EditingText
 * is copied from Text, the text box is shown and the block hidden, and keyboard focus plus full
 * selection are deferred through the dispatcher. Pressing Return moves focus to the parent, which
 * raises lost focus; that handler shows the text block again, hides the box and resets EditingText
 * to Text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelriRia;

namespace AlreDor.View
{
    public partial class CMEditableSpacegroup : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(CMEditableSpacegroup),
                new UIPropertyMetadata(TextPropertyChangedCallback));

        public string Text
        {
            get => (string) GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Runs whenever Text changes; a null new value skips the redraw, otherwise the text block
        /// is asked to render again.
        /// </summary>
        public static void TextPropertyChangedCallback( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            if (d is CMEditableSpacegroup esg && e.NewValue != null )
            {
                esg.textBlockName.InvalidateVisual();
            }
        }

        /// <summary>
        /// Holds the working copy shown in the text box; it is overwritten from Text both when
        /// editing starts and when focus leaves.
        /// </summary>
        public static readonly DependencyProperty EditingTextProperty =
            DependencyProperty.Register("EditingText", typeof(string), typeof(CMEditableSpacegroup),
                new UIPropertyMetadata());

        public string EditingText
        {
            get => (string) GetValue(EditingTextProperty);
            set => SetValue(EditingTextProperty, value);
        }

        public CMEditableSpacegroup()
        {
            InitializeComponent();
        }

        private void textBlockName_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if( e.ChangedButton == MouseButton.Left )
            {
                SetFocusOnTextBox();
            }
        }

        private void textBoxName_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox) sender;
            textBlockName.Visibility = Visibility.Visible;
            ((TextBox) sender).Visibility = Visibility.Hidden;
            EditingText = Text;
        }

        private void textBoxName_KeyDown(object sender, KeyEventArgs e)
        {
            var textBox = (TextBox) sender;
            if (e.Key == Key.Return)
            {
                FocusHelper.MoveFocusToParent(textBox);
            }
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            SetFocusOnTextBox();
        }

        private void SetFocusOnTextBox()
        {
            EditingText = Text;
            var txtBox = textBoxName;
            txtBox.Visibility = Visibility.Visible;
            textBlockName.Visibility = Visibility.Hidden;
            // Focus and selection are queued rather than applied at once, because the text box has
            // only just been made visible and may not accept keyboard focus until layout has run.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Keyboard.Focus(txtBox);
                txtBox.SelectAll();
            }));
        }
    }
}
