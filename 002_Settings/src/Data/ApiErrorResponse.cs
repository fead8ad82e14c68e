/*
 * Message response for errors; its constructors pass straight to ApiMessageResponse, which stores
 * the text.
 */
using Newtonsoft.Json;

namespace PolarisApi
{
    public class ApiErrorResponse : ApiMessageResponse
    {
        public ApiErrorResponse() : base()
        {

        }
        public ApiErrorResponse(string msg) : base(msg)
        {

        }
    }
}
