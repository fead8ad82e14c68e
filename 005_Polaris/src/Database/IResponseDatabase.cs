/*
 * Defines the asynchronous, disposable store for responses: get, insert, update and delete single
 * records, list all or those of one ticket, and close the connection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using PolarisApi.Responses;

namespace Polaris.Database {
    public interface IResponseDatabase : IDisposable {
        Task<IResponse> GetResponse(long id);
        Task WriteResponse(IResponse t);
        Task UpdateResponse(IResponse t);
        Task DeleteResponse(IResponse t);
        Task<List<IResponse>> GetAll();
        Task<List<IResponse>> GetResponsesForTicket(long ticketID);
        Task CloseDatabase();
    }
}
