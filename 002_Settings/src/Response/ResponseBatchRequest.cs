/*
 * Request body grouping IResponse objects by origin name; each item holds one origin and its
 * responses, and both lists start empty.
 */
using System.Collections.Generic;
using PolarisApi.Responses;
using Newtonsoft.Json;

namespace PolarisApi
{
    public class ResponseBatchRequest
    {
        public List<ResponseBatchItem> Items = new List<ResponseBatchItem>();

        public ResponseBatchRequest()
        {

        }
    }

    public class ResponseBatchItem
    {
        public string Origin;
        public List<IResponse> Responses = new List<IResponse>();
    }
}
