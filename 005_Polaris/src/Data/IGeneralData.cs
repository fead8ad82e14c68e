/*
 * Declares the shared contract for data records that carry a settable 64-bit ID.
 */
namespace Polaris.Data
{
    public interface IGeneralData
    {
        long ID { get; set; }
    }
}
