using System;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;

using PolarisApi;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuataNex
{
    /// <summary>
    /// Controller for the "DATABASE_V1" endpoint. Each resource has a LoadOrFetch form that prefers
    /// the cached file and a Fetch form that always downloads.
    /// </summary>
    public class DatabaseController : ApiController
    {
        public DatabaseController() : base("DATABASE_V1")
        {
        }

        /// <summary>
        /// An existing file is used as is and never refreshed here; the network is reached only
        /// when the file is absent. Fetch methods overwrite the file, but only when the reply
        /// status is OK.
        /// </summary>
        public async Task<GeneralResult> LoadOrFetchSettings(string file)
        {
            if (File.Exists(file))
            {
                return await Load<SettingsResponse>(file);
            }
            return await Download<SettingsResponse>(file, "settings");
        }

        public async Task<GeneralResult> LoadOrFetchResponses(string file)
        {
            if (File.Exists(file))
            {
                return await Load<ResponseListResponse>(file);
            }
            return await Download<ResponseListResponse>(file, "responses");
        }

        public async Task<GeneralResult> LoadOrFetchLocators(string file)
        {
            if (File.Exists(file))
            {
                return await Load<LocatorListResponse>(file);
            }
            return await Download<LocatorListResponse>(file, "locators");
        }

        public async Task<GeneralResult> LoadOrFetchOriginators(string file)
        {
            if (File.Exists(file))
            {
                return await Load<ListResponse<OriginDefinition>>(file);
            }
            return await Download<ListResponse<OriginDefinition>>(file, "originators");
        }

        public async Task<GeneralResult> LoadOrFetchViews(string file)
        {
            if (File.Exists(file))
            {
                return await Load<ListResponse<ViewDefinition>>(file);
            }
            return await Download<ListResponse<ViewDefinition>>(file, "views");
        }

        public async Task<GeneralResult> LoadOrFetchRoutes(string file)
        {
            if (File.Exists(file))
            {
                return await Load<RouteResponse>(file);
            }
            return await Download<RouteResponse>(file, "routes");
        }
        
        public async Task<GeneralResult> LoadOrFetchHolidays(string file)
        {
            if (File.Exists(file))
            {
                return await Load<ListResponse<HolidayResponse>>(file);
            }
            // The server path for holidays is singular, "holiday".
            return await Download<ListResponse<HolidayResponse>>(file, "holiday");
        }
        
        public async Task<GeneralResult> FetchHolidays(string file)
        {
            return await Download<ListResponse<HolidayResponse>>(file, "holiday");
        }
        
        public async Task<GeneralResult> LoadRoutes(string file)
        {
            return await Load<RouteResponse>(file);
        }

        public async Task<GeneralResult> FetchSettings(string file)
        {
            return await Download<SettingsResponse>(file, "settings");
        }

        public async Task<GeneralResult> FetchResponses(string file)
        {
            return await Download<ResponseListResponse>(file, "responses");
        }

        public async Task<GeneralResult> FetchLocators(string file)
        {
            return await Download<LocatorListResponse>(file,"locators");
        }
        
        public async Task<GeneralResult> FetchOriginators(string file)
        {
            return await Download<ListResponse<OriginDefinition>>(file, "originators");
        }

        public async Task<GeneralResult> FetchViews(string file)
        {
            return await Download<ListResponse<ViewDefinition>>(file, "views");
        }

        public async Task<GeneralResult> FetchRoutes(string file)
        {
            return await Download<RouteResponse>(file, "routes");
        }

        /// <summary>
        /// Empty arguments are skipped and order is kept, so r1 "A", r2 "", r3 "C" posts ["A","C"].
        /// Returns true only when the untyped Post saw HTTP 200.
        /// </summary>
        public async Task<bool> SetRoutes(string r1, string r2, string r3)
        {

            var routes = new List<string>();
            if (!String.IsNullOrEmpty(r1)) routes.Add(r1);
            if (!String.IsNullOrEmpty(r2)) routes.Add(r2);
            if (!String.IsNullOrEmpty(r3)) routes.Add(r3);

            string json = JsonConvert.SerializeObject(routes);
                GeneralResult ret = await this.Post("routes", json);
                if (ret != null && ret.Status == GeneralStatus.OK)
                    return true;

            return false;
        }
    }
}
