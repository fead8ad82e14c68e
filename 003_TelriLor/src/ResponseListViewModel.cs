/*
 * Builds the response list shown for the current ticket. Loaded or fetched responses come first,
 * then a header and a few randomly picked entries are placed on top.
 */
using Polaris;
using PolarisApi;
using PolarisApi.Tickets;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace TelriLor
{
    public class ResponseListViewModel
    {

        public ObservableCollection<ResponseDefinition> Responses { get; set; } = new ObservableCollection<ResponseDefinition>();

        public ObservableCollection<ResponseDefinition> RecentResponses { get; set; }

        public ResponseListViewModel()
        {
            GenerateData(Polaris.TicketManager.CurrentTicket);

            var r = new Random();

            Responses.Insert(0, new ResponseDefinition { Text = "ALL RESPONSES" });
            // Each pass inserts a random existing entry at index 0, drawn from the whole current
            // list, including the header and earlier picks. For example, with 4 loaded responses
            // plus the header, the first draw is r.Next(0, 5).
            for (var i = 0; i < 3; i++)
            {
                Responses.Insert(0,Responses[r.Next(0,Responses.Count)]);
            }
            Responses.Insert(0, new ResponseDefinition { Text = "RECENT RESPONSES" });
        }

        private ObservableCollection<ResponseDefinition> GenerateData(ITicket ticket)
        {
            Responses.Clear();
            
            // Blocks on the task's Result, so construction waits for the load. When the status is
            // not OK, the collection stays empty and null is returned.
            var getData = new QuataNex.DatabaseController().LoadOrFetchResponses(App.GetPath(Paths.ResponseFile));
            var result = getData.Result;
            if (result.Status != QuataNex.GeneralStatus.OK)
            {
                return null;
            }
            else
            {
                var responses = (ResponseListResponse)result.Response;
                if (responses == null) return Responses;

                foreach (var response in responses.Responses)
                {
                    // A LocateTicket gets only responses with its own Org; every other ticket type
                    // gets them all.
                    if(ticket is LocateTicket)
                    {
                        if(response.Org == ((LocateTicket)ticket).Org)
                            Responses.Add(response);
                    } else
                    {
                        Responses.Add(response);
                    }
                }
            }
            return Responses;
        }

    }

    
}
