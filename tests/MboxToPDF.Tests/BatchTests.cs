/*
 * Checks batch body loading, which fills only the messages handed to it, and the checkpoint store,
 * which records success or failure per message index so an unfinished batch can be found, resumed,
 * completed and deleted.
 */
using System.IO;
using System.Linq;
using MboxToPDF.Services;
using System.Threading.Tasks;
using Xunit;

namespace MboxToPDF.Tests
{
    /// <summary>The batch loads the marked bodies in one pass and records its progress to resume.</summary>
    public class BatchTests
    {
        [Fact]
        public async Task LoadBodyBatchAsync_loads_only_the_given_messages()
        {
            var path = TestArchive.WriteMixed();
            var emails = TestArchive.Parse(path).Emails;

            // Only the first and third messages are passed, so the second stays header-only, while
            // the third gains its three attachments and RawHeaders stays empty.
            await new MboxParserService().LoadBodyBatchAsync(path, new[] { emails[0], emails[2] });

            Assert.True(emails[0].IsBodyLoaded);
            Assert.False(emails[1].IsBodyLoaded);
            Assert.Equal(3, emails[2].Attachments.Count);
            Assert.Empty(emails[2].RawHeaders);
        }

        [Fact]
        public void Checkpoint_round_trip_survives_windows_paths_and_resumes_until_complete()
        {
            var service = new ConversionCheckpointService();
            var emails = TestArchive.Parse(TestArchive.WriteMixed()).Emails;
            // Quotes, backslashes and a space in the archive path check that the checkpoint
            // returns the path unchanged.
            const string mbox = @"C:\Mail\""Old"" Inbox.mbox";

            var id = service.Begin(mbox, @"D:\Out\Old Inbox", "Sender + Subject", emails);
            // A second Begin for the same archive gets its own id, and deleting it leaves the
            // first as the only checkpoint FindIncomplete can return.
            var other = service.Begin(mbox, "x", "y", emails);
            Assert.NotEqual(id, other);
            service.Delete(other);
            service.MarkFailed(id, 1, "render: failed");
            service.MarkSuccess(id, 0, @"D:\Out\Old Inbox\inbox\a.pdf");
            // Index 2 fails and then succeeds, so it ends in Succeeded, and Failed keeps only
            // index 1.
            service.MarkFailed(id, 2, "boom");
            service.MarkSuccess(id, 2, @"D:\Out\b.pdf");

            var found = service.FindIncomplete();
            Assert.Equal(id, found.Id);
            Assert.Equal(mbox, found.MboxFilePath);
            Assert.Equal(@"D:\Out\Old Inbox", found.OutputFolder);
            Assert.Equal("Sender + Subject", found.NamingFormat);
            Assert.Equal(3, found.TotalEmails);
            Assert.Equal(@"D:\Out\Old Inbox\inbox\a.pdf", found.Succeeded[0]);
            Assert.Equal(new[] { 0, 2 }, found.Succeeded.Keys.OrderBy(k => k));
            Assert.Equal("render: failed", found.Failed.Single().Value);

            service.Complete(id);
            Assert.Null(service.FindIncomplete());
            Assert.Equal(Models.CheckpointStatus.Completed, service.Load(id).Status);

            service.Delete(id);
            Assert.Null(service.Load(id));
        }
    }
}
