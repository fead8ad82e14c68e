/*
 * Freeform ticket stored in the FreeformTickets SQLite table, built from a TicketData by reading
 * named columns into typed properties through the BaseTicket readers. Missing columns leave
 * strings empty, coordinates at 0 and dates at DateTime.MinValue. Its due date, title, description
 * and secondary text come from DueByDate, the ID, the work description and DoneFor.
 */
using SQLite;
using System;

namespace PolarisApi.Tickets
{
    [Table("FreeformTickets")]
    public class FreeformTicket : BaseTicket
    {
        public FreeformTicket() : base()
        {

        }

        /// <summary>
        /// Exposes ID under the name SQLite uses as the primary key; reading or writing either one
        /// changes the same value.
        /// </summary>
        [PrimaryKey]
        public long TicketID
        {
            get
            {
                return ID;
            }
            set
            {
                ID = value;
            }
        }
        /// <summary>
        /// Fixed value that matches the FREEFORM case in JsonTicketConverter, whatever FromTicket
        /// stored in _origin.
        /// </summary>
        public override string Origin
        {
            get { return "FREEFORM"; }
        }

        public string DoneFor { get; set; }
        public string Contact { get; set; }
        public string ContactPhone { get; set; }
        public string ContactEmail { get; set; }
        public string Address { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string WorkToBePerformed { get; set; }
        public string WorkPerformed { get; set; }
        public string Materials { get; set; }
        public string Route { get; set; }
        public DateTime EnteredDate { get; set; }
        public DateTime DueByDate { get; set; }
        public DateTime FinishedDateTime { get; set; }

        public override DateTime DueDate { get => DueByDate; }

        /// <summary>
        /// Factory that returns the concrete type, unlike FromTicket, which returns ITicket.
        /// </summary>
        public static FreeformTicket From(TicketData t)
        {
            var ff = new FreeformTicket();
            ff.FromTicket(t);
            return ff;
        }

        public override ITicket FromTicket(TicketData t)
        {
            base.FromTicket(t);

            ID = t.ID;
            DoneFor = GetString(t, "DoneFor");
            Contact = GetString(t, "Contact");
            ContactPhone = GetString(t, "ContactPhone");
            ContactEmail = GetString(t, "ContactEmail");
            Address = GetString(t, "Address");
            Street = GetString(t, "Street");
            City = GetString(t, "City");
            State = GetString(t, "State");
            // The key is spelled WorktoBePerformed, with a lowercase t, unlike the property name.
            WorkToBePerformed = GetString(t, "WorktoBePerformed");
            WorkPerformed = GetString(t, "WorkPerformed");
            Materials = GetString(t, "Materials");
            Route = GetString(t, "Route");
            Latitude = GetDouble(t, "Latitude");
            Longitude = GetDouble(t, "Longitude");
            EnteredDate = GetDateTime(t, "EnteredDate", DateTime.MinValue);
            DueByDate = GetDateTime(t, "DueByDate", DateTime.MinValue);
            FinishedDateTime = GetDateTime(t, "FinishedDateTime", DateTime.MinValue);

            return this;
        }

        public override string GetTitle()
        {
            // For example, ID 1057 gives "FF 1057".
            return $"FF {ID.ToString()}";
        }
        public override string GetDesc()
        {
            return WorkToBePerformed;
        }

        public override string GetOther()
        {
            return DoneFor;
        }

    }


}
