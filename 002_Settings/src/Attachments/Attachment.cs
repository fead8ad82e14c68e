/*
 * SQLite-mapped row of the Files table: one attached file tied to a ticket by Origin and TicketID.
 */
using System;
using SQLite;

namespace PolarisApi.Attachments
{
    [Table("Files")]
    public class Attachment : IAttachment
    {
        /// <summary>
        /// AutoIncrement lets SQLite assign the key when a row is inserted.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public long AttachmentID { get; set; }
        public string Origin { get; set; }
        public long TicketID { get; set; }
        public string Filename { get; set; }
        public DateTime AttachDate { get; set; }
        public int Uploaded { get; set; }
        public int Deleted { get; set; }
        public bool IsFromGallery { get; set; }
        public bool ShouldDelete { get; set; }
    }
}
