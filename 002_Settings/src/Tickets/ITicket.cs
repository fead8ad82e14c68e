/*
 * Common ticket contract for display text, coordinates, distance and due date; the attribute sends
 * each Json.NET read of an ITicket-typed value through JsonTicketConverter.
 */
using Newtonsoft.Json;
using System;

namespace PolarisApi.Tickets
{
    [JsonConverter(typeof(JsonTicketConverter))]
    public interface ITicket
    {
        long ID { get; set; }
        string Origin { get; }
        ITicket FromTicket(TicketData t);
        string GetTitle();
        string GetDesc();
        string GetOther();
        string GetTitleRight();
        string GetOtherRight();
        double Latitude { get; set; }
        double Longitude { get; set; }
        double Distance { get; set; }
        DateTime DueDate { get; }
        string GetUid();
    }
}
