using AlreDor.Model;
using CMUtils;
using PropertyChanged;
namespace AlreDor.ViewModel
{
    /// <summary>
    /// Line Annotation ViewModel for the selection form
    /// part of the MVVM pattern.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class VMLineAnnotationSelection
    {
        /// <summary> The line width. </summary>
        public double LineWidth { get; set; }

        /// <summary>
        /// Whether there is an arrowhead at the start of the line
        /// </summary>
        public bool HasArrowA { get; set; }

        /// <summary>
        /// Whether there is an arrowhead at the end of the line
        /// </summary>
        public bool HasArrowB { get; set; }

        /// <summary> The line stroke color. </summary>
        public CMColor StrokeColor { get; set; }

        /// <summary>
        /// The x-position of the line at its start.
        /// </summary>
        public double XStartPosition { get; set; }

        /// <summary>
        /// The y-position of the line at its start.
        /// </summary>
        public double YStartPosition { get; set; }

        /// <summary>
        /// The x-position of the line at its end.
        /// </summary>
        public double XEndPosition { get; set; }

        /// <summary>
        /// The y-position of the line at its end.
        /// </summary>
        public double YEndPosition { get; set; }

        /// <summary>
        /// Copy of the line annotation.
        /// </summary>
        public CMAnnotationLine Annotation { get; set; }
    }
}
