/*
 * Ticket record holding a numeric id, an origin and a string map of values that starts empty.
 */
using System.Collections.Generic;

namespace PolarisApi.Tickets
{
    public class TicketData
    {
        public long ID { get; set; }
        public string Origin { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }
}
