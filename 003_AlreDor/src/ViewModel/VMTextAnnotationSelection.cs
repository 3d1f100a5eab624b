/*
 * Holds the formatting state of a selected text annotation for data binding: frame stroke and
 * fill, font settings, character styles, paragraph alignment, and position and size. It is a
 * property bag with no logic of its own, and its auto-properties are meant to raise
 * PropertyChanged through the PropertyChanged weaving library.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using AlreDor;
using AlreDor.Model;
using AlreDor.View;
using CMUtils;
using VelriRia;
using PropertyChanged;

namespace AlreDor.ViewModel {
    public class VMTextAnnotationSelection : INotifyPropertyChanged {
        public CMColor StrokeColor { get; set; }
        public CMColor FillColor { get; set; }
        public double FrameThickness { get; set; }
        public bool DrawFrame { get; set; }
        public bool FillFrame { get; set; }
        public CMAnnotationText Annotation { get; set; }
        /// <summary>
        /// A WPF TextSelection, the selected range of a rich text editor, kept next to the
        /// annotation object.
        /// </summary>
        public TextSelection Selection { get; set; }
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public bool IsUnderline { get; set; }
        /// <summary>
        /// Superscript and subscript are separate flags, and nothing in this class stops both being
        /// true at once.
        /// </summary>
        public bool IsSuperscript { get; set; }
        public bool IsSubscript { get; set; }
        /// <summary>
        /// The four alignment flags are independent booleans rather than one enum, so keeping only
        /// one of them true is left to the code that sets them.
        /// </summary>
        public bool IsLeftAlignment { get; set; }
        public bool IsCentreAlignment { get; set; }
        public bool IsRightAlignment { get; set; }
        public bool IsFullAlignment { get; set; }
        public FontFamily FontFamily { get; set; }
        public FamilyTypeface FontTypeface { get; set; }
        public double FontSize { get; set; }
        public CMColor FontColor { get; set; }
        /// <summary>
        /// Position and size are plain doubles with no bounds checks here, so zero or negative
        /// values pass through unchanged.
        /// </summary>
        public double XPosition { get; set; }
        public double YPosition { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
