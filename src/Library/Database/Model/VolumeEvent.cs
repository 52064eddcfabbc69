using FSEventsLibrary.Library;
using LiteDB;

namespace FSEventsApp.Library.Database.Model
{
    public class VolumeEvent
    {
        /// <summary>
        /// Because this is an int id left at 0, LiteDB assigns the next number on Insert.
        /// </summary>
        [BsonId]
        public int VolumeEventID { get; set; }
        /// <summary>
        /// The relative path within the volume of the event
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// The native file id (NTFS MFT|ReFS) of the event
        /// </summary>
        public ulong NodeID { get; set; }
        /// <summary>
        /// The <see cref="EventRecordFlags"/> that happened for this <see cref="Path"/>
        /// </summary>
        public EventRecordFlags Flags { get; set; }
    }
}
