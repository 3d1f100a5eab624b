/*
 * Backs a crystal view-direction panel: it keeps the view and vertical directions as three
 * editable indices each, plus flags saying whether each is read as a lattice vector or a plane
 * normal. OnActiveSelectionEventHandler copies the selected CMCrystal's current directions into
 * these indices, and OnOkCommand sends them back through VMUtils.SetViewDirection and then reads
 * them back again. A shortcut chosen through PresetCommand fills the indices and applies them at
 * once. A view or vertical preset only fills the indices and waits for OkCommand.
 * VMDirectionPreset carries the label and vectors for each choice.
 */
using System.Collections.Generic;
using System.Linq;

using AlreDor.Model;

using MelteVan;

using CMUtils;

using VelriRia;

namespace AlreDor.ViewModel
{
   public class VMCrystalViewDirection : VMInspectorPanelBase
   {
      #region Variables

      /// <summary>
      /// When true, the view indices are a lattice vector; when false,
      /// ApplyViewDirectionWithPlaneNormal has filled them as a plane normal and
      /// OnActiveSelectionEventHandler converts the crystal's direction before display.
      /// </summary>
      private bool showViewDirectionAsLatticeVector;
      private bool showVertDirectionAsLatticeVector;
      /// <summary>
      /// Passed through to VMUtils.SetViewDirection; ApplyViewDirectionWithLatticeVector forces it
      /// on, and nothing in this class turns it off.
      /// </summary>
      private bool constrainVerticalDirection;

      /// <summary>
      /// Held as doubles, so non-integer indices entered by the user are kept until the next
      /// read-back from the crystal replaces them.
      /// </summary>
      private double viewDirectionUIndex;
      private double viewDirectionVIndex;
      private double viewDirectionWIndex;

      private double vertDirectionUIndex;
      private double vertDirectionVIndex;
      private double vertDirectionWIndex;

      private IEnumerable<VMDirectionPreset> viewDirectionShortcuts;
      private IEnumerable<VMDirectionPreset> viewDirectionPresets;
      private IEnumerable<VMDirectionPreset> vertDirectionPresets;

      /// <summary>
      /// Set only for the length of OnPresetCommand; applying happens inside its setter, so it is
      /// normally null.
      /// </summary>
      private VMDirectionPreset viewDirectionShorcut;
      private VMDirectionPreset vertDirectionPreset;
      private VMDirectionPreset viewDirectionPreset;

      private System.Windows.Input.ICommand okCommand;
      private System.Windows.Input.ICommand cancelCommand;
      private System.Windows.Input.ICommand presetCommand;
      public bool ShowViewDirectionAsLatticeVector
      {
         get
         {
            return showViewDirectionAsLatticeVector;
         }
         set
         {
            if (showViewDirectionAsLatticeVector == value)
               return;

            showViewDirectionAsLatticeVector = value;
            OnPropertyChanged(nameof(ShowViewDirectionAsLatticeVector));
         }
      }

      public bool ShowVertDirectionAsLatticeVector
      {
         get
         {
            return showVertDirectionAsLatticeVector;
         }
         set
         {
            if (showVertDirectionAsLatticeVector == value)
               return;

            showVertDirectionAsLatticeVector = value;
            OnPropertyChanged(nameof(ShowVertDirectionAsLatticeVector));
         }
      }

      public bool ConstrainVerticalDirection
      {
         get
         {
            return constrainVerticalDirection;
         }
         set
         {
            if (constrainVerticalDirection == value)
               return;

            constrainVerticalDirection = value;
            OnPropertyChanged(nameof(ConstrainVerticalDirection));
         }
      }

      /// <summary>
      /// Each index setter also raises a change for the private ViewDirection vector, so bindings
      /// on the combined vector refresh when any one component changes.
      /// </summary>
      public double ViewDirectionUIndex
      {
         get
         {
            return viewDirectionUIndex;
         }
         set
         {
            if (viewDirectionUIndex == value)
               return;

            viewDirectionUIndex = value;
            OnPropertyChanged(nameof(ViewDirection));
            OnPropertyChanged(nameof(ViewDirectionUIndex));
         }
      }

      public double ViewDirectionVIndex
      {
         get
         {
            return viewDirectionVIndex;
         }
         set
         {
            if (viewDirectionVIndex == value)
               return;

            viewDirectionVIndex = value;
            OnPropertyChanged(nameof(ViewDirection));
            OnPropertyChanged(nameof(ViewDirectionVIndex));
         }
      }

      public double ViewDirectionWIndex
      {
         get
         {
            return viewDirectionWIndex;
         }
         set
         {
            if (viewDirectionWIndex == value)
               return;

            viewDirectionWIndex = value;
            OnPropertyChanged(nameof(ViewDirection));
            OnPropertyChanged(nameof(ViewDirectionWIndex));
         }
      }

      public double VertDirectionUIndex
      {
         get
         {
            return vertDirectionUIndex;
         }
         set
         {
            if (vertDirectionUIndex == value)
               return;

            vertDirectionUIndex = value;
            OnPropertyChanged(nameof(VertDirection));
            OnPropertyChanged(nameof(VertDirectionUIndex));
         }
      }

      public double VertDirectionVIndex
      {
         get
         {
            return vertDirectionVIndex;
         }
         set
         {
            if (vertDirectionVIndex == value)
               return;

            vertDirectionVIndex = value;
            OnPropertyChanged(nameof(VertDirection));
            OnPropertyChanged(nameof(VertDirectionVIndex));
         }
      }

      public double VertDirectionWIndex
      {
         get
         {
            return vertDirectionWIndex;
         }
         set
         {
            if (vertDirectionWIndex == value)
               return;

            vertDirectionWIndex = value;
            OnPropertyChanged(nameof(VertDirection));
            OnPropertyChanged(nameof(VertDirectionWIndex));
         }
      }

      public IEnumerable<VMDirectionPreset> ViewDirectionShortcuts
      {
         get
         {
            return viewDirectionShortcuts;
         }
         private set
         {
            // Equals compares references for these lists, so only assigning a different list
            // instance raises a change.
            if (Equals(ViewDirectionShortcuts, value))
               return;

            viewDirectionShortcuts = value;
            OnPropertyChanged(nameof(ViewDirectionShortcuts));
         }
      }

      public IEnumerable<VMDirectionPreset> ViewDirectionPresets
      {
         get
         {
            return viewDirectionPresets;
         }
         private set
         {
            if (Equals(ViewDirectionPresets, value))
               return;

            viewDirectionPresets = value;
            OnPropertyChanged(nameof(ViewDirectionPresets));
         }
      }

      public IEnumerable<VMDirectionPreset> VertDirectionPresets
      {
         get
         {
            return vertDirectionPresets;
         }
         private set
         {
            if (Equals(VertDirectionPresets, value))
               return;

            vertDirectionPresets = value;
            OnPropertyChanged(nameof(VertDirectionPresets));
         }
      }

      public VMDirectionPreset ViewDirectionShorcut
      {
         get
         {
            return viewDirectionShorcut;
         }
         set
         {
            // The equality guard means choosing the shortcut that is already stored does nothing;
            // OnPresetCommand resets this to null so that a repeated choice still applies.
            if (Equals(viewDirectionShorcut, value))
               return;

            viewDirectionShorcut = value;
            // The shortcut is applied before the property-changed event, so listeners already see
            // the updated indices and crystal.
            OnViewDirectionShorcutChanged();
            OnPropertyChanged(nameof(ViewDirectionShorcut));
         }
      }

      public VMDirectionPreset VertDirectionPreset
      {
         get
         {
            return vertDirectionPreset;
         }
         set
         {
            if (Equals(vertDirectionPreset, value))
               return;

            vertDirectionPreset = value;
            OnVertDirectionPresetChanged();
            OnPropertyChanged(nameof(VertDirectionPreset));
         }
      }

      public VMDirectionPreset ViewDirectionPreset
      {
         get
         {
            return viewDirectionPreset;
         }
         set
         {
            if (Equals(viewDirectionPreset, value))
               return;

            viewDirectionPreset = value;
            OnViewDirectionPresetChanged();
            OnPropertyChanged(nameof(ViewDirectionPreset));
         }
      }

      public System.Windows.Input.ICommand OkCommand
      {
         get
         {
            return okCommand;
         }
         private set
         {
            if (Equals(okCommand, value))
               return;

            okCommand = value;
            OnPropertyChanged(nameof(OkCommand));
         }
      }

      public System.Windows.Input.ICommand CancelCommand
      {
         get
         {
            return cancelCommand;
         }
         private set
         {
            if (Equals(cancelCommand, value))
               return;

            cancelCommand = value;
            OnPropertyChanged(nameof(CancelCommand));
         }
      }

      public System.Windows.Input.ICommand PresetCommand
      {
         get
         {
            return presetCommand;
         }
         private set
         {
            if (Equals(presetCommand, value))
               return;

            presetCommand = value;
            OnPropertyChanged(nameof(PresetCommand));
         }
      }

      /// <summary>
      /// May be null; OnOkCommand then treats the view as not animating and always replots.
      /// </summary>
      private VMGraphView Graphics;
      #endregion

      #region Properties

      /// <summary>
      /// Built anew on each read from the three index properties, so changing the returned vector
      /// does not change the panel.
      /// </summary>
      private CMVector ViewDirection
      {
         get
         {
            return new CMVector(ViewDirectionUIndex, ViewDirectionVIndex, ViewDirectionWIndex);
         }
      }

      private CMVector VertDirection
      {
         get
         {
            return new CMVector(VertDirectionUIndex, VertDirectionVIndex, VertDirectionWIndex);
         }
      }

      #endregion Properties

      #region Constructors
      /// <summary>
      /// Sets the default view to [0 0 1] with [0 1 0] as the vertical direction, both shown as
      /// lattice vectors and with the vertical direction not constrained. Graphics defaults to
      /// null, in which case OnOkCommand treats the view as not animating.
      /// </summary>
      public VMCrystalViewDirection(VMGraphView graphics = null) : base("View Direction")
      {
         Graphics = graphics;

         ViewDirectionUIndex = 0;
         ViewDirectionVIndex = 0;
         ViewDirectionWIndex = 1;

         VertDirectionUIndex = 0;
         VertDirectionVIndex = 1;
         VertDirectionWIndex = 0;

         ShowViewDirectionAsLatticeVector = true;
         ShowVertDirectionAsLatticeVector = true;
         ConstrainVerticalDirection = false;

         // Each entry pairs a view direction with a vertical direction; "c" uses [0 -1 0] as its
         // vertical because [0 0 1] would lie along the view.
         ViewDirectionPresets = new List<VMDirectionPreset>
         {
            new VMDirectionPreset("a", new CMVector(1, 0, 0), new CMVector(0, 0, 1)),
            new VMDirectionPreset("b", new CMVector(0, 1, 0), new CMVector(0, 0, 1)),
            new VMDirectionPreset("c", new CMVector(0, 0, 1), new CMVector(0, -1, 0))
         };

         // The first seven entries are applied as lattice vectors. The three starred entries set
         // WithPlaneNormal, so OnViewDirectionShorcutChanged sends them through
         // ApplyViewDirectionWithPlaneNormal instead, and the same indices are then read as a
         // plane normal.
         ViewDirectionShortcuts = new List<VMDirectionPreset>
         {
            new VMDirectionPreset("a",      new CMVector(1, 0, 0), new CMVector(0, 0, 1)),
            new VMDirectionPreset("b",      new CMVector(0, 1, 0), new CMVector(0, 0, 1)),
            new VMDirectionPreset("c",      new CMVector(0, 0, 1), new CMVector(0, -1, 0)),
            new VMDirectionPreset("[1 1 0]", new CMVector(1, 1, 0), new CMVector(0, 0, 1)),
            new VMDirectionPreset("[1 0 1]",new CMVector(1, 0, 1), new CMVector(0, 1, 0)),
            new VMDirectionPreset("[0 1 1]",new CMVector(0, 1, 1), new CMVector(1, 0, 0)),
            new VMDirectionPreset("[1 1 1]" ,new CMVector(1, 1, 1), new CMVector(0, 1, 0)),
            new VMDirectionPreset("a*",    new CMVector(1, 0, 0), new CMVector(0, 0, 1)) { WithPlaneNormal = true},
            new VMDirectionPreset("b*",    new CMVector(0, 1, 0), new CMVector(0, 0, 1)) { WithPlaneNormal = true},
            new VMDirectionPreset("c*",    new CMVector(0, 0, 1), new CMVector(0, -1, 0)) { WithPlaneNormal = true}
         };

         // Vertical presets keep their direction in the ViewDirection slot and leave VertDirection
         // null; OnVertDirectionPresetChanged reads only ViewDirection.
         VertDirectionPresets = new List<VMDirectionPreset>
         {
            new VMDirectionPreset("a", new CMVector(1, 0, 0), null),
            new VMDirectionPreset("b", new CMVector(0, 1, 0), null),
            new VMDirectionPreset("c", new CMVector(0, 0, 1), null)
         };

         // OnOkCommand runs before the popups close. Cancel only closes them, leaving the edited
         // indices in place until the next selection event reads the crystal again.
         OkCommand = new Prism.Commands.DelegateCommand(() => { OnOkCommand(); WindowsUtil.CloseOpenPopups(); });
         CancelCommand = new Prism.Commands.DelegateCommand(() => WindowsUtil.CloseOpenPopups());
         PresetCommand = new Prism.Commands.DelegateCommand<VMDirectionPreset>(OnPresetCommand);
      }
      #endregion Constructors

      #region GUI Events Handlers

      /// <summary>
      /// Does nothing unless the selected structure is a CMCrystal, so the indices keep their last
      /// values for other structure types.
      /// </summary>
      protected override void OnActiveSelectionEventHandler()
      {
         if (Structure is not CMCrystal crystal)
            return;

         // Works on a clone so that the conversions below never act on the crystal's own view
         // vector.
         var viewDn = crystal.ViewDn.Clone();
         // In plane-normal mode the stored view vector is passed through LatticeVectorFromPlane
         // with the reciprocal metric tensor before it is shown.
         if (!ShowViewDirectionAsLatticeVector)
         {
            var g = crystal.ReciprocalMetricTensor;
            viewDn = CMVectorMath.LatticeVectorFromPlane(viewDn, g);
         }
         // MakeRationalIndices has already tidied the components, so SetViewDirection is called
         // below with pretify false to skip SimplifyComponents.
         viewDn = CMVectorMath.MakeRationalIndices(viewDn);

         // The vertical direction comes from the crystal already as a lattice vector and gets the
         // same optional conversion and rounding as the view direction.
         var verDn = crystal.VerticalDirectionAsLatticeVector();
         if (!ShowVertDirectionAsLatticeVector)
         {
            var g = crystal.ReciprocalMetricTensor;
            verDn = CMVectorMath.LatticeVectorFromPlane(verDn, g);
         }
         verDn = CMVectorMath.MakeRationalIndices(verDn);

         SetViewDirection(viewDn, verDn, false);
      }

      #endregion GUI Events Handlers

      #region Events Handlers
      /// <summary>
      /// Requires a CMCrystal selection. Everything in Structures is passed along with the active
      /// Structure, so the new orientation can reach more than one structure.
      /// </summary>
      private void OnOkCommand()
      {
         if (Structure is not CMCrystal)
            return;

         VMUtils.SetViewDirection(Structure, Structures.ToList(), Graphics != null && Graphics.IsAnimating, ViewDirection, ShowViewDirectionAsLatticeVector, VertDirection, ShowVertDirectionAsLatticeVector, ConstrainVerticalDirection);
         // While the graph view is animating, the explicit replot is skipped and only the
         // direction change is handed over.
         if (Graphics == null || !Graphics.IsAnimating)
            ReplotAndUpdatePreview(null);
         // Reading back from the crystal replaces the entered indices with the form the crystal
         // actually stored. For example, an entry of [2 2 0] may come back simplified after
         // MakeRationalIndices.
         OnActiveSelectionEventHandler();
      }

      /// <summary>
      /// Setting the shortcut applies it through its setter. Clearing it afterwards means choosing
      /// the same shortcut again is still seen as a change.
      /// </summary>
      private void OnPresetCommand(VMDirectionPreset preset)
      {
         ViewDirectionShorcut = preset;
         WindowsUtil.CloseOpenPopups();
         ViewDirectionShorcut = null;
      }

      private void OnViewDirectionShorcutChanged()
      {
         // A null shortcut, as set by OnPresetCommand after applying, is ignored here.
         if (ViewDirectionShorcut != null)
         {
            if (ViewDirectionShorcut.WithPlaneNormal)
            {
               ApplyViewDirectionWithPlaneNormal(ViewDirectionShorcut.ViewDirection, ViewDirectionShorcut.VertDirection);
            }
            else
            {
               ApplyViewDirectionWithLatticeVector(ViewDirectionShorcut.ViewDirection, ViewDirectionShorcut.VertDirection);
            }
         }
      }

      /// <summary>
      /// Only copies the preset's components and switches to lattice-vector mode; nothing is
      /// applied to the crystal until OkCommand runs.
      /// </summary>
      private void OnViewDirectionPresetChanged()
      {
         if (ViewDirectionPreset != null)
         {
            // Components are read as H, K and L here, while SetViewDirection writes U, V and W
            // from its vectors.
            ViewDirectionUIndex = ViewDirectionPreset.ViewDirection.H;
            ViewDirectionVIndex = ViewDirectionPreset.ViewDirection.K;
            ViewDirectionWIndex = ViewDirectionPreset.ViewDirection.L;

            ShowViewDirectionAsLatticeVector = true;
         }
      }

      /// <summary>
      /// Leaves the view indices and the constraint flag untouched; only the three vertical indices
      /// and their mode change.
      /// </summary>
      private void OnVertDirectionPresetChanged()
      {
         if (VertDirectionPreset != null)
         {
            VertDirectionUIndex = VertDirectionPreset.ViewDirection.H;
            VertDirectionVIndex = VertDirectionPreset.ViewDirection.K;
            VertDirectionWIndex = VertDirectionPreset.ViewDirection.L;

            ShowVertDirectionAsLatticeVector = true;
         }
      }

      #endregion Events Handlers

      #region Methods
      /// <summary>
      /// Sets all six index properties, and each one raises its own change notifications. With
      /// pretify true, both vectors first go through SimplifyComponents.
      /// </summary>
      private void SetViewDirection(CMVector viewDn, CMVector vertDn, bool pretify = true)
      {
         if (pretify)
         {
            viewDn = CMVectorMath.SimplifyComponents(viewDn);
            vertDn = CMVectorMath.SimplifyComponents(vertDn);
         }
         ViewDirectionUIndex = viewDn.U;
         ViewDirectionVIndex = viewDn.V;
         ViewDirectionWIndex = viewDn.W;

         VertDirectionUIndex = vertDn.U;
         VertDirectionVIndex = vertDn.V;
         VertDirectionWIndex = vertDn.W;
      }

      private void ApplyViewDirectionWithLatticeVector(CMVector viewDn, CMVector vertDn)
      {
         ShowViewDirectionAsLatticeVector = true;
         ShowVertDirectionAsLatticeVector = true;
         // Forces the vertical constraint on; if it is already on, it stays on.
         if (!ConstrainVerticalDirection)
            ConstrainVerticalDirection = !ConstrainVerticalDirection;

         // The indices must be set before OnOkCommand, because OnOkCommand reads them through
         // ViewDirection and VertDirection.
         SetViewDirection(viewDn, vertDn);
         OnOkCommand();
      }

      /// <summary>
      /// The view indices are read as a plane normal, while the vertical direction stays a lattice
      /// vector, as the starred shortcuts need. The constraint flag keeps whatever value it has.
      /// </summary>
      private void ApplyViewDirectionWithPlaneNormal(CMVector norm, CMVector vertDn)
      {
         ShowViewDirectionAsLatticeVector = false;
         ShowVertDirectionAsLatticeVector = true;

         SetViewDirection(norm, vertDn);
         OnOkCommand();
      }

      /// <summary>
      /// Public way to refresh the panel from the current crystal, by the same path as a selection
      /// change.
      /// </summary>
      public void Update()
      {
         OnActiveSelectionEventHandler();
      }

      #endregion Methods
   }

   /// <summary>
   /// Describes one menu choice: a label, a view vector and an optional vertical vector, plus a
   /// flag choosing plane-normal handling. VMCrystalViewDirection reads these vectors when a
   /// shortcut or preset is picked.
   /// </summary>
   public class VMDirectionPreset
   {
      #region Properties

      public string Text { get; set; }

      public CMVector ViewDirection { get; set; }

      public CMVector VertDirection { get; set; }

      public System.Windows.Input.ICommand Command { get; set; }

      public bool WithPlaneNormal { get; set; }

      public bool IsSelectable { get; set; }

      #endregion Properties

      #region Constructors

      public VMDirectionPreset(string text, CMVector viewDn, CMVector vertDn)
      {
         Text = text;
         ViewDirection = viewDn;
         VertDirection = vertDn;

         // Every preset starts selectable. WithPlaneNormal defaults to false and Command to null
         // unless an initializer sets them.
         IsSelectable = true;
      }

      #endregion Constructors
   }

}
