/*
 * Helpers for locate tickets: finding sibling records, saving a ticket back to its origin
 * database, and choosing a display legend from a LegendConfig. Database access goes through
 * TicketManager.GetDatabase, keyed by the ticket's Origin. GetTicketLegend returns Meeting for
 * MEET types and a due-date based Normal legend for priority 2. For any other priority it returns
 * the first legend with that priority.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Polaris.Database;
using PolarisApi;
using PolarisApi.Tickets;

namespace Polaris.Originators
{
    /// <summary>
    /// Util class for working with Locate-type tickets
    /// </summary>
    public static class LocateOrigin
    {
        /// <summary>
        /// Get the assigned locates for <seealso cref="LocateTicket"/>
        /// </summary>
        public static async Task<List<LocateTicket>> GetTicketSiblings(LocateTicket self)
        {
            // The explicit cast throws if the origin's database holds another ticket type; a null
            // result passes through as null.
            var db = (TicketDatabase<LocateTicket>)await TicketManager.GetDatabase(self.Origin);
            if (db != null)
            {
                // Siblings share Ticket and Org, still need a response and have not been responded
                // to; the list can include self.
                var tickets = await db.Query().Where(n => n.Ticket == self.Ticket && n.Org == self.Org && !n.Responded && n.NdResp)
                    .OrderBy(n => n.Member).ToListAsync();

                return tickets;
            }
            return null;
        }

        public static async Task UpdateTicket(LocateTicket self)
        {
            var db = (TicketDatabase<LocateTicket>)await TicketManager.GetDatabase(self.Origin);
            if (db != null)
            {
                await db.WriteTicket(self);
            }
        }

        public static LegendDefinition GetLegendByName(LegendConfig config, string name)
        {
            foreach (var def in config.Legend)
            {
                // Matches case-insensitively and ignores surrounding spaces; the first match wins.
                if (def.Name.ToLower().Trim() == name.ToLower().Trim())
                {
                    return def;
                }
            }
            return null;
        }

        public static LegendDefinition GetTicketLegend(LegendConfig config, int priority, DateTime due, string typeOf)
        {
            if (typeOf.ToUpper() == "MEET")
            {
                return GetLegendByName(config, "Meeting");
            }
            if (priority == 2)
            {
                // tick is the working day to measure from: Saturday and Sunday move to Monday,
                // then any holidays are skipped.
                DateTime tick = DateTime.Now;
                if (DateTime.Now.DayOfWeek == DayOfWeek.Saturday)
                {
                    tick = DateTime.Now.AddDays(2);
                }
                else if (DateTime.Now.DayOfWeek == DayOfWeek.Sunday)
                {
                    tick = DateTime.Now.AddDays(1);
                }
                while (Holidays.IsHoliday(tick))
                {
                    tick = tick.AddDays(1);
                }

                var diff = due - tick;
                var days = diff.TotalDays;
                var notWithin = 1;
                // Example: on Friday at 10:00, a due time of Monday 09:00 is 2.96 days away, which
                // is under 3, so the result is NormalToday; on a Tuesday the same gap would give
                // NormalLater.
                if (DateTime.Now.DayOfWeek == DayOfWeek.Friday)
                {
                    notWithin = 3;
                }
                // A gap of at least notWithin days gives NormalLater and a negative gap gives
                // NormalNow. Anything else gives NormalToday, unless the gap is exactly zero and
                // due has already passed.
                if (days >= notWithin)
                {
                    return GetLegendByName(config, "NormalLater");
                }
                else if (days < 0)
                {
                    return GetLegendByName(config, "NormalNow");
                }
                else if (days == 0 && due.CompareTo(DateTime.Now) <= 0)
                {
                    return GetLegendByName(config, "NormalNow");
                }
                else
                {
                    return GetLegendByName(config, "NormalToday");
                }
            }
            LegendDefinition pLeg = null;
            foreach(var p in config.Legend)
            {
                if (p.Priority == priority)
                {
                    pLeg = p;
                    break;
                }
            }

            if (pLeg != null)
            {
                // Priority 0 legends get white text; this changes the definition held in config,
                // not a copy.
                if (pLeg.Priority == 0)
                {
                    pLeg.TextColor = "#FFFFFF";
                }
            }

            return pLeg;

        }
    }
}
