/*
 * Result codes whose numeric values equal the HTTP status codes 200, 500 and 401.
 */
namespace PolarisApi
{
    public enum ApiStatus : int
    {
        OK = 200,
        ERR = 500,
        UNAUTHORIZED = 401
    }
}
