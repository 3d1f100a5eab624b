/*
 * Serializable layout record for one window: which panels are shown, their sizes, the inspector
 * panes, the legend and scale bar, animation settings and the window frame. The constructor fills
 * defaults and places the frame at the static Left/Top, with a size of 1280x800. GraphSize derives
 * the area left for the crystal graph by removing the space of the visible panels. Equals compares
 * only panel visibility and layout choices, not sizes, the frame or animation settings.
 */
using CMUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace AlreDor.Model
{
    [Serializable]
    public class CMWindowState
    {
        /// <summary>
        /// Pane titles are the strings used in VisibleInspectorPanes and InspectorTabChoice; the
        /// constructor selects the Info pane.
        /// </summary>
        public const string InfoInspectorTitle = "Info";
        public const string AtomsInspectorTitle = "Atoms";
        public const string BondsInspectorTitle = "Bonds";
        public const string PlanesInspectorTitle = "Planes";
        public const string VolumeInspectorTitle = "Volume";
        public const string ExtrasInspectorTitle = "Extras";
        public const string SelectionInspectorTitle = "Selection";
        public const string LegacyRenderingInspectorTitle = "Rendering"; // for backwards compatibility
        public const string LegacyModelInspectorTitle = "Model"; // for backwards compatibility
        /// <summary>
        /// Fixed pixel sizes that GraphSize subtracts from the window frame.
        /// </summary>
        public const int kInspectorWidth = 290;
        public const int kRulerHeight = 32;
        public const int kToolbarHeight = 60;

        // Original position of window in screen coordinates (pixels)
        public static double Left { get; set; }

        /// <summary>
        /// Left and Top are static, so every instance shares them, and only the constructor reads
        /// them: changing them affects states created later. Standard .NET binary serialization
        /// stores instance fields only, so these two values are not written.
        /// </summary>
        public static double Top { get; set; }
        public bool ShowLegend { get; set; }
        public CMLegend Legend { get; set; }
        public bool ShowScaleBar { get; set; }
        public CMScaleBar ScaleBar { get; set; }
        public bool ShowStructuresList { get; set; }
        public bool ShowInspector { get; set; }
        public bool ShowLog { get; set; }
        public bool UseVerticalLayout { get; set; } //vertical split if true, horizonal split of false
        public bool ShowToolstrip { get; set; }
        public CMDockChoice ToolstripDockChoice { get; set; }
        public bool ShowRuler { get; set; }
        public CMStructuresListMode StructuresListMode { get; set; }
        public double StructuresListWidth { get; set; }

        // Relative height of the log to the crystal graph (i.e 2 for log twice the height of the graph) Default 0.2 i.e. one-fifth of the total height
        public double LogRelativeHeight { get; set; }

        public List<string> VisibleInspectorPanes { get; set; }
        public string InspectorTabChoice { get; set; }

        public Rect WindowFrame { get; set; }

        // primary selection in StructuresList
        public int PrimarySelectionIndex { get; set; }

        // Animation settings
        public double AnimationTimePerStructure { get; set; }

        public bool AnimationLoopBackAndForth { get; set; }
        public bool AnimationSyncScale { get; set; }
        public bool AnimationSyncRotation { get; set; }
        public bool AnimationAutoRotate { get; set; }
        public bool IsMaximized { get; set; }

        public CMWindowState()
        {
            ShowLegend = true;
            ShowScaleBar = true;
            ShowStructuresList = false;
            ShowInspector = true;
            ShowLog = false;
            UseVerticalLayout = false;
            ShowToolstrip = true;
            ToolstripDockChoice = CMDockChoice.kLegendDockChoiceBottomCentre;
            ShowRuler = true;
            StructuresListMode = CMStructuresListMode.kStructuresListModeThumbnail;
            StructuresListWidth = 210;
            LogRelativeHeight = 0.2;
            VisibleInspectorPanes = new List<string>();
            InspectorTabChoice = InfoInspectorTitle;
            // The frame origin is taken from the static Left/Top at construction time.
            WindowFrame = new Rect(new Point(Left, Top), new Size(1280, 800));
            AnimationTimePerStructure = 0.05;
            AnimationLoopBackAndForth = true;
            AnimationSyncScale = true;
            AnimationSyncRotation = true;
            AnimationAutoRotate = false;
            IsMaximized = false;
            // Starts at -1, which lies outside any valid list index.
            PrimarySelectionIndex = -1;
            Legend = new CMLegend();
            ScaleBar = new CMScaleBar();
        }

        // Returns the dimensions of the crystal graph accounting for whether/not various panels are shown
        public Size GraphSize()
        {
            // Example: a 1280x800 frame with the list (210), inspector (290) and ruler (32) shown
            // and the toolbar (60) removed gives 780x708; with a horizontal log at 0.2 the height
            // becomes 708/1.2 = 590.
            Size size = WindowFrame.Size;

            if (ShowStructuresList)
                size.Width -= this.StructuresListWidth;

            if (ShowInspector)
                size.Width -= CMWindowState.kInspectorWidth;

            if (ShowRuler)
                size.Height -= CMWindowState.kRulerHeight;

            // The toolbar height is subtracted whether or not ShowToolstrip is set, because this
            // local flag is fixed to true.
            bool showToolstrip = true;
            if (showToolstrip)
                size.Height -= CMWindowState.kToolbarHeight;

            // The log takes a share of one dimension, leaving the graph 1/(1+LogRelativeHeight) of
            // it: the width in vertical layout, the height otherwise.
            if (ShowLog)
            {
                //log considered appended onto right/bottom depending on if vertical/horizontal layout respectively
                if (UseVerticalLayout)
                {
                    size.Width /= (1.0 + LogRelativeHeight);
                }
                else
                {
                    size.Height /= (1.0 + LogRelativeHeight);
                }
            }

            return size;
        }

        public override string ToString()
        {
            string output = "CMWindowState object";

            output += String.Format(CultureInfo.InvariantCulture, "\\nShowStructuresList = {0}", ShowStructuresList);
            output += String.Format(CultureInfo.InvariantCulture, "\\nShowInspector\t  = {0}", ShowInspector);
            output += String.Format(CultureInfo.InvariantCulture, "\\nShowLog            = {0}", ShowLog);
            output += String.Format(CultureInfo.InvariantCulture, "\\nShowToolstrip      = {0}", ShowToolstrip);
            output += String.Format(CultureInfo.InvariantCulture, "\\nShowRuler          = {0}", ShowRuler);
            output += String.Format(CultureInfo.InvariantCulture, "\\nStructuresListMode = {0}", StructuresListMode);
            output += String.Format(CultureInfo.InvariantCulture, "\\nStructuresListWidth= {0}", StructuresListWidth);
            output += String.Format(CultureInfo.InvariantCulture, "\\nLogRelativeHeight  = {0}", LogRelativeHeight);
            output += String.Format(CultureInfo.InvariantCulture, "\\nVisible Parameters Panes:");

            // Visible panes are listed in their stored order.
            foreach (string paneTitle in VisibleInspectorPanes)
            {
                output += String.Format(CultureInfo.InvariantCulture, "\\n   {0}", paneTitle);
            }

            output += String.Format(CultureInfo.InvariantCulture, "\\nInspector tab choice = {0}", InspectorTabChoice);
            output += String.Format(CultureInfo.InvariantCulture, "\\nWindowFrame        = {{{0}, {1}}} size: {2} x {3}", WindowFrame.Left, WindowFrame.Top, WindowFrame.Width, WindowFrame.Height);
            output += String.Format(CultureInfo.InvariantCulture, "\\nAnimation time     = {0:F2} s (loop = {1}; sync scale = {2}; sync rotation = {3}; auto rotate = {4})", AnimationTimePerStructure, AnimationLoopBackAndForth, AnimationSyncScale, AnimationSyncRotation, AnimationAutoRotate);

            return output;
        }

        /// <summary>
        /// A null argument or another type gives false. Two states that differ only in frame, list
        /// width, LogRelativeHeight, pane list, legend or scale-bar contents, selection index or
        /// animation settings compare equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            CMWindowState otherState = obj as CMWindowState;

            if (otherState == null)
                return false;

            if (ShowStructuresList != otherState.ShowStructuresList || StructuresListMode != otherState.StructuresListMode ||
                ShowInspector != otherState.ShowInspector || InspectorTabChoice != otherState.InspectorTabChoice ||
                ShowLog != otherState.ShowLog || UseVerticalLayout != otherState.UseVerticalLayout || ShowRuler != otherState.ShowRuler ||
                ShowToolstrip != otherState.ShowToolstrip || ToolstripDockChoice != otherState.ToolstripDockChoice ||
                ShowLegend != otherState.ShowLegend || ShowScaleBar != otherState.ShowScaleBar)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
