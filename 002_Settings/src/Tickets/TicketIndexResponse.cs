/*
 * Index listings for one origin, grouped by priority. The first form keeps plain integer indices
 * per priority; the V2 form replaces each index with a TicketIndexData pairing the index with a
 * ticket string. RequestIndexResponse holds one flat list of indices.
 */
using System;
using System.Collections.Generic;

namespace PolarisApi
{
    public class TicketIndexResponse : ApiResponse
    {
        public string Origin;
        public List<TicketIndexPriority> Priorities = new List<TicketIndexPriority>();

        public class TicketIndexPriority
        {
            public int Priority;
            public List<int> Indices = new List<int>();
        }

        public TicketIndexResponse() : base()
        {
        }
    }


    public class TicketIndexResponseV2 : ApiResponse
    {
        public string Origin;
        public List<TicketIndexPriority> Priorities = new List<TicketIndexPriority>();

        public class TicketIndexData

        {
            public int Index;
            public string Ticket;
        }

        /// <summary>
        /// Separate from the same-named class in TicketIndexResponse; the two are different nested
        /// types and do not convert into each other.
        /// </summary>
        public class TicketIndexPriority
        {
            public int Priority;
            public List<TicketIndexData> Indices = new List<TicketIndexData>();
        }

        public TicketIndexResponseV2() : base()
        {
        }
    }

    public class RequestIndexResponse : ApiResponse
    {
        public List<int> Indices = new List<int>();

        public RequestIndexResponse() : base()
        {
        }
    }


}
