/*
 * Fetches map keys and AVL lists through ApiController.Get<T>, under the default "api/v1/" path
 * because the API name given to the base constructor is empty.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PolarisApi;

namespace QuataNex
{
    public class MapController : ApiController
    {
        public MapController() : base("")
        {
            
        }

        public async Task<GeneralResult> FetchKey(string file, string hash)
        {
            // The path puts hash first and then file, the reverse of the parameter order.
            return await this.Get<MapKeyResponse>(String.Format("maps/key/{0}/{1}",hash, file));
        }

        public async Task<GeneralResult> FetchAVL(string db)
        {
            return await this.Get<ListResponse<AvlResponse>>($"maps/avl/{db}");
        }
    }
}
