/*
 * Defines the response records kept in SQLite tables ("LocateResponses", "FreeformResponses") and
 * serialized through the JsonResponseConverter named on the interface. Locate responses carry the
 * answer, flags, colors and position, while freeform ones have only the shared members.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace PolarisApi.Responses
{
    [JsonConverter(typeof(JsonResponseConverter))]
    public interface IResponse
    {
        long ResponseID { get; set; }
        long ID { get; set; }
        string Origin { get; }
        DateTime ResponseDate { get; set; }
    }

    [Table("LocateResponses")]
    public class LocateTicketResponse : IResponse
    {
        /// <summary>
        /// The table key, filled in by sqlite-net when a row is inserted; ID is a separate value,
        /// not this key.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public long ResponseID { get; set; }
        public long ID { get; set; }
        /// <summary>
        /// Fixed per class ("LOCATE" here, "FREEFORM" below) with no setter, so it marks which kind
        /// a response is rather than holding data.
        /// </summary>
        public string Origin { get { return "LOCATE"; } }
        public DateTime ResponseDate { get; set; }
        public string Response { get; set; }
        public string Memo { get; set; }
        public string Subcode { get; set; }
        public string Excavator { get; set; }
        public bool Ongoing { get; set; }
        public bool OnSite { get; set; }
        public bool NoBill { get; set; }
        public string Color { get; set; }
        public string TextColor { get; set; }
        public string BorderColor { get; set; }
        public string Ticket { get; set; }
        public string Description { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Speed { get; set; }
        public double Bearing { get; set; }
    }

    [Table("FreeformResponses")]
    public class FreeformTicketResponse : IResponse
    {
        [PrimaryKey, AutoIncrement]
        public long ResponseID { get; set; }
        public long ID { get; set; }
        public string Origin { get { return "FREEFORM"; } }
        public DateTime ResponseDate { get; set; }
    }
}
