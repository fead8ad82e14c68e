/*
 * Memberless base type for every payload that ApiResult.Response can hold.
 */
using Newtonsoft.Json;

namespace PolarisApi
{
    public class ApiResponse
    {
        public ApiResponse()
        {

        }
    }
}
