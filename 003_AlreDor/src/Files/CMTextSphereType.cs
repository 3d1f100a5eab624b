using CMUtils;

namespace AlreDor.Files
{
    /// <summary>
    /// This class contains the information for a text sphere file type
    /// </summary>
    class CMTextSphereType
    {
        /// <summary>
        /// This string contains the symbol of the atom type 
        /// </summary>
        public string Symbol { get; set; }

        /// <summary>
        /// This value gets the radius of the atom type
        /// </summary>
        public double Radius { get; set; }
        
        /// <summary>
        /// This object gets the color of the atom
        /// </summary>
        public CMColor Color { get; set; }
    }
}
