/*
 * A log line with its level, subject, details and output path. The timestamp is taken when the
 * entry is created and is shown as separate date and time texts.
 */
using System;

namespace MboxToPDF.Models
{
    public enum LogLevel
    {
        Info,
        Success,
        Failed
    }

    public class LogEntry
    {
        public DateTime Timestamp { get; } = DateTime.Now;
        public LogLevel Level { get; set; }
        public string Subject { get; set; }
        public string Details { get; set; }
        public string OutputPath { get; set; }

        public string DateDisplay => Timestamp.ToString("dd-MM-yyyy");
        public string TimeDisplay => Timestamp.ToString("HH:mm:ss");
        public string LevelDisplay => Level.ToString();
    }
}
