/*
 * Writes, reads and deletes locate tickets, responses and attachments through their generic
 * database classes. Each database is opened by a bare file name while a TempFolder redirects
 * paths, so the files land in a fresh temporary folder. Each database is disposed before the next
 * is opened. The file check after the first block shows the name resolved inside that folder.
 */
using System;
using System.Threading.Tasks;
using Polaris.Database;
using PolarisApi.Attachments;
using PolarisApi.Responses;
using PolarisApi.Tickets;
using Xunit;

namespace TelriLor.Tests
{
    [Collection("App")]
    public class DatabaseTests
    {
        [Fact]
        public async Task TicketsResponsesAndAttachmentsAreStoredFoundAndDeleted()
        {
            using var folder = new TempFolder();

            using (var tickets = new TicketDatabase<LocateTicket>("locate.db"))
            {
                await tickets.WriteTicket(new LocateTicket { ID = 11, Ticket = "T-11", Member = "GAS" });
                Assert.Equal("GAS", ((LocateTicket)await tickets.GetTicket(11)).Member);
                await tickets.DeleteTicket(11);
                // Once the ticket is deleted, GetTicket gives null instead of throwing.
                Assert.Null(await tickets.GetTicket(11));
            }
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(folder.Path, "locate.db")));

            using (var responses = new ResponseDatabase<LocateTicketResponse>("response_locate.db"))
            {
                await responses.WriteResponse(new LocateTicketResponse { ID = 11, Response = "LM", ResponseDate = DateTime.Now });
                await responses.WriteResponse(new LocateTicketResponse { ID = 12, Response = "CL", ResponseDate = DateTime.Now });
                var found = await responses.GetResponse(12);
                Assert.Equal("CL", ((LocateTicketResponse)found).Response);
                // The response was written without a ResponseID, yet the stored copy has a
                // non-zero one.
                Assert.NotEqual(0, found.ResponseID);
                await responses.DeleteResponse(found);
                // Deleting response 12 leaves only response 11 in the file.
                Assert.Single(await responses.GetAll());
            }

            using (var attachments = new AttachmentDatabase<Attachment>("attachments.db"))
            {
                await attachments.WriteAttachment(new Attachment { TicketID = 11, Origin = "LOCATE", Filename = "a.jpg", AttachDate = DateTime.Now });
                // TicketHasAttachments matches on TicketID, so ticket 12 with no rows answers
                // false.
                Assert.True(await attachments.TicketHasAttachments(11));
                Assert.False(await attachments.TicketHasAttachments(12));
                var a = Assert.Single(await attachments.GetAttachmentsForTicket(11));
                await attachments.DeleteAttachment(a);
                Assert.False(await attachments.TicketHasAttachments(11));

                await attachments.WriteAttachment(new Attachment { TicketID = 13, Origin = "LOCATE", Filename = "old.jpg", AttachDate = DateTime.Now.AddDays(-40) });
                await attachments.WriteAttachment(new Attachment { TicketID = 14, Origin = "LOCATE", Filename = "new.jpg", AttachDate = DateTime.Now.AddDays(-20) });
                // The 40-day-old attachment is removed and the 20-day-old one kept, so the age
                // cut-off lies between those two ages.
                await attachments.DeleteOldAttachments();
                Assert.False(await attachments.TicketHasAttachments(13));
                Assert.True(await attachments.TicketHasAttachments(14));
            }
        }
    }
}
