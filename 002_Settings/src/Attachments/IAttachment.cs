/*
 * Contract matching the Attachment row's columns, so code can handle attachment records without
 * depending on the SQLite-mapped class.
 */
using System;

namespace PolarisApi.Attachments
{
    public interface IAttachment
    {
        long AttachmentID { get; set; }
        string Origin { get; set; }
        long TicketID { get; set; }
        DateTime AttachDate { get; set; }
        string Filename { get; set; }
        int Uploaded { get; set; }
        int Deleted { get; set; }
        bool IsFromGallery { get; set; }
        bool ShouldDelete { get; set; }
    }
}
