namespace CMUtils
{
    /// <summary>
    /// Implementers change their colours for red-blue (anaglyph) stereo viewing and put the
    /// original colours back afterwards.
    /// </summary>
    public interface CMIRedBlueStereo
    {
        /// <summary>
        /// Keeps the current colours and replaces them with ones that show well in red-blue
        /// stereo, or with greys.
        /// </summary>
        /// <param name="useGreyscale"></param>
        void OptimizeForRedBlueStereo(bool useGreyscale);
        /// <summary>
        /// Puts back the colours kept by OptimizeForRedBlueStereo.
        /// </summary>
        void RestoreFromRedBlueStereo();
    }
}
