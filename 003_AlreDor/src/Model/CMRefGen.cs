using CMUtils;

namespace AlreDor.Model
{
    class CMRefGen
    {
        // Legacy representation of a reflexion index as 3 ints, ignoring 0's and making all indices positive
        // e.g. often n 1 0 i.e. (1, 0, -1) is represented with -1 replaced with 1, and 0 ignored e.g. 1 1 1
        // this representation does not need to encapsulte all of Q-space because planes (H, K, L) repeat with indices of opposite sign
        public CMIntVector Vector { get; set; }
        /// <summary>
        /// Interplanar spacing belonging to this reflexion index.
        /// </summary>
        public double DSpacing { get; set; }
        
        public CMRefGen()
        {
            Vector = new CMIntVector();
        }
    }
}
