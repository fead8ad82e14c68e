/*
 * Response carrying one text Message; the parameterless constructor leaves Message null, and the
 * other stores the given text.
 */
using Newtonsoft.Json;

namespace PolarisApi
{
    public class ApiMessageResponse : ApiResponse
    {
        public string Message;

        public ApiMessageResponse() : base()
        {

        }

        public ApiMessageResponse(string msg) : base()
        {
            Message = msg;
        }
    }
}
