/*
 * Base ticket type that fills ID and origin from a TicketData and offers typed readers over its
 * Values dictionary, which subclasses use in their FromTicket overrides. The display getters
 * return empty strings and DueDate returns DateTime.MinValue until a subclass overrides them.
 */
using System;

namespace PolarisApi.Tickets
{
    public class BaseTicket : ITicket
    {
        public long ID { get; set; }

        protected string _origin = "BASE";
        public virtual string Origin
        {
            get { return _origin; }
        }

        public virtual DateTime DueDate
        {
            get
            {
                return DateTime.MinValue;
            }
        }

        public double Distance { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public virtual string GetUid()
        {
            // Joins the upper-cased, trimmed origin and the trimmed ID with a colon; for example,
            // origin "locate " and ID 42 give "LOCATE:42".
            return $"{Origin.ToUpper().Trim()}:{ID.ToString().Trim()}";
        }

        public virtual ITicket FromTicket(TicketData t)
        {
            ID = t.ID;
            // Subclasses that override Origin with a constant ignore this stored value.
            _origin = t.Origin;

            return this;
        }

        /// <summary>
        /// Returns defaultVal when the column is absent from Values; the double and DateTime
        /// readers below follow the same pattern.
        /// </summary>
        protected int GetInt(TicketData t, string column, int defaultVal = 0)
        {
            int ret = defaultVal;

            if (t.Values.ContainsKey(column))
                int.TryParse(t.Values[column], out ret);

            return ret;
        }

        protected double GetDouble(TicketData t, string column, double defaultVal = 0)
        {
            double ret = defaultVal;

            if (t.Values.ContainsKey(column))
                double.TryParse(t.Values[column], out ret);

            return ret;
        }

        protected DateTime GetDateTime(TicketData t, string column, DateTime defaultVal)
        {
            DateTime ret = defaultVal;

            if (t.Values.ContainsKey(column))
                DateTime.TryParse(t.Values[column], out ret);

            return ret;
        }

        /// <summary>
        /// A missing column gives an empty string.
        /// </summary>
        protected string GetString(TicketData t, string column)
        {
            if (t.Values.ContainsKey(column))
                return t.Values[column];
            else
                return "";
        }

        protected bool GetBool(TicketData t, string column, bool defVal = false)
        {
            var b = GetString(t, column);

            if (string.IsNullOrWhiteSpace(b))
                return defVal;

            // A leading Y in any case, or exactly "1", means true; for example, "yes" and "1" are
            // true, "N" and "0" are false, and a blank or missing value gives defVal.
            if (b.ToUpper().StartsWith("Y") || b == "1")
                return true;
            else
                return false;
        }

        public virtual string GetTitle()
        {
            return "";
        }

        public virtual string GetDesc()
        {
            return "";
        }

        public virtual string GetOther()
        {
            return "";
        }

        public virtual string GetTitleRight()
        {
            return "";
        }

        public virtual string GetOtherRight()
        {
            return "";
        }
    }
}
