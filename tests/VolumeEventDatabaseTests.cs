/*
 * Checks how VolumeEventDatabase merges driver messages into one record per path. Also supplies
 * Message, which the other test classes use to build a FilterDriverMessage for a relative path on
 * a fixed device name. Each test opens its own database under a new Guid.
 */
using System;
using System.Linq;
using FSEventsApp.Library;
using FSEventsApp.Library.Database;
using FSEventsLibrary.Library;
using Xunit;

namespace FSEventsApp.Tests
{
    public class VolumeEventDatabaseTests
    {
        private const ulong CREATED = (ulong)EventRecordFlags.Created;
        private const ulong REMOVED = (ulong)EventRecordFlags.Removed;
        /// <summary>
        /// This flag matches neither named EventRecordFlags value, which shows that the database
        /// keeps unnamed bits.
        /// </summary>
        private const ulong MODIFIED = 0x00001000;

        internal static FilterDriverMessage Message(string relativePath, ulong nodeID, ulong flags)
        {
            return new FilterDriverMessage(@"\Device\Volume{test}\" + relativePath, nodeID, flags);
        }

        [Fact]
        public void FlagsAccumulateInOneRecordAPath()
        {
            using (var db = new VolumeEventDatabase(Guid.NewGuid()))
            {
                // a.txt gets MODIFIED and then CREATED. The result is one record with both flags,
                // keeping the node id of the first message (1), not the later 3.
                db.AddEvent(Message("a.txt", 1, MODIFIED));
                db.AddEvent(Message("b.txt", 2, MODIFIED));
                db.AddEvent(Message("a.txt", 3, CREATED));

                Assert.Equal(2, db.Count);
                var a = db.GetEvents().Single(e => e.Path == "a.txt");
                Assert.Equal((EventRecordFlags)(MODIFIED | CREATED), a.Flags);
                Assert.Equal(1UL, a.NodeID);
            }
        }

        [Fact]
        public void CreatedThenRemovedDropsTheRecord()
        {
            using (var db = new VolumeEventDatabase(Guid.NewGuid()))
            {
                // On new.txt, CREATED then MODIFIED then REMOVED must leave no record at all.
                db.AddEvent(Message("new.txt", 1, CREATED));
                db.AddEvent(Message("new.txt", 1, MODIFIED));
                db.AddEvent(Message("new.txt", 1, REMOVED));
                // Removing a path that was not created here is kept.
                db.AddEvent(Message("old.txt", 2, MODIFIED));
                db.AddEvent(Message("old.txt", 2, REMOVED));

                var evt = Assert.Single(db.GetEvents());
                Assert.Equal("old.txt", evt.Path);
                Assert.Equal((EventRecordFlags)(MODIFIED | REMOVED), evt.Flags);
            }
        }
    }
}
