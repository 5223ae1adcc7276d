/*
 * One attachment of a message: file name, content type and bytes.
 */
namespace MboxToPDF.Models
{
    public class EmailAttachment
    {
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public byte[] ContentBytes { get; set; }
    }
}
