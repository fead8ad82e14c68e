/*
 * Checks the ticket library's static rules without a server. The first test covers which legend
 * LocateOrigin picks from priority, due date, message type and loaded holidays. Others cover how
 * TicketManager finds a ticket's legend through its originator and maps an access code to rights,
 * and how the JSON converters choose ticket and response classes. Holidays, TicketManager.Origins
 * and TicketManager.Access are static, so tests that change holidays or origins restore them in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Polaris;
using Polaris.Originators;
using PolarisApi;
using PolarisApi.Responses;
using PolarisApi.Tickets;
using QuataNex;
using Xunit;

namespace TelriLor.Tests
{
    [Collection("App")]
    public class RulesTests
    {
        /// <summary>
        /// Builds a fresh legend list on each call, so one test's changes never reach another.
        /// Emergency and Zero carry a Priority, and the others are matched by name.
        /// </summary>
        static LegendConfig Legends() => new LegendConfig
        {
            Legend = new List<LegendDefinition>
            {
                new LegendDefinition { Name = "Meeting", Color = "#0000FF" },
                new LegendDefinition { Name = "NormalNow", Color = "#FF0000" },
                new LegendDefinition { Name = "NormalToday", Color = "#FFFF00" },
                new LegendDefinition { Name = "NormalLater", Color = "#00FF00" },
                new LegendDefinition { Name = "Emergency", Priority = 52, Color = "#800000", TextColor = "#000000" },
                new LegendDefinition { Name = "Zero", Priority = 0, Color = "#000000", TextColor = "#000000" },
            }
        };

        /// <summary>
        /// Replaces the static holiday list with the given days, wrapped in an OK GeneralResult as
        /// a server answer would be; with no arguments it clears the list.
        /// </summary>
        static void LoadHolidays(params DateTime[] days)
        {
            var list = new ListResponse<HolidayResponse>();
            foreach (var d in days) list.Items.Add(new HolidayResponse { HolidayDate = d });
            Holidays.Load(new GeneralResult { Status = GeneralStatus.OK, Response = list });
        }

        [Fact]
        public void TicketLegendFollowsMeetingDueDatePriorityAndHolidays()
        {
            var cfg = Legends();
            LoadHolidays();
            // Message type "meet" gives Meeting even with the due date nine days away, so the type
            // is checked before the due date.
            Assert.Equal("Meeting", LocateOrigin.GetTicketLegend(cfg, 2, DateTime.Now.AddDays(9), "meet").Name);
            Assert.Equal("NormalNow", LocateOrigin.GetTicketLegend(cfg, 2, DateTime.Now.AddDays(-3), "NORM").Name);
            Assert.Equal("NormalLater", LocateOrigin.GetTicketLegend(cfg, 2, DateTime.Now.AddDays(6), "NORM").Name);
            // Priority 52 matches the Emergency legend's Priority, while priority 7 matches no
            // legend and gives null.
            Assert.Equal("Emergency", LocateOrigin.GetTicketLegend(cfg, 52, DateTime.Now, "EMER").Name);
            Assert.Null(LocateOrigin.GetTicketLegend(cfg, 7, DateTime.Now, "NORM"));
            // Zero is configured with black text, yet the returned legend has white text.
            Assert.Equal("#FFFFFF", LocateOrigin.GetTicketLegend(cfg, 0, DateTime.Now, "NORM").TextColor);

            // a day and a half ahead: later on Monday-Thursday, today on Friday, now at the weekend
            var due = DateTime.Now.AddHours(36);
            var expected = DateTime.Now.DayOfWeek switch
            {
                DayOfWeek.Saturday or DayOfWeek.Sunday => "NormalNow",
                DayOfWeek.Friday => "NormalToday",
                _ => "NormalLater"
            };
            // The same 36-hour due time falls in a different band depending on today's weekday.
            Assert.Equal(expected, LocateOrigin.GetTicketLegend(cfg, 2, due, "NORM").Name);
            // holidays today and tomorrow push the working day past the due date
            LoadHolidays(DateTime.Today, DateTime.Today.AddDays(1));
            // The finally block clears the holidays again so later tests see none.
            try
            {
                Assert.Equal("NormalNow", LocateOrigin.GetTicketLegend(cfg, 2, due, "NORM").Name);
            }
            finally { LoadHolidays(); }
        }

        [Fact]
        public void TicketManagerLegendUsesTheTicketsOriginator()
        {
            // Both origins get identical legends, so any difference in results comes from which
            // ticket type is asked about.
            TicketManager.Origins = new List<OriginDefinition> { new OriginDefinition { Name = "LOCATE", Legend = Legends() },
                new OriginDefinition { Name = "FREEFORM", Legend = Legends() } };
            try
            {
                Assert.Equal("Emergency", TicketManager.GetTicketLegend(new LocateTicket { Priority = 52, TypeOfMsg = "EMER" }).Name);
                // A freeform ticket with no fields set still gets Meeting.
                Assert.Equal("Meeting", TicketManager.GetTicketLegend(new FreeformTicket()).Name);
                // With no originators loaded, the lookup falls back to a white background and
                // black text instead of null.
                TicketManager.Origins.Clear();
                var fallback = TicketManager.GetTicketLegend(new LocateTicket { TypeOfMsg = "NORM" });
                Assert.Equal(("#FFFFFF", "#000000"), (fallback.Color, fallback.TextColor));
            }
            finally { TicketManager.Origins = new List<OriginDefinition>(); }
        }

        [Fact]
        public void AccessRightsFollowTheUserAccessType()
        {
            // Access is overwritten on each SetAccess call, so each code is checked right after it
            // is set; "S" gives Admin and lower-case "a" gives Supervisor.
            TicketManager.SetAccess("S");
            Assert.Equal(TicketManager.AccessTypes.Admin, TicketManager.Access);
            TicketManager.SetAccess("a");
            Assert.Equal(TicketManager.AccessTypes.Supervisor, TicketManager.Access);
            TicketManager.SetAccess(null);
            // A null code falls back to the plain User rights.
            Assert.Equal(TicketManager.AccessTypes.User, TicketManager.Access);
        }

        [Fact]
        public void ConvertersPickTheClassByOrigin()
        {
            // The "origin" field of each element picks LocateTicket or FreeformTicket for the
            // ITicket list.
            var tickets = JsonConvert.DeserializeObject<List<ITicket>>(
                "[{\"origin\":\"LOCATE\",\"TicketID\":5,\"Member\":\"GAS\"},{\"origin\":\"FREEFORM\",\"ID\":6}]");
            Assert.Equal("GAS", Assert.IsType<LocateTicket>(tickets[0]).Member);
            Assert.Equal(6, Assert.IsType<FreeformTicket>(tickets[1]).ID);

            // Serialising a list of IResponse keeps enough for deserialising to rebuild each
            // concrete class with its fields.
            var sent = JsonConvert.SerializeObject(new List<IResponse> { new LocateTicketResponse { ID = 5, Response = "LM" }, new FreeformTicketResponse { ID = 6 } });
            var back = JsonConvert.DeserializeObject<List<IResponse>>(sent);
            Assert.Equal("LM", Assert.IsType<LocateTicketResponse>(back[0]).Response);
            Assert.Equal(6, Assert.IsType<FreeformTicketResponse>(back[1]).ID);
        }
    }
}
