/*
 * Defines the asynchronous, disposable store for tickets, read, written and deleted by 64-bit ID,
 * with an explicit close.
 */
using System;
using System.Threading.Tasks;

using PolarisApi.Tickets;

namespace Polaris.Database {
    public interface ITicketDatabase : IDisposable {
        Task<ITicket> GetTicket(long id);
        Task WriteTicket(ITicket t);
        Task DeleteTicket(long id);
        Task CloseDatabase();
    }
}
