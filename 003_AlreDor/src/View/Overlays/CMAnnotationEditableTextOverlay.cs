/*
 * Keeps a text annotation in step with its editable rich text box. Each TextChanged event saves
 * the box's content back to the annotation as RTF. It then resizes the annotation frame around the
 * measured text, asks the base overlay to reposition the box, redraws, and reports the change to
 * the undo manager. Dispose must be called to unhook the handler from the text box.
 */
using CMUtils;
using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;

using AlreDor.ViewModel;
using AlreDor.Model;

namespace AlreDor.View.Overlays
{
    using VelriRia;


    class CMAnnotationEditableTextOverlay : CMAnnotationTextOverlay
    {
        /// <summary>
        /// Re-entry guard, set for the whole handler so that a TextChanged raised while the handler
        /// is still working is ignored.
        /// </summary>
        bool Updating;

        //----------------------------------------------------- CMAnnotationEditableTextOverlay -----------------------------------------------------

        public CMAnnotationEditableTextOverlay(UIElement adornedElement, CMAnnotationText annotation)
          : base(adornedElement, annotation)
        {
            _TextBox.TextChanged += TextBox_TextChanged;
        }


        /// <summary>
        /// Method that gets called whenever someone changes the text in the CMAnnotation view.
        /// Here we update other aspects of the CMAnnotationText.
        /// </summary>
        void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.Updating) return;
            this.Updating = true;

            UpdateAnnotationText();

            // Update frame size (ignoring current size):
            _TextBox.Measure(AdornedElement.RenderSize);
            _TextBox.UpdateLayout();
            // Frame is the measured text plus the inset on both sides; for example a desired size
            // of 100×20 with inset 4×2 gives 108×24.
            AnnotationText.FrameSize = new Size(_TextBox.DesiredSize.Width + 2 * AnnotationText.TextInset.Width,
                                                _TextBox.DesiredSize.Height + 2 * AnnotationText.TextInset.Height);

            // Without a manual width, the width comes from the text laid out at MaxWidth less
            // WidthFrameMargin, rounded up, with the margin and insets added back. This replaces
            // the size set just above, and the frame is then placed again for the current view.
            if (! AnnotationText.ManualWidth)
            {
                FormattedText ft = _TextBox.Document.GetFormattedText(_TextBox.MaxWidth - CMAnnotationText.WidthFrameMargin);
                Size fr = new Size(Math.Ceiling(ft.WidthIncludingTrailingWhitespace) + CMAnnotationText.WidthFrameMargin + 2 * AnnotationText.TextInset.Width,
                                                            Math.Ceiling(ft.Height) + 2 * AnnotationText.TextInset.Height);
                AnnotationText.FrameSize = fr;
                AnnotationText.Frame = AnnotationText.FrameForView(new Rect(AdornedElement.RenderSize));
            }

            AnnotationText.ResizeToFitTextForViewFrame(new Rect(AdornedElement.RenderSize));
            this.Update();
            this.InvalidateVisual();

            this.Updating = false;
            // Reported only after the guard is cleared, so each accepted edit produces one undo
            // notification.
            VMUndo.Instance.NoteDocumentChanged();
        }

        void UpdateAnnotationText()
        {
            using (var stream = new MemoryStream())
            {
                using (var text_reader = new StreamReader(stream))
                {
                    var text_range = new TextRange(_TextBox.Document.ContentStart, _TextBox.Document.ContentEnd);
                    text_range.Save(stream, DataFormats.Rtf);
                    // Saving leaves the stream positioned at its end, so it is rewound before
                    // reading the RTF back as a string.
                    text_reader.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                    AnnotationText.Text = text_reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Only detaches the TextChanged handler; the inherited Dispose that is skipped here is
        /// empty.
        /// </summary>
        public override void Dispose()
        {
            if (_TextBox != null)
                _TextBox.TextChanged -= TextBox_TextChanged;
        }

    }
}
