/*
 * Fetches the endpoint list by trying a fixed set of mirror URLs in turn. The constructor sets
 * UseAuthentication and UseFailover to false before calling Initialize. GetEndpoints walks the
 * mirrors and hands each attempt to TryEndpoint. TryEndpoint accepts a result only when its status
 * is OK and it lists at least one endpoint.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PolarisApi;
using PolarisApi.Responses;

namespace QuataNex.Controllers {
    public class EndpointController : ApiController {
        /// <summary>
        /// Mirrors are tried in array order, and the first one that gives an accepted result wins.
        /// </summary>
        string[] Entries = new string[] {
            "https://mobile.primary.example/api/v1/endpoints",
            "https://mobilev.primary.example/api/v1/endpoints",
            "https://mobilec.primary.example/api/v1/endpoints",
            "https://mobilev.secondary.example/api/v1/endpoints",
            "https://mobilec.secondary.example/api/v1/endpoints"
        };

        public EndpointController() {
            UseAuthentication = false;
            UseFailover = false;
            Initialize();

        }

        /// <summary>
        /// Returns null when every mirror fails. Exceptions from one mirror are swallowed so the
        /// loop moves on to the next.
        /// </summary>
        public async Task<GeneralResult> GetEndpoints(string file) {
            GeneralResult ret = null;

            for (int i = 0; i < Entries.Length; i++) {
                try {
                    var res = await TryEndpoint(file, Entries[i]);
                    if (res != null) {
                        if (res.Status == GeneralStatus.OK) {
                            return res;
                        }
                    }
                } catch (Exception) {
                }
            }
            return ret;
        }

        public async Task<GeneralResult> TryEndpoint(string file, string url) {
            try {
                var res = await Download<EndpointResponse>(file, url);
                if (res.Status == GeneralStatus.OK) {
                    EndpointResponse resp = (EndpointResponse)res.Response;
                    if (resp != null && resp.Endpoints.Count > 0) {
                        return res;
                    }
                }
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }
            return null;
        }

        public static string Platform = "";
    }
}
