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

        [Fact]
        public void StartTakesTheListedMacVolumeAndIgnoresAnNtfsOne()
        {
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
                TestVolume.Send(new[]
                {
                    volume.Line(@".fseventsd\0000000000000001", 2, CREATED),
                    unknown.Line("elsewhere.txt", 3, CREATED),
                    volume.Line(@"Docs\new.txt", 42, CREATED)
                });

                TestVolume.WaitFor(() => volume.Events().Count > 0);
                // Messages are handed on through the thread pool in no set order: give the
                // others time to arrive where they must not.
                Thread.Sleep(500);
                var evt = Assert.Single(volume.Events());
                Assert.Equal(@"Docs\new.txt", evt.Path);
                Assert.Equal(42UL, evt.NodeID);
                Assert.Equal(EventRecordFlags.Created, evt.Flags);
            }
        }

        [Fact]
        public void FilterDriverMessageSplitsAnNtPath()
        {
            var msg = new FilterDriverMessage(@"\Device\HarddiskVolume3\Docs\a.txt:s", 7, 1);

            Assert.Equal(@"\Device\HarddiskVolume3", msg.DeviceName);
            Assert.Equal("docs", msg.RootDirectory);
            Assert.Equal("a.txt", msg.FileName);
            Assert.Equal(@"Docs\a.txt", msg.PathRelative);
            Assert.Equal("s", msg.FinalPart);
        }
    }
}
