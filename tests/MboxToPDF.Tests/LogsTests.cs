/*
 * Adds one entry of each level to LogsViewModel and checks its counts, newest-first order, level
 * filters, export file, clearing, and when its commands are enabled.
 */
using System.IO;
using System.Linq;
using MboxToPDF.Models;
using MboxToPDF.ViewModels;
using Xunit;

namespace MboxToPDF.Tests
{
    /// <summary>The log's filter, counts, export and clear.</summary>
    public class LogsTests
    {
        [Fact]
        public void Logs_filter_count_export_and_clear()
        {
            var logs = new LogsViewModel();
            Assert.False(logs.ExportLogsCommand.CanExecute(null));
            logs.AddSuccess("First", "/out/first.pdf");
            logs.AddFailure("Second", "render failed");
            logs.AddInfo("Batch done");

            // The info entry counts toward the total but neither as a success nor as a failure.
            Assert.Equal(3, logs.TotalCount);
            Assert.Equal(1, logs.SuccessCount);
            Assert.Equal(1, logs.FailedCount);
            Assert.Equal(new[] { "Batch done", "Second", "First" }, logs.FilteredEntries.Select(e => e.Subject));

            logs.ShowFailedCommand.Execute(null);
            Assert.True(logs.IsFilterFailed);
            Assert.Equal("Second", Assert.Single(logs.FilteredEntries).Subject);

            logs.ShowSuccessCommand.Execute(null);
            Assert.Equal("/out/first.pdf", Assert.Single(logs.FilteredEntries).OutputPath);

            // The export runs with the success filter on, yet the file holds the failed entry too,
            // so the whole log is written; the export is then logged as an Info entry whose
            // OutputPath is the file.
            logs.ExportLogsCommand.Execute(null);
            logs.ShowAllCommand.Execute(null);
            var entry = logs.FilteredEntries.First();
            Assert.Equal("Log exported", entry.Subject);
            Assert.Equal(LogLevel.Info, entry.Level);
            var lines = File.ReadAllLines(entry.OutputPath);
            Assert.Contains(lines, l => l.EndsWith("[Failed] Second"));
            Assert.Contains("  → render failed", lines);
            Assert.Contains("  → Saved to: /out/first.pdf", lines);

            logs.ClearLogsCommand.Execute(null);
            Assert.Equal(0, logs.TotalCount);
            Assert.Empty(logs.FilteredEntries);
            Assert.False(logs.ClearLogsCommand.CanExecute(null));
        }
    }
}
