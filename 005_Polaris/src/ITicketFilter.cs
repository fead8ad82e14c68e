/*
 * Describes a ticket filter that pages and counts either on its own or against a connection it is
 * given, with TicketIndexDatabase supplying the open one. It also builds titles from a total.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Polaris.Data;

using PolarisApi.Tickets;

using SQLite;

namespace Polaris {
    public interface ITicketFilter {
        Task<List<ITicket>> GetTicketPage(int page, int perpage);
        Task<int> GetTicketTotal();
        Task<List<TicketIndex>> Query(SQLiteAsyncConnection db, int page, int perpage);
        Task<List<ITicket>> QueryTickets(SQLiteAsyncConnection db, int page, int perpage);
        Task<int> Total(SQLiteAsyncConnection db);
        string GetTempTitle();
        string GetTitle(int total);
    }
}
