using CMUtils;
namespace AlreDor.ViewModel
{
    /// <summary>
    /// Atom direction.
    /// </summary>
    public class VMAtomDirection
    {
        /// <summary>
        /// Description of the direction.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The direction.
        /// </summary>
        public CMVector Direction { get; set; }

        /// <summary>
        /// Construct an object.
        /// </summary>
        /// <param name="d">Description of the direction.</param>
        /// <param name="dir">The direction.</param>
        public VMAtomDirection(string d, CMVector dir)
        {
            Description = d;
            // The vector is kept by reference, not copied, so later changes to it show through
            // Direction.
            Direction   = dir;
        }
    }
}
