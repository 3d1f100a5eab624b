using AlreDor.Model;
using CMUtils;
using PropertyChanged;
namespace AlreDor.ViewModel
{
	/// <summary>
	/// A ViewModel to bind to the Atom Vector Selection Form,
    /// part of the Main form's MVVM model for the currently
    /// selected Atom.
	/// </summary>
	[AddINotifyPropertyChangedInterface]
    public class VMAtomVectorSelection
    {
		/// <summary>
		/// The direction of the vector.
		/// </summary>
        public CMVector Direction { get; set; }

		/// <summary>
		/// The U component of the direction.
		/// </summary>
		public double U
        {
            // Direction must be set before U, V or W is read or written, because these accessors
            // throw while it is null.
            get => Direction.U;
            // This writes into the vector object itself, so the change shows in Direction and
            // anywhere else that holds the same vector.
            set => Direction.U = value;
        }

		/// <summary>
		/// The V component of the direction.
		/// </summary>
		public double V
		{
			get => Direction.V;
			set => Direction.V = value;
		}

		/// <summary>
		/// The W component of the direction.
		/// </summary>
		public double W
		{
			get => Direction.W;
			set => Direction.W = value;
		}

		/// <summary>
		/// The color of the vector.
		/// </summary>
		public CMColor Color { get; set; }

		/// <summary>
		/// The length of the vector.
		/// </summary>
		public double Length { get; set; }

		/// <summary>
		/// The style of the vector.
		/// </summary>
		public CMAtomVectorStyle Style { get; set; }

		/// <summary>
		/// Copy of the atom vector.
		/// </summary>
		public CMAtomVector AtomVector { get; set; }
	}
}
