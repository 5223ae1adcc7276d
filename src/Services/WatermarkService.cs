using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Stamps one faint line at the foot of every page, so each PDF says what made it.
    /// </summary>
    public class WatermarkService : IWatermarkService
    {
        private const string WatermarkText = "Converted by MBOX to PDF Converter";

        public void Apply(PdfDocument document)
        {
            var font = new XFont("Arial", 8);
            var brush = new XSolidBrush(XColor.FromArgb(160, 148, 163, 184));
            foreach (PdfPage page in document.Pages)
            {
                // Append draws over the page's own content instead of replacing it.
                using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                gfx.DrawString(WatermarkText, font, brush,
                    new XRect(0, page.Height.Point - 22, page.Width.Point, 14), XStringFormats.Center);
            }
        }
    }
}
