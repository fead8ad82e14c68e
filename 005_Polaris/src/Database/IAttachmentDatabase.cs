/*
 * Defines the asynchronous, disposable store for attachments. It covers single-record reads and
 * writes by ID, listing, per-ticket lookup and removal, and bulk clean-up of old or deleted
 * entries, plus an explicit close.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using PolarisApi.Attachments;

namespace Polaris.Database {
    public interface IAttachmentDatabase : IDisposable {
        Task<IAttachment> GetAttachment(long id);
        Task WriteAttachment(IAttachment t);
        Task UpdateAttachment(IAttachment t);
        Task DeleteAttachment(IAttachment t);
        Task<List<IAttachment>> GetAttachments(int maxCount = 0);
        Task<List<IAttachment>> GetAttachmentsForTicket(long ticketID);
        Task<bool> TicketHasAttachments(long ticketID);
        Task RemoveAttachmentsForTicket(long ticketID);
        Task DeleteOldAttachments();
        Task FlushDeletedAttachments();
        Task CloseDatabase();
    }
}
