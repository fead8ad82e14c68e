/*
 * Outcome of one response: its ID, the ticket's ID and whether it succeeded.
 */
using System;

namespace PolarisApi
{
    [Serializable]
    public class ResponseResult
    {
        public long ID { get; set; }
        public long TicketID { get; set; }
        public bool Success { get; set; }
    }
}
