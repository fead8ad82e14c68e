/*
 * Keeps a process-wide endpoint list plus, for each key, an index into that key's candidate URLs.
 * Callers read the current URL and advance to the next one after a failure. GetValidEndpoint loads
 * the list lazily through FetchEndpoints on first use. GetLastEndpoint only reads what is already
 * loaded and returns an empty string if nothing is. When the manager is disabled, the list cannot
 * be loaded or a key is unknown, DefaultEndpoint is returned.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PolarisApi.Responses;
using QuataNex.Controllers;

namespace QuataNex {

    public static class EndpointManager {
        public static string Path = "";

        public static EndpointResponse er;
        public static Dictionary<string, int> endpointTracking = new Dictionary<string, int>();

        public static string DefaultEndpoint = "https://mobile.primary.example/";

        public static bool Enabled = true;

        public static async Task<string> GetValidEndpoint(string key, bool updateExisting = false) {
            if (!Enabled) return DefaultEndpoint;
            if (er == null) {
                if (!await FetchEndpoints(Path, updateExisting)) return DefaultEndpoint;
            }
            if (!endpointTracking.ContainsKey(key)) endpointTracking.Add(key, 0);
            if (er.Endpoints.ContainsKey(key)) {
                EndpointEntry ee = er.Endpoints[key][endpointTracking[key]];
                return ee.Url;
            } else return DefaultEndpoint;
        }

        public static string GetLastEndpoint(string key) {
            if (!Enabled) return DefaultEndpoint;
            if (er == null) return "";
            if (!endpointTracking.ContainsKey(key)) endpointTracking.Add(key, 0);
            if (er.Endpoints.ContainsKey(key)) {
                EndpointEntry ee = er.Endpoints[key][endpointTracking[key]];
                return ee.Url;
            } else return DefaultEndpoint;
        }

        /// <summary>
        /// Advances the key's index and returns false once it wraps past the last entry. With three
        /// URLs the index goes 0, 1, 2, then back to 0 with false, which tells callers that every
        /// candidate has been tried. A key that was never tracked is simply set to 0.
        /// </summary>
        public static bool InvalidateEndpoint(string key) {
            if (er == null) return false;
            if (!er.Endpoints.ContainsKey(key)) return false;
            if (!endpointTracking.ContainsKey(key)) {
                endpointTracking.Add(key, 0);
                return true;
            }
            bool ret = true;
            int ntrack = endpointTracking[key] + 1;
            if (ntrack >= er.Endpoints[key].Count) {
                ntrack = 0;
                ret = false;
            }
            endpointTracking[key] = ntrack;
            return ret;
        }

        public static async Task<bool> FetchEndpoints(string path, bool updateExisting) {
            if (!Enabled) return true;
            using (EndpointController ep = new EndpointController()) {
                GeneralResult ret = null;
                // A file already at path is loaded unless updateExisting forces a fresh download.
                // A missing or failed load falls back to the mirrors.
                if (System.IO.File.Exists(path) && !updateExisting) {
                    ret = await ep.Load<EndpointResponse>(path);
                }
                if (ret == null || ret.Status != GeneralStatus.OK) ret = await ep.GetEndpoints(path);
                if (ret != null && ret.Status == GeneralStatus.OK) {
                    er = (EndpointResponse)ret.Response;
                    return true;
                }
                return false;
            }
        }
    }
}
