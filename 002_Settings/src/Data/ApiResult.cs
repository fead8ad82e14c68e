/*
 * Pairs an ApiStatus with an optional ApiResponse payload; the Create helpers either default the
 * status to OK or build a result with no payload.
 */
using Newtonsoft.Json;

namespace PolarisApi
{
    public class ApiResult
    {
        public ApiStatus Status;
        public ApiResponse Response;

        public ApiResult(ApiStatus status, ApiResponse resp)
        {
            Status = status;
            Response = resp;
        }

        /// <summary>
        /// Status stays at 0 here, which is none of the named ApiStatus values.
        /// </summary>
        public ApiResult()
        {
            Response = null;
        }

        public static ApiResult Create(ApiResponse resp, ApiStatus status = ApiStatus.OK)
        {
            return new ApiResult(status, resp);
        }

        public static ApiResult Create(ApiStatus status)
        {
            return new ApiResult(status, null);
        }
    }
}
