/*
 * Carries conversion outcomes. PdfConversionResult holds one message's PDF path and bytes, or an
 * error. BatchItemResult ties an outcome to its message. BatchConversionProgress holds a batch's
 * running counts for progress display.
 */
namespace MboxToPDF.Models
{
    public class PdfConversionResult
    {
        public bool Success { get; set; }
        public string EmailId { get; set; }
        public string PdfFilePath { get; set; }
        public byte[] PdfBytes { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class BatchItemResult
    {
        public EmailItem Email { get; set; }
        public bool Success { get; set; }
        public string OutputPath { get; set; }
        public string Error { get; set; }
    }

    public class BatchConversionProgress
    {
        public int Completed { get; set; }
        public int Total { get; set; }
        public int Failed { get; set; }
        public string CurrentSubject { get; set; }
    }
}
