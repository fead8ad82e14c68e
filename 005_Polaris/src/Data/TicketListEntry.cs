/*
 * SQLite row in the TicketList table that links an origin's ticket index and ticket string with a
 * display order. The primary key is not auto-incremented.
 */
using System;

namespace Polaris.Data
{
    [Serializable]
    [SQLite.TableAttribute("TicketList")]
    class TicketListEntry
    {
        [SQLite.PrimaryKeyAttribute]public long ID {get;set;}
        public long Index { get; set; }
        public string Origin { get; set; }
        public string Ticket { get; set; }

        public int Order { get; set; }
    }
}
