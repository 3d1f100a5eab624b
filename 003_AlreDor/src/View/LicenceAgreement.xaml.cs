using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AlreDor.ViewModel;


namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for LicenceAgreement.xaml
    /// </summary>
    public partial class LicenceAgreement : UserControl
    {
        /// <summary>
        /// Loads the licence text when the control is created; a missing or unreadable file throws
        /// here, so the control cannot be constructed without it.
        /// </summary>
        public LicenceAgreement()
        {
            InitializeComponent();
            LoadFile("CMS Licence Agreement.rtf", rtb);
        }

     

        /// <summary>Loads the content of the specified file into the specified rich text box if the file is supported</summary>
        /// <param name="filename">The (full path) name to the file</param>
        /// <exception cref="ArgumentException">filename  is  null  or contains  an  invalid  filename</exception>
        /// <exception cref="FileNotFoundException">filename  was not found....</exception>
        private static void LoadFile(string filename, RichTextBox richTextBox)
        {
            // argument sanity check
            if (String.IsNullOrEmpty(filename))
            {
                // ArgumentNullException derives from ArgumentException, so callers catching
                // ArgumentException also catch the empty-string case.
                throw new ArgumentNullException();
            }

            // form path, and check it exists
            string thePath = System.IO.Path.Combine(VMUtils.GetExecutingPath(), filename);

            if (!System.IO.File.Exists(thePath))
            {
                throw new FileNotFoundException();
            }

            // open the file, determine content type, and load it
            using (FileStream fs = File.OpenRead(thePath))
            {
                // The range covers the whole document, so Load replaces any existing content
                // instead of appending to it.
                TextRange range = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);

                // most likely format
                string format = DataFormats.Text;
                // Extension checks ignore case, so ".RTF" loads as RTF; any other extension is
                // read as plain text.
                string ext = System.IO.Path.GetExtension(filename);

                if (String.Compare(ext, ".xaml", true) == 0)
                {
                    format = DataFormats.Xaml;
                }
                else if (String.Compare(ext, ".rtf", true) == 0)
                {
                    format = DataFormats.Rtf;
                }

                // load it into the control
                range.Load(fs, format);
            }
        }
    }
}
