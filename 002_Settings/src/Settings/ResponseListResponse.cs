/*
 * ApiResponse listing ResponseDefinition entries; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace PolarisApi
{
    public class ResponseListResponse : ApiResponse
    {
        public List<ResponseDefinition> Responses = new List<ResponseDefinition>();

        public ResponseListResponse() : base()
        {
        }
    }
}
