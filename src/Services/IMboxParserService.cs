/*
 * Reads an mbox file. ParseAsync lists the messages, with progress and cancellation. The two Load
 * methods fill in bodies for messages that are already listed. StreamingBatchConvertAsync hands
 * each chosen message to a conversion delegate, then reports each result and the overall progress.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    public interface IMboxParserService
    {
        Task<ParseResult> ParseAsync(string filePath, IProgress<ParseProgress>? progress = null, CancellationToken cancellationToken = default);
        Task LoadEmailBodyAsync(string filePath, EmailItem email, CancellationToken cancellationToken = default);
        Task LoadBodyBatchAsync(string filePath, IReadOnlyList<EmailItem> emails, CancellationToken cancellationToken = default);
        Task StreamingBatchConvertAsync(string filePath, IReadOnlyList<EmailItem> emailsToConvert,
            Func<EmailItem, Task<PdfConversionResult>> convertFunc, Action<BatchItemResult> onEmailConverted,
            IProgress<BatchConversionProgress> progress, CancellationToken cancellationToken);
    }
}
