/*
 * Declares one query that reports whether vector graphics are used.
 */
namespace MelteVan
{
    public interface IVMExportGraphics
    {
        bool UseVectorGraphics();
    }
}
