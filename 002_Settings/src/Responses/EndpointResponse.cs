/*
 * Maps each key to a list of URLs with integer priorities; the constructor starts the map empty.
 */
using System.Collections.Generic;

namespace PolarisApi.Responses
{
    public class EndpointEntry
    {
        public string Url;
        public int Priority;
    }

    public class EndpointResponse : ApiResponse
    {
        public Dictionary<string, List<EndpointEntry>> Endpoints;

        public EndpointResponse() : base()
        {
            Endpoints = new Dictionary<string, List<EndpointEntry>>();
        }
    }
}
