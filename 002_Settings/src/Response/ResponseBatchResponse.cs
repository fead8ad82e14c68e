/*
 * Batch reply grouped by origin: each item pairs an origin name with a list of ResponseResult
 * entries, and all lists start empty.
 */
using System.Collections.Generic;

namespace PolarisApi
{
    public class ResponseBatchResponse : ApiResponse
    {
        public List<ResponseBatchResponseItem> Items = new List<ResponseBatchResponseItem>();

        public ResponseBatchResponse() : base()
        {

        }
    }

    public class ResponseBatchResponseItem
    {
        public string Origin;
        public List<ResponseResult> Results = new List<ResponseResult>();

        public ResponseBatchResponseItem()
        {
        }

        /// <summary>
        /// Sets only Origin; Results still starts as an empty list.
        /// </summary>
        public ResponseBatchResponseItem(string origin)
        {
            Origin = origin;
        }
    }


}
