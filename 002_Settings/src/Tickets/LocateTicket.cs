/*
 * Locate ticket stored in the LocateTickets SQLite table, filled from a TicketData by mapping
 * named columns to properties through the BaseTicket readers. Missing text columns become empty
 * strings, missing dates DateTime.MinValue and missing numbers 0, and NdResp is false unless a Y
 * or 1 value is present. The display getters build a list row: the title from the ticket number,
 * the description from WorkType, the other text from address and street, and the right-hand texts
 * from Member and TypeOfMsg.
 */
using SQLite;
using System;

namespace PolarisApi.Tickets
{
    [Table("LocateTickets")]
    public class LocateTicket : BaseTicket
    {
        public LocateTicket() : base()
        {

        }

        /// <summary>
        /// Alias of ID so SQLite has a named primary key column; both refer to the same stored
        /// value.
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
        /// Constant that matches the LOCATE case in JsonTicketConverter and overrides whatever
        /// FromTicket stored in _origin, so GetUid gives, for example, LOCATE:42.
        /// </summary>
        public override string Origin
        {
            get { return "LOCATE"; }
        }

        public string Ticket { get; set; }
        public string Rev { get; set; }
        public string State { get; set; }
        public string Cnty { get; set; }
        public string Place { get; set; }
        public string Subdivision { get; set; }
        public string Address { get; set; }
        public string Street { get; set; }
        public string Cross1 { get; set; }
        public string WorkType { get; set; }
        public string DoneFor { get; set; }
        public bool NdResp { get; set; }
        public DateTime DueBy { get; set; }
        /// <summary>
        /// Exposes DueBy through the ITicket DueDate member.
        /// </summary>
        public override DateTime DueDate { get => DueBy; }
        public string Member { get; set; }
        public string Org { get; set; }
        public int Priority { get; set; }
        public string TypeOfMsg { get; set; }
        public DateTime MsgDateTime { get; set; }
        public DateTime RecvDateTime { get; set; }
        public string Route { get; set; }
        public string Raw { get; set; }
        public bool Responded { get; set; }
        public string Cross2 { get; set; }
        public DateTime WorkDate { get; set; }
        public DateTime Expires { get; set; }
        public DateTime MeetDate { get; set; }
        public string MapBook { get; set; }
        public string Grids { get; set; }
        public string Company { get; set; }
        public string Type { get; set; }
        public string Caller { get; set; }
        public string CompanyPhone { get; set; }
        public string FieldContact { get; set; }
        public string FieldContactPhone { get; set; }
        public string Instruction { get; set; }
        public string Location { get; set; }
        public string Intersection { get; set; }
        public string Lot { get; set; }

        /// <summary>
        /// Factory that returns the concrete LocateTicket rather than the ITicket that FromTicket
        /// returns.
        /// </summary>
        public static LocateTicket From(TicketData t)
        {
            var lt = new LocateTicket();
            lt.FromTicket(t);
            return lt;
        }

        public override ITicket FromTicket(TicketData t)
        {
            // Runs first so that ID and _origin are set before the column mapping below.
            base.FromTicket(t);

            ID = t.ID;
            Ticket = GetString(t, "Ticket");
            Rev = GetString(t, "Rev");
            State = GetString(t, "State");
            Cnty = GetString(t, "Cnty");
            Place = GetString(t, "Place");
            Subdivision = GetString(t, "Subdivision");
            Address = GetString(t, "Address");
            Street = GetString(t, "Street");
            Cross1 = GetString(t, "Cross1");
            Cross2 = GetString(t, "Cross2");
            WorkType = GetString(t, "WorkType");
            DoneFor = GetString(t, "DoneFor");
            // GetBool treats a leading Y in any case, or 1, as true; for example, "Yes" is true
            // and "No" is false.
            NdResp = GetBool(t, "NdResp");
            Latitude = GetDouble(t, "Latitude");
            Longitude = GetDouble(t, "Longitude");
            // Keys do not always match property names: DueBy is read from Dueby and, below,
            // TypeOfMsg is read from TypeofMsg.
            DueBy = GetDateTime(t, "Dueby", DateTime.MinValue);
            MsgDateTime = GetDateTime(t, "MsgDateTime", DateTime.MinValue);
            RecvDateTime = GetDateTime(t, "RecvDateTime", DateTime.MinValue);
            Member = GetString(t, "Member");
            Org = GetString(t, "Org");
            // GetInt returns 0 when the Priority column is absent.
            Priority = GetInt(t, "Priority");
            TypeOfMsg = GetString(t, "TypeofMsg");
            Route = GetString(t, "Route");
            Raw = GetString(t, "Raw");
            MapBook = GetString(t, "MapBook");
            Grids = GetString(t, "Grids");
            WorkDate = GetDateTime(t, "WorkDate", DateTime.MinValue);
            Expires = GetDateTime(t, "Expires", DateTime.MinValue);
            Company = GetString(t, "Company");
            Type = GetString(t, "Type");
            Caller = GetString(t, "Caller");
            MeetDate = GetDateTime(t, "MeetDate", DateTime.MinValue);
            CompanyPhone = GetString(t, "CompanyPhone");
            FieldContact = GetString(t, "FieldContact");
            FieldContactPhone = GetString(t, "FieldContactPhone");
            Instruction = GetString(t, "Instruction");
            Location = GetString(t, "Location");
            Lot = GetString(t, "Lot");
            Intersection = GetString(t, "Intersection");

            return this;
        }

        public override string GetTitle()
        {
            // For example, Ticket "A123" gives "MU A123".
            return $"MU {Ticket}";
        }

        public override string GetOther()
        {
            // Joins the two parts with one space; for example, "12" and "Main St" give "12 Main
            // St", and two empty parts give a single space.
            return $"{Address} {Street}";
        }

        public override string GetDesc()
        {
            return WorkType;
        }

        public override string GetTitleRight()
        {
            return Member;
        }

        public override string GetOtherRight()
        {
            return TypeOfMsg;
        }
    }
}
