/*
 * Holds what parsing an mbox file returns: the messages, per-folder counts, errors, the detected
 * format, success or failure, and the time taken. ParseProgress reports how many messages have
 * been processed so far, with a status text.
 */
using System;
using System.Collections.Generic;

namespace MboxToPDF.Models
{
    public class ParseResult
    {
        public string SourceFilePath { get; set; }
        public List<EmailItem> Emails { get; set; } = new List<EmailItem>();
        /// <summary>Folder key to message count; "all" holds the total.</summary>
        public Dictionary<string, int> FolderCounts { get; set; } = new Dictionary<string, int>();
        public List<string> Errors { get; set; } = new List<string>();
        public string DetectedFormat { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public TimeSpan ParseDuration { get; set; }
    }

    public class ParseProgress
    {
        public int EmailsProcessed { get; set; }
        public string StatusMessage { get; set; }
    }
}
