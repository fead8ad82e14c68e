/*
 * Generic ApiResponse wrapping a list of items that starts empty.
 */
using System.Collections.Generic;

namespace PolarisApi
{
    public class ListResponse<T> : ApiResponse
    {
        public List<T> Items = new List<T>();

        public ListResponse() : base()
        {
        }
    }
}
