/*
 * Carries the outcome of an API call: a status, the HTTP code, a message and the parsed response
 * object.
 */
using System.Net;
using PolarisApi;

namespace QuataNex {
    public class GeneralResult {

        public GeneralStatus Status;
        public HttpStatusCode HttpStatus;
        public string Message;

        public ApiResponse Response;

        public GeneralResult() {
        }
    }
}
