/*
 * Declares a readable, writable site name paired with a numeric occupancy.
 */
namespace MelteVan
{
    public interface IVMOccupant
    {
        string Site { get; set; }
        double Occupancy { get; set; }
    }
}
