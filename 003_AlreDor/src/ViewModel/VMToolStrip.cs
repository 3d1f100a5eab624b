/*
 * Holds the state of a WPF strip of fifteen drawing and measuring tools, along with the icon,
 * mouse cursor and hint text for the tool in use. The constructor builds the items and subscribes
 * to each item's PropertyChanged. The handler keeps a single item checked and copies that item's
 * Tool into CurrentTool, whose setter also announces ToolImage. Shortcuts arrive through
 * SelectToolCommand, which checks the matching item and then calls UpdateCursor so the
 * application-wide cursor follows the tool. ShowInfo sends a one-line hint for the current tool to
 * the IDisplayMessage service resolved at construction.
 */
using AlreDor.Model;
using AlreDor.Services;
using CMUtils;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace AlreDor.ViewModel
{
    public class VMToolStrip : BindableBase
    {
        /// <summary>
        /// Each of these item properties is also added to Items in the constructor. The properties
        /// give the view a direct binding to each button, while Items drives the
        /// exclusive-selection logic.
        /// </summary>
        private VMToolStripItem rotate;
        public VMToolStripItem Rotate { get { return rotate; } private set { SetProperty(ref rotate, value); } }
        private VMToolStripItem rotateSelection;
        public VMToolStripItem RotateSelection { get { return rotateSelection; } private set { SetProperty(ref rotateSelection, value); } }
        private VMToolStripItem arrow;
        public VMToolStripItem Arrow { get { return arrow; } private set { SetProperty(ref arrow, value); } }
        private VMToolStripItem move;
        public VMToolStripItem Move { get { return move; } private set { SetProperty(ref move, value); } }
        private VMToolStripItem magnify;
        public VMToolStripItem Magnify { get { return magnify; } private set { SetProperty(ref magnify, value); } }
        private VMToolStripItem lasso;
        public VMToolStripItem Lasso { get { return lasso; } private set { SetProperty(ref lasso, value); } }
        private VMToolStripItem polygon;
        public VMToolStripItem Polygon { get { return polygon; } private set { SetProperty(ref polygon, value); } }
        private VMToolStripItem zapper;
        public VMToolStripItem Zapper { get { return zapper; } private set { SetProperty(ref zapper, value); } }
        private VMToolStripItem distance;
        public VMToolStripItem Distance { get { return distance; } private set { SetProperty(ref distance, value); } }
        private VMToolStripItem bondDistance;
        public VMToolStripItem BondDistance { get { return bondDistance; } private set { SetProperty(ref bondDistance, value); } }
        private VMToolStripItem addDeleteBond;
        public VMToolStripItem AddDeleteBond { get { return addDeleteBond; } private set { SetProperty(ref addDeleteBond, value); } }
        private VMToolStripItem bondAngle;
        public VMToolStripItem BondAngle { get { return bondAngle; } private set { SetProperty(ref bondAngle, value); } }
        private VMToolStripItem torsionAngle;
        public VMToolStripItem TorsionAngle { get { return torsionAngle; } private set { SetProperty(ref torsionAngle, value); } }
        private VMToolStripItem angle;
        public VMToolStripItem Angle { get { return angle; } private set { SetProperty(ref angle, value); } }
        private VMToolStripItem addAtom;
        public VMToolStripItem AddAtom { get { return addAtom; } private set { SetProperty(ref addAtom, value); } }

        /// <summary>
        /// Written only through the private setter, from the constructor and from the item handler;
        /// the view cannot pick a tool by setting this directly.
        /// </summary>
        private CMWindowTool currentTool;
        public CMWindowTool CurrentTool
        {
            get { return currentTool; }
            private set
            {
                // Returning on an unchanged value avoids duplicate notifications. ToolImage is
                // announced here too because it has no backing field and is computed from this
                // value, so nothing else would tell the view to refresh the icon.
                if (currentTool == value) return;
                currentTool = value;
                RaisePropertyChanged(nameof(ToolImage));
                RaisePropertyChanged(nameof(CurrentTool));
            }
        }

        /// <summary>
        /// Created once in the constructor and exposed only for binding; nothing else in this class
        /// reads it.
        /// </summary>
        private VMAtomPicker atomPicker;
        public VMAtomPicker AtomPicker { get { return atomPicker; } private set { SetProperty(ref atomPicker, value); } }
        /// <summary>
        /// Starts at bottom centre, set in the constructor.
        /// </summary>
        private CMDockChoice dockChoice;
        public CMDockChoice DockChoice { get { return dockChoice; } set { SetProperty(ref dockChoice, value); } }

        /// <summary>
        /// IsVisible and ShowToolstrip are separate flags. HideCommand flips only ShowToolstrip,
        /// and IsVisible stays as it was.
        /// </summary>
        private bool isVisible;
        public bool IsVisible { get { return isVisible; } set { SetProperty(ref isVisible, value); } }
        private bool showToolstrip;
        public bool ShowToolstrip { get { return showToolstrip; } set { SetProperty(ref showToolstrip, value); } }

        private ICommand selectToolCommand;
        public ICommand SelectToolCommand { get { return selectToolCommand; } private set { SetProperty(ref selectToolCommand, value); } }


        /// <summary>
        /// All cursors are loaded from embedded pack resources once per instance, because field
        /// initializers run before the constructor body. The true argument makes WPF scale each
        /// cursor with the display DPI. UpdateCursor chooses among them.
        /// </summary>
        private readonly Cursor AddAtomCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMAddAtomCursor.cur")).Stream, true);
        private readonly Cursor AddBondCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMAddBondCursor.cur")).Stream, true);
        private readonly Cursor AngleCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMAngleCursor.cur")).Stream, true);
        private readonly Cursor BondAngleCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMBondAngleCursor.cur")).Stream, true);
        private readonly Cursor BondDistanceCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMBondDistanceCursor.cur")).Stream, true);
        private readonly Cursor DistanceCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMDistanceCursor.cur")).Stream, true);
        private readonly Cursor LassoCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMLassoCursor.cur")).Stream, true);
        private readonly Cursor MagnifyMinusCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMMagnifyMinusCursor.cur")).Stream, true);
        private readonly Cursor MagnifyPlusCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMMagnifyPlusCursor.cur")).Stream, true);
        private readonly Cursor MoveCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMMoveCursor.cur")).Stream, true);
        private readonly Cursor PolygonCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMPolygonCursor.cur")).Stream, true);
        private readonly Cursor RotateCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMRotateCursor.cur")).Stream, true);
        private readonly Cursor TorsionAngleCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMTorsionAngleCursor.cur")).Stream, true);
        private readonly Cursor ZapperCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMZapperCursor.cur")).Stream, true);

        /// <summary>
        /// Replaces RotateCursor while the left mouse button is held with either rotate tool.
        /// </summary>
        private readonly Cursor RotateFistCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;Component/Resources/Cursors/CMRotateFistCursor.cur")).Stream, true);





        /// <summary>
        /// Pack path of the icon for the current tool. Any enum value not listed falls to the
        /// generic tools image. Change notification comes from the CurrentTool setter, not from
        /// this getter.
        /// </summary>
        public string ToolImage
        {
            get
            {
                switch (CurrentTool)
                {
                    case CMWindowTool.Rotate: return @"/AlreDor;component/Resources/ToolStrip/CMRotateTool.png";
                    case CMWindowTool.RotateSelection: return @"/AlreDor;component/Resources/ToolStrip/CMRotateSelectionTool.png";
                    case CMWindowTool.Arrow: return @"/AlreDor;component/Resources/ToolStrip/CMArrowTool.png";
                    case CMWindowTool.Move: return @"/AlreDor;component/Resources/ToolStrip/CMMoveTool.png";
                    case CMWindowTool.Magnifier: return @"/AlreDor;component/Resources/ToolStrip/CMMagnifyTool.png";
                    case CMWindowTool.Lasso: return @"/AlreDor;component/Resources/ToolStrip/CMLassoTool.png";
                    case CMWindowTool.Polygon: return @"/AlreDor;component/Resources/ToolStrip/CMPolygonTool.png";
                    case CMWindowTool.Zapper: return @"/AlreDor;component/Resources/ToolStrip/CMZapperTool.png";
                    case CMWindowTool.BondDistance: return @"/AlreDor;component/Resources/ToolStrip/CMBondDistanceTool.png";
                    case CMWindowTool.ScreenDistance: return @"/AlreDor;component/Resources/ToolStrip/CMDistanceTool.png";
                    case CMWindowTool.AddDeleteBond: return @"/AlreDor;component/Resources/ToolStrip/CMAddDeleteBondTool.png";
                    case CMWindowTool.BondAngle: return @"/AlreDor;component/Resources/ToolStrip/CMBondAngleTool.png";
                    case CMWindowTool.TorsionAngle: return @"/AlreDor;component/Resources/ToolStrip/CMTorsionAngleTool.png";
                    case CMWindowTool.ScreenAngle: return @"/AlreDor;component/Resources/ToolStrip/CMAngleTool.png";
                    case CMWindowTool.AddAtom: return @"/AlreDor;component/Resources/ToolStrip/CMAddAtomTool.png";
                    default: return @"/AlreDor;component/Resources/CMTools.png";
                }
            }
        }

        private bool hasSelection = false;
        public bool HasSelection { get { return hasSelection; } set { SetProperty(ref hasSelection, value); } }

        private bool isVerticalOrientation;
        public bool IsVerticalOrientation { get { return isVerticalOrientation; } set { SetProperty(ref isVerticalOrientation, value); } }
        private ICommand hideCommand;
        public ICommand HideCommand { get { return hideCommand; } private set { SetProperty(ref hideCommand, value); } }

        public VMToolStrip()
        {
            // A throwaway DependencyObject lets DesignerProperties report whether a designer is
            // hosting the view. In that case the Prism container is not queried, DisplayMessage
            // stays null, and ShowInfo cannot be used.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
            }

            // Order in Items matters twice. The handler reads the tool of the first checked item,
            // and shortcut lookup takes the first tooltip that contains the bracketed letter.
            Items = new List<VMToolStripItem>();

            // Each tooltip ends with its shortcut in square brackets. OnSelectToolCommand matches
            // on that text, so editing a tooltip changes or removes its keyboard shortcut.
            Items.Add(Rotate = new VMToolStripItem("Rotate", CMWindowTool.Rotate, "Rotate All Tool [H]"));
            Items.Add(RotateSelection = new VMToolStripItem("RotateSelection", CMWindowTool.RotateSelection, "Rotate Selection Tool [O]"));
            Items.Add(Arrow = new VMToolStripItem("Arrow", CMWindowTool.Arrow, "Arrow Tool [A]"));
            Items.Add(Move = new VMToolStripItem("Move", CMWindowTool.Move, "Move Tool [V]"));
            Items.Add(Magnify = new VMToolStripItem("Magnify", CMWindowTool.Magnifier, "Magnify Tool [Z]"));
            Items.Add(Lasso = new VMToolStripItem("Lasso", CMWindowTool.Lasso, "Lasso Selection Tool [L]"));
            Items.Add(Polygon = new VMToolStripItem("Polygon", CMWindowTool.Polygon, "Polygon Selection Tool [Y]"));
            Items.Add(Zapper = new VMToolStripItem("Zapper", CMWindowTool.Zapper, "Zapper Tool [X]"));
            Items.Add(BondDistance = new VMToolStripItem("BondDistance", CMWindowTool.BondDistance, "Bond Distance Tool [D]"));
            Items.Add(Distance = new VMToolStripItem("Distance", CMWindowTool.ScreenDistance, "Screen Distance Tool [R]"));
            Items.Add(AddDeleteBond = new VMToolStripItem("AddDeleteBond", CMWindowTool.AddDeleteBond, "Add/Delete Bond Tool [B]"));
            Items.Add(BondAngle = new VMToolStripItem("BondAngle", CMWindowTool.BondAngle, "Bond Angle Tool [G]"));
            Items.Add(TorsionAngle = new VMToolStripItem("TorsionAngle", CMWindowTool.TorsionAngle, "Torsion Angle Tool [T]"));
            Items.Add(Angle = new VMToolStripItem("Angle", CMWindowTool.ScreenAngle, "Angle Tool [N]"));
            Items.Add(AddAtom = new VMToolStripItem("AddAtom", CMWindowTool.AddAtom, "Add Atom Tool [M]"));

            // Rotate is checked and CurrentTool is set directly, before any handler is attached.
            // As a result, startup neither runs the exclusivity logic nor calls ShowInfo.
            Rotate.IsChecked = true;
            CurrentTool = CMWindowTool.Rotate;
            AtomPicker = new VMAtomPicker();
            // The chained assignment sets IsVisible first and then gives ShowToolstrip the same
            // true value.
            ShowToolstrip = IsVisible = true;

            DockChoice = CMDockChoice.kLegendDockChoiceBottomCentre;


            // Subscribes only after the initial state is in place. From here on, a change to any
            // property of an item, not only IsChecked, runs the handler.
            foreach (VMToolStripItem item in Items)
            {
                (item as INotifyPropertyChanged).PropertyChanged += VMToolStripMultiItem_PropertyChanged;
            }

            // The parameter is the bare shortcut letter without brackets, e.g. "H" for the
            // rotate-all tool.
            SelectToolCommand = new DelegateCommand<string>(OnSelectToolCommand);
            HideCommand = new DelegateCommand(() => ShowToolstrip = !ShowToolstrip);
            IsVerticalOrientation = false;
        }

        /// <summary>
        /// Flat list of every item, built once in the constructor and not exposed to the view.
        /// </summary>
        private List<VMToolStripItem> Items;
        IDisplayMessage DisplayMessage;

        /// <summary>
        /// Re-entrancy guard. Setting IsChecked on other items inside the handler can raise the
        /// same handler again, and while this flag is true those nested calls return at once. It
        /// must be cleared at the end, or every later change is ignored.
        /// </summary>
        bool Updating = false;
        private void VMToolStripMultiItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Updating) return;
            Updating = true;

            var checkedItem = sender as VMToolStripItem;

            bool trigger = false;
            // Compares the changed property against the name that GetMemberName yields for the
            // Tool selector. When a multi item's Tool changes, that item becomes the checked one.
            if (checkedItem is VMToolStripMultiItem && e.PropertyName == (checkedItem as VMToolStripMultiItem).GetMemberName(i => i.Tool))
            {
                checkedItem.IsChecked = true;
            }

            // Example: checking Move while Rotate is checked clears Rotate and every other item,
            // so Move is left as the only checked item and ShowInfo will run.
            if (checkedItem.IsChecked)
            {
                foreach (VMToolStripItem item in Items.Where(i => i != checkedItem))
                {
                    item.IsChecked = false;
                }
                trigger = true;
            }
            else
            {
                // If the only checked item is unchecked, it is checked again, so the strip can
                // never end up with nothing checked. This also keeps the First call below from
                // throwing on an empty match.
                if (!Items.Any(i => i != checkedItem && i.IsChecked == true))
                    checkedItem.IsChecked = true;
            }

            // Reads the tool of whichever item is now checked. The CurrentTool setter ignores the
            // value if the tool has not changed.
            CurrentTool = Items.First(i => i.IsChecked == true).Tool;

            // The hint appears only when an item became checked, not when an uncheck was undone or
            // another property changed on an unchecked item.
            if (trigger)
            ShowInfo();


            RaisePropertyChanged("SelectedTool");
            Updating = false;
        }

        private void OnSelectToolCommand(string shortcut)
        {
            // Example: shortcut "V" becomes "[V]", which only the Move tooltip contains, so Move
            // is checked and the item handler does the rest. string.Contains compares ordinally
            // and case-sensitively, so "v" matches nothing.
            var item = Items.FirstOrDefault(i => i.ToolTip.Contains("[" + shortcut + "]"));
            if (item != null)
            {
                item.IsChecked = true;
            }
            else
            {
                // When no top-level item matches, the sub-items of multi items are searched,
                // skipping null entries. The first match checks both the sub-item and its parent,
                // and the search then stops. An unknown shortcut checks nothing.
                var multis = Items.Where(i => i is VMToolStripMultiItem);
                foreach (VMToolStripMultiItem multi in multis)
                {
                    item = multi.Items.Where(i => i != null).FirstOrDefault(i => i.ToolTip.Contains("[" + shortcut + "]"));
                    if (item != null)
                    {
                        item.IsChecked = true;
                        multi.IsChecked = true;
                        break;
                    }
                }
            }
            // Runs even when nothing matched, so the cursor is refreshed for the tool that stayed
            // current.
            UpdateCursor();
        }
        /// <summary>
        /// Sets Mouse.OverrideCursor, which replaces the cursor across the whole application and
        /// not only over the tool's view. It reads the live button and key state, so calling it
        /// again after a mouse press or a shift change swaps in the fist or minus variant. Tool
        /// values not listed leave the override as it was.
        /// </summary>
        public void UpdateCursor()
        {
            switch (CurrentTool)
            {
                case CMWindowTool.Rotate:
                case CMWindowTool.RotateSelection:
                    if (Mouse.LeftButton == MouseButtonState.Pressed)
                        Mouse.OverrideCursor = RotateFistCursor;
                    else
                        Mouse.OverrideCursor = RotateCursor;
                    break;

                case CMWindowTool.Arrow:
                    // Clearing the override lets each element show its own cursor again.
                    Mouse.OverrideCursor = null;
                    break;
                case CMWindowTool.Move:
                    Mouse.OverrideCursor = MoveCursor;
                    break;
                case CMWindowTool.Magnifier:
                    // Either shift key picks the reducing cursor, matching the
                    // shift-click-to-reduce hint in ShowInfo.
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                        Mouse.OverrideCursor = MagnifyMinusCursor;
                    else
                        Mouse.OverrideCursor = MagnifyPlusCursor;
                    break;
                case CMWindowTool.Lasso:
                    Mouse.OverrideCursor = LassoCursor;
                    break;
                case CMWindowTool.Polygon:
                    Mouse.OverrideCursor = PolygonCursor;
                    break;

                case CMWindowTool.Zapper:
                    Mouse.OverrideCursor = ZapperCursor;
                    break;
                case CMWindowTool.BondDistance:
                    Mouse.OverrideCursor = BondDistanceCursor;
                    break;
                case CMWindowTool.ScreenDistance:
                    Mouse.OverrideCursor = DistanceCursor;
                    break;
                case CMWindowTool.AddDeleteBond:
                    Mouse.OverrideCursor = AddBondCursor;
                    break;
                case CMWindowTool.BondAngle:
                    Mouse.OverrideCursor = BondAngleCursor;
                    break;
                case CMWindowTool.TorsionAngle:
                    Mouse.OverrideCursor = TorsionAngleCursor;
                    break;
                case CMWindowTool.ScreenAngle:
                    Mouse.OverrideCursor = AngleCursor;
                    break;
                case CMWindowTool.AddAtom:
                    Mouse.OverrideCursor = AddAtomCursor;
                    break;
            }
        }

        /// <summary>
        /// Chooses a fixed hint for CurrentTool and passes it to DisplayMessage, which the
        /// constructor resolves only outside design mode.
        /// </summary>
        public void ShowInfo()
        {
            // Tool values not listed leave the text empty, and the empty string is still passed to
            // ShowSubtitle.
            string text = "";
            switch (CurrentTool)
            {
                case CMWindowTool.Rotate:
                    text = "Rotate Tool: Click & drag to rotate the model";
                    break;
                case CMWindowTool.RotateSelection:
                    text = "Rotate Selection Tool: Click & drag to rotate selected atoms";
                    break;
                case CMWindowTool.Arrow:
                    text = "Arrow Tool: Point at an atom or bond for info; click to select; click & drag to move selection";
                    break;
                case CMWindowTool.Move:
                    text = "Move Tool: Click & drag to move the model";
                    break;
                case CMWindowTool.Magnifier:
                    text = "Magnify Tool: Click to magnify; shift-click to reduce";
                    break;
                case CMWindowTool.Lasso:
                    text = "Lasso Tool: Click & drag to select a region";
                    break;
                case CMWindowTool.Polygon:
                    text = "Polygon Tool: Click to begin defining a polygon region";
                    break;
                case CMWindowTool.Zapper:
                    text = "Zapper Tool: click an atom to hide it";
                    break;
                case CMWindowTool.BondDistance:
                    text = "Bond Distance Tool: Click on an atom";
                    break;
                case CMWindowTool.ScreenDistance:
                    text = "Distance Tool: Click at the first point";
                    break;
                case CMWindowTool.AddDeleteBond:
                    text = "Add/Delete Bond Tool: Click on atom 1; (shift-click for auto-bonding)";
                    break;
                case CMWindowTool.BondAngle:
                    text = "Bond Angle Tool: Click on the first atom";
                    break;
                case CMWindowTool.TorsionAngle:
                    text = "Torsion Angle Tool: Click on the first atom";
                    break;
                case CMWindowTool.ScreenAngle:
                    text = "Angle Tool: Click at the first point";
                    break;
                case CMWindowTool.AddAtom:
                    text = "Add Atom Tool: Choose an atom type from the palette; click in the window to add an atom";
                    break;
            }
            DisplayMessage.ShowSubtitle(text, true);
        }


    }

}
