/*
 * Keeps one LiteDB file per volume, named after the volume GUID, holding at most one record per
 * relative path. AddEvent merges each filter driver message into that path's record by ORing in
 * its flags, or deletes the record when a path first recorded as created is now removed. Count,
 * GetEvents and ClearEvents read or empty the collection. Dispose closes the database, and the
 * instance should not be used afterwards.
 */
using FSEventsApp.Library.Database.Model;
using FSEventsLibrary.Library;
using LiteDB;
using System;
using System.Collections.Generic;
using System.IO;

namespace FSEventsApp.Library.Database
{
    public class VolumeEventDatabase : IDisposable
    {
        /// <summary>
        /// The path ends with a separator, so Path.GetDirectoryName in the constructor returns this
        /// volumes folder itself.
        /// </summary>
        private static string SHARED_PATH = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"IXDEFEN\FSEvents\Volumes\");

        private static string COLLECTION_NAME = "events";

        private bool disposedValue;

        private LiteDatabase db;
        private ILiteCollection<VolumeEvent> events;
        private string path = string.Empty;

        public Guid VolumeID { get; set; } = Guid.Empty;

        public VolumeEventDatabase(Guid volumeID)
        {
            VolumeID = volumeID;
            // For example, a volume GUID becomes "<guid>.dat" inside SHARED_PATH, so each volume
            // gets its own database file.
            path = Path.Combine(SHARED_PATH, volumeID.ToString() + ".dat");

            var dir = Path.GetDirectoryName(path);

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Shared mode closes the file after each operation. Under Mono a direct connection keeps
            // the last page of each commit in its FileStream buffer, and a checkpoint that reads the
            // log then fails, which ended ProcessQueue after a few hundred events.
            db = new LiteDatabase(new ConnectionString { Filename = path, Connection = ConnectionType.Shared });
            events = db.GetCollection<VolumeEvent>(COLLECTION_NAME);

            // Index document using a document property
            events.EnsureIndex(x => x.Path);
        }

        public void AddEvent(FilterDriverMessage msg)
        {
            if (db != null)
            {
                // A new record is inserted only when this lookup finds nothing, which keeps one
                // record per path.
                var evt = events.FindOne(x => x.Path == msg.PathRelative);
                if (evt != null)
                {
                    var flags = (EventRecordFlags)msg.EventFlags;
                    // Take a record with Created and a message with Modified|Removed: the record
                    // is deleted. Take a record with only Modified and a message with Removed: the
                    // flags become Modified|Removed and the record is updated.
                    if (evt.Flags.HasFlag(EventRecordFlags.Created) && flags.HasFlag(EventRecordFlags.Removed))
                    {
                        // event cancelled out
                        events.DeleteMany(x => x.Path == evt.Path);
                    }
                    else
                    {
                        // Only the flags are merged, so NodeID keeps the value stored at first
                        // insert.
                        evt.Flags |= flags;
                        events.Update(evt);
                    }
                }
                else
                {
                    evt = new VolumeEvent
                    {
                        Path = msg.PathRelative,
                        NodeID = msg.ID,
                        Flags = (EventRecordFlags)msg.EventFlags
                    };

                    events.Insert(evt);
                }
            }
        }


        public int Count
        {
            get
            {
                if (db != null)
                {
                    // Count() runs against the stored collection on every read of the property.
                    return events.Count();
                }

                return 0;
            }
        }

        public IEnumerable<VolumeEvent> GetEvents()
        {
            if (db != null)
            {
                return events.FindAll();
            }

            // A null database yields an empty list rather than null, so callers can enumerate
            // without a check.
            return new List<VolumeEvent>();
        }

        public void ClearEvents()
        {
            if (db != null)
            {
                events.DeleteAll();
            }
        }

        /// <summary>
        /// disposedValue makes repeated calls no-ops. The class declares no finalizer, so only the
        /// disposing path closes the database.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    db.Dispose();
                }

                disposedValue = true;
            }
        }
        

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
