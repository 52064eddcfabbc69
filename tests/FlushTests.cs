/*
 * Checks when the service moves database records into a volume's archive. This happens at start
 * for records already in the database, never when the archive file can't be created, and while the
 * service runs once more than 2000 paths are waiting. Each test lists its volume before Start so
 * that the service picks it up.
 */
using System;
using System.IO;
using System.Linq;
using FSEventsLibrary.Library;
using Xunit;
using static FSEventsApp.Tests.VolumeEventDatabaseTests;

namespace FSEventsApp.Tests
{
    public class FlushTests
    {
        private const uint CREATED = (uint)EventRecordFlags.Created;

        [Fact]
        public void RecordsLeftInTheDatabaseLandInTheArchiveAtStart()
        {
            var volume = new TestVolume();
            // The 0x10 record shows that flags other than the named ones pass through unchanged.
            volume.AddEvents(Message(@"Docs\a.txt", 5, CREATED), Message("b.txt", 6, 0x10));
            TestVolume.List(volume);

            using (var host = new ServiceHost())
            {
                host.Start();

                // Tuples are (path, event id, flags, node id). The ids 1 and 2 come from Flush's
                // ++eventID counting up from a maximum of 0.
                Assert.Equal(new[] { Tuple.Create("Docs/a.txt", 1UL, CREATED, 5UL), Tuple.Create("b.txt", 2UL, 0x10u, 6UL) },
                    volume.ArchiveRecords());
                Assert.Empty(volume.Events());
            }
        }

        [Fact]
        public void AFailedFlushLeavesTheRecordsInTheDatabase()
        {
            var volume = new TestVolume();
            volume.AddEvents(Message("a.txt", 5, CREATED), Message("b.txt", 6, CREATED));
            // The file that this flush would write stands there as a folder.
            Directory.CreateDirectory(Path.Combine(volume.Archive, "0000000000000002"));
            TestVolume.List(volume);

            using (var host = new ServiceHost())
            {
                host.Start();

                Assert.True(host.HasTraced("Error while flushing"));
                Assert.Equal(2, volume.Events().Count);
            }
        }

        [Fact]
        public void MoreThan2000PathsAreFlushedWhileItRuns()
        {
            var volume = new TestVolume();
            TestVolume.List(volume);

            using (var host = new ServiceHost())
            {
                host.Start();
                // 2001 is one past 2000, so a flush happens without any stop. WaitFor polls until
                // a single archive file holds all of them and the database is empty.
                TestVolume.Send(Enumerable.Range(0, 2001).Select(i => volume.Line(@"bulk\f" + i, (ulong)i, CREATED)));

                TestVolume.WaitFor(() => Directory.GetFiles(volume.Archive).Length == 1 && volume.Events().Count == 0);
                Assert.Equal(2001, volume.ArchiveRecords().Count);
            }
        }
    }
}
