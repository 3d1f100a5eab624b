/*
 * Declares the single operation a screen tool overlay must offer: clearing itself.
 */
namespace AlreDor.View.Overlays
{
    public interface CMIScreenToolOverlay
    {
        void Clear();
    }
}
