/*
 * Runs the service end to end through ServiceHost and TestVolume. The tests check which listed
 * volumes it takes, how driver messages reach each volume's database and in what order handlers
 * see them, and how FilterDriverMessage splits an NT path. Volumes are listed before Start because
 * StorageInfoService reads its list only once, in Start.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FSEventsApp.Library;
using FSEventsLibrary.Library;
using Xunit;

namespace FSEventsApp.Tests
{
    public class ServiceTests
    {
        private const uint CREATED = (uint)EventRecordFlags.Created;
        private const uint REMOVED = (uint)EventRecordFlags.Removed;

        [Fact]
        public void StartTakesTheListedMacVolumeAndIgnoresAnNtfsOne()
        {
            // Only the HFS+ volume may be mounted. The NTFS volume is never traced and gets no
            // archive folder.
            var hfs = new TestVolume("HFS+");
            var ntfs = new TestVolume("NTFS");
            TestVolume.List(hfs, ntfs);

            using (var host = new ServiceHost())
            {
                host.Start();
                Assert.True(host.HasTraced("Service Started"));
                Assert.True(host.HasTraced(hfs.Guid + "}) - Volume Mounted"));
                Assert.False(host.HasTraced(ntfs.Guid.ToString()));
                Assert.True(Directory.Exists(hfs.Archive));
                Assert.False(Directory.Exists(ntfs.Archive));

                host.Stop();
                Assert.True(host.HasTraced("Service Stopped"));
            }
        }

        [Fact]
        public void DriverMessagesReachTheirVolumesDatabase()
        {
            var volume = new TestVolume();
            var unknown = new TestVolume();
            TestVolume.List(volume);

            using (var host = new ServiceHost())
            {
                host.Start();
                // Handling a create takes longer than the remove after it; the remove must wait,
                // however many workers the thread pool has, as on a machine with more cores.
                ThreadPool.SetMinThreads(8, 8);
                var handled = new List<string>();
                ServiceHost.Field<FilterDriver>(host.Service, "driver").OnFilterDriverMessageReceived += msg =>
                {
                    // Creates sleep 10 ms, so if handlers ran in parallel, the remove that follows
                    // on the same path would finish first and the order check below would fail.
                    Thread.Sleep(msg.EventFlags == CREATED ? 10 : 0);
                    lock (handled)
                    {
                        handled.Add(msg.PathAbsolute);
                    }
                };
                // The lines cover a path inside .fseventsd, a path on an unlisted volume, 50
                // create/remove pairs and two ordinary files. Only the last two may remain in the
                // database.
                var lines = new[]
                {
                    volume.Line(@".fseventsd\0000000000000001", 2, CREATED),
                    unknown.Line("elsewhere.txt", 3, CREATED)
                }
                // A path created and then removed is dropped only when the two are handled in order.
                .Concat(Enumerable.Range(0, 50).SelectMany(i => new[] { volume.Line(@"tmp\" + i, 4, CREATED), volume.Line(@"tmp\" + i, 4, REMOVED) }))
                .Concat(new[] { volume.Line(@"Docs\new.txt", 42, CREATED), volume.Line(@"Docs\😀.txt", 43, CREATED) }).ToList();
                TestVolume.Send(lines);

                TestVolume.WaitFor(() => { lock (handled) { return handled.Count == lines.Count; } });
                // Every message, the ignored ones included, must reach the handler in send order.
                // The first tab-separated field of each line is compared with PathAbsolute.
                Assert.Equal(lines.Select(line => line.Split('\t')[0]), handled);
                // The emoji path is sent last, so waiting for it waits for everything before it.
                // It also shows that a path outside the Basic Multilingual Plane survives the
                // trip.
                TestVolume.WaitFor(() => volume.Events().Any(e => e.Path == @"Docs\😀.txt"));
                Assert.Equal(new[] { @"Docs\new.txt", @"Docs\😀.txt" }, volume.Events().Select(e => e.Path));
                var evt = volume.Events()[0];
                Assert.Equal(42UL, evt.NodeID);
                Assert.Equal(EventRecordFlags.Created, evt.Flags);
            }
        }

        [Fact]
        public void FilterDriverMessageSplitsAnNtPath()
        {
            // The stream name after the colon goes to FinalPart, and RootDirectory is the first
            // folder in lower case. PathRelative keeps the original case and drops both the device
            // and the stream.
            var msg = new FilterDriverMessage(@"\Device\HarddiskVolume3\Docs\a.txt:s", 7, 1);

            Assert.Equal(@"\Device\HarddiskVolume3", msg.DeviceName);
            Assert.Equal("docs", msg.RootDirectory);
            Assert.Equal("a.txt", msg.FileName);
            Assert.Equal(@"Docs\a.txt", msg.PathRelative);
            Assert.Equal("s", msg.FinalPart);
        }
    }
}
