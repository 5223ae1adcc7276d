/*
 * Converts messages to PDF, either to a file in an output folder or to bytes only. It also merges
 * PDFs under the watermark, embeds attachments, and reports whether the renderer loads and how
 * many conversions may run at once.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    public interface IPdfConverterService
    {
        bool IsNativeDllAvailable { get; }
        int ParallelDegree { get; }
        Task<PdfConversionResult> ConvertEmailToPdfAsync(EmailItem email, string outputDir, string namingFormat,
            bool saveAttachments, CancellationToken ct = default);
        Task<PdfConversionResult> ConvertEmailToRawBytesAsync(EmailItem email, CancellationToken ct);
        byte[] MergeAndWatermark(List<byte[]> pdfs);
        byte[] EmbedAttachmentsInPdf(byte[] pdf, List<EmailAttachment> attachments);
    }
}
