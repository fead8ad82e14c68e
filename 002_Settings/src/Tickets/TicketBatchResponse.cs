/*
 * Batch reply grouping tickets by origin; when deserialized with Json.NET, each item's ITicket
 * list is read back into LocateTicket or FreeformTicket objects through JsonTicketConverter.
 */
using System.Collections.Generic;
using PolarisApi.Tickets;
using Newtonsoft.Json;

namespace PolarisApi
{
    public class TicketBatchResponse : ApiResponse
    {
        public List<TicketBatchResponseItem> Items = new List<TicketBatchResponseItem>();
        public TicketBatchResponse() : base()
        {

        }
    }

    public class TicketBatchResponseItem
    {
        public string Origin;
        public List<ITicket> Tickets = new List<ITicket>();
        public TicketBatchResponseItem()
        {
        }

        public TicketBatchResponseItem(string origin)
        {
            Origin = origin;
        }
    }

}
