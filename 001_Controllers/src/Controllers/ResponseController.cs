/*
 * Sends a batch of responses by serializing the request to JSON and posting it to the base path of
 * the controller built with the RESPOND_V1 key.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PolarisApi;
using PolarisApi.Responses;

namespace QuataNex.Controllers {
    public class ResponseController : ApiController {

        public ResponseController() : base("RESPOND_V1") { }

        public async Task<GeneralResult> SendResponseBatch(ResponseBatchRequest req) {
            return await Post<ResponseBatchResponse>("", JsonConvert.SerializeObject(req));
        }

    }
}
