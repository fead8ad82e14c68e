/*
 * Wraps ticket calls on the controller built with the TICKETS_V1 key. It fetches the index list
 * with a GET on the base path and posts JSON-serialized requests to the batch and reroute
 * subpaths.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PolarisApi;
using PolarisApi.Responses;

namespace QuataNex.Controllers {
    public class TicketsController : ApiController {

        public TicketsController() : base("TICKETS_V1") { }

        public async Task<GeneralResult> GetTicketIndices() {
            return await Get<ListResponse<TicketIndexResponse>>("", "");
        }

        public async Task<GeneralResult> GetTicketBatch(TicketBatchRequest req) {
            return await Post<TicketBatchResponse>("batch", JsonConvert.SerializeObject(req));
        }

        public async Task<GeneralResult> RerouteTickets(TicketBatchReroute req) {
            return await Post<ApiResponse>("reroute", JsonConvert.SerializeObject(req));
        }
    }
}
