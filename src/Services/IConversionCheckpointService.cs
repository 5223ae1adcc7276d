/*
 * Records a batch run by id. Begin returns the id that the other calls take, results are marked
 * per message index, and FindIncomplete returns a run that has not been completed.
 */
using System.Collections.Generic;
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    public interface IConversionCheckpointService
    {
        string Begin(string mboxFilePath, string outputFolder, string namingFormat, IReadOnlyList<EmailItem> emails);
        void MarkSuccess(string id, int messageIndex, string outputPath);
        void MarkFailed(string id, int messageIndex, string error);
        void Complete(string id);
        ConversionCheckpoint FindIncomplete();
        ConversionCheckpoint Load(string id);
        void Delete(string id);
    }
}
