using System;
using System.Collections.Generic;

namespace MboxToPDF.Models
{
    public enum CheckpointStatus
    {
        InProgress,
        Completed
    }

    /// <summary>
    /// One batch run as ConversionCheckpointService stores it; results are keyed by message index.
    /// </summary>
    public class ConversionCheckpoint
    {
        /// <summary>A new id for every checkpoint, since Begin saves it without setting one.</summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string MboxFilePath { get; set; }
        public string OutputFolder { get; set; }
        public string NamingFormat { get; set; }
        public int TotalEmails { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public CheckpointStatus Status { get; set; }
        public Dictionary<int, string> Succeeded { get; set; } = new Dictionary<int, string>();
        public Dictionary<int, string> Failed { get; set; } = new Dictionary<int, string>();
    }
}
