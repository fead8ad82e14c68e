/*
 * SQLite row that indexes one ticket by origin and key. The ticket filters select and page these
 * rows using Downloaded, Responded and Order.
 */
using System;

namespace Polaris.Data
{
    [Serializable]
    [SQLite.TableAttribute("TicketIndices")]
    public class TicketIndex
    {
        [SQLite.PrimaryKeyAttribute]
        public long Index { get; set; }
        public string Origin { get; set; }
        public bool Downloaded { get; set; }
        public bool Flagged { get; set; }

        public int Order { get; set; }

        public bool Responded { get; set; }
    }
}
