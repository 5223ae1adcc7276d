/*
 * Marks a PdfSharpCore document in place with a watermark.
 */
using PdfSharpCore.Pdf;

namespace MboxToPDF.Services
{
    public interface IWatermarkService
    {
        void Apply(PdfDocument document);
    }
}
