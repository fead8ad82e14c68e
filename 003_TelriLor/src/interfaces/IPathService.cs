/*
 * Contract exposing three read-only folder strings: internal, public external and private
 * external.
 */
namespace TelriLor
{
    public interface IPathService
    {
        string InternalFolder { get; }
        string PublicExternalFolder { get; }
        string PrivateExternalFolder { get; }
    }
}
