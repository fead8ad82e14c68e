/*
 * Request shapes that select tickets by origin and lists of long indices; a reroute request adds
 * one Route string alongside the same item lists.
 */
using System.Collections.Generic;

namespace PolarisApi
{
    public class TicketBatchRequest
    {
        public List<TicketBatchItem> Items = new List<TicketBatchItem>();

        public TicketBatchRequest()
        {

        }
    }

    public class TicketBatchItem
    {
        public string Origin;
        public List<long> Indices = new List<long>();
    }

    public class TicketBatchReroute
    {
        public string Route;
        public List<TicketBatchItem> Items = new List<TicketBatchItem>();
    }
}
