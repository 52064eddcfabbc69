/*
 * Buffers filter messages for one mounted volume and writes them into that volume's event archive.
 * ProcessMessage only enqueues. A consumer task started by the constructor moves queued messages
 * into a VolumeEventDatabase, and once that holds more than MAX_EVENT_RECORDS events they are
 * copied into the EventArchive and flushed. dbLock orders the consumer against FlushMessagesToDisk
 * calls from other threads. Messages are accepted only while IsListeningForMessages is set, which
 * requires both the archive and the database to exist.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq;

using StorageInfo;
using FSEventsLibrary;
using FSEventsLibrary.Library;

using FSEventsApp.Library.Database;
using FSEventsApp.Library.Native;
using System.Management;

namespace FSEventsApp.Library
{
	public class VolumeWatcher : IDisposable
	{
		private VolumeEventDatabase db;
		private EventArchive fsevents;

		private bool disposedValue;

		public String DeviceName;
		public String DevicePath;
		public String GuidName;

		public String RootDirectory;
		public IntPtr FileSystemHandle;

		private bool _isListeningForMessages = false;

		public bool IsListeningForMessages
		{
			get => _isListeningForMessages;
			set
			{
				// Setting true has no effect unless both the archive and the database exist, so a
				// watcher without them can never start listening.
				if (value && fsevents != null && db != null)
				{
					_isListeningForMessages = true;
				}
				else
				{
					_isListeningForMessages = false;
				}
			}
		}

		private object dbLock = new object();
		private static int MAX_EVENT_RECORDS = 2000;

		private BlockingCollection<FilterDriverMessage> messageQueue = new BlockingCollection<FilterDriverMessage>();
		private Task consumer;


		public VolumeWatcher(IVolumeInfo volumeInfo)
		{
			GuidName = volumeInfo.Name;
			DeviceName = VolumeFunctions.GetDeviceName(volumeInfo);
			DevicePath = volumeInfo.Path;

			// Only the first mount point is used; Service constructs a watcher only when
			// MountPoints is non-empty.
			RootDirectory = volumeInfo.MountPoints[0];

			Trace.TraceInformation("(" + DeviceName + ") - Volume Mounted");

			// If Load returns null, no database or consumer is created and the watcher stays
			// inert.
			fsevents = FSEvents.Load(RootDirectory, true);
			if (fsevents != null)
			{
				String volumeGuidString = VolumeFunctions.ExtractGuidFromString(volumeInfo.Name);
				Guid volumeGuid = Guid.Empty;

				// If the name holds no parsable GUID, db stays null and listening stays off,
				// although the consumer task still starts.
				if (Guid.TryParse(volumeGuidString, out volumeGuid))
				{
					db = new VolumeEventDatabase(volumeGuid);
					// Events already stored in the database are moved into the archive before any
					// new message is accepted.
					if (db.Count > 0)
					{
						FlushMessagesToDisk();
					}

					IsListeningForMessages = true;
				}

				consumer = Task.Run(ProcessQueue);
			}
		}


		public void ProcessMessage(FilterDriverMessage msg)
		{
			if (IsListeningForMessages)
			{
				if (fsevents == null || db == null)
				{
					IsListeningForMessages = false;
					return;
				}

				Trace.TraceInformation("(" + GuidName + ") - Message Received, " + msg.PathRelative);

				try
				{
					messageQueue.Add(msg);
				}
				catch (Exception ex)
				{
					Trace.TraceInformation("(" + GuidName + ") - Error while processing event " + ex.ToString());
				}
			}
		}


		private void ProcessQueue()
		{
			// Blocks until a message arrives, and the loop ends only after CompleteAdding once the
			// queue is empty.
			foreach (FilterDriverMessage message in messageQueue.GetConsumingEnumerable())
			{
				if (db != null)
				{
					lock (dbLock)
					{
						db.AddEvent(message);

						// E.g. with 2000 stored, the next event makes Count 2001, which exceeds
						// 2000 and flushes while the lock is still held.
						if (db.Count > MAX_EVENT_RECORDS)
						{
							PerformFlush();
						}
					}
				}
			}
		}


		public void FlushMessagesToDisk()
		{
			if (db != null)
			{
				lock (dbLock)
				{
					PerformFlush();
				}
			}
		}


		/// <summary>
		/// Callers must hold dbLock.
		/// </summary>
		private void PerformFlush()
		{
			if (fsevents != null)
			{
				if (db != null && db.Count > 0)
				{
					Trace.TraceInformation("(" + GuidName + ") - Flushing " + db.Count + " messages");

					foreach (Database.Model.VolumeEvent evt in db.GetEvents())
					{
						fsevents.AddEvent(evt.Path, evt.NodeID, evt.Flags);
					}

					try
					{
						// The database is cleared only after a successful flush. On failure the
						// archive's pending events are discarded while the database keeps them, so
						// a later flush writes them again.
						fsevents.Flush();
						db.ClearEvents();
					}
					catch (Exception ex)
					{
						Trace.TraceInformation("(" + GuidName + ") - Error while flushing " + ex.ToString());
						fsevents.DiscardEvents();
					}
				}
				else
				{
					Trace.TraceInformation("(" + GuidName + ") - Tried to flush, but there were no messages in db");
				}
			}
		}


		protected virtual void Dispose(bool disposing)
		{
			// Calls after the first do nothing.
			if (this.disposedValue) return;
			
			if (disposing)
			{
				// Listening is turned off first so ProcessMessage stops adding before the queue is
				// completed. An Add after completion throws and is caught there. The consumer then
				// moves what is queued into the database before the queue and the database go;
				// WaitAny does not throw if it failed.
				IsListeningForMessages = false;
				messageQueue.CompleteAdding();
				if (consumer != null)
				{
					Task.WaitAny(consumer);
				}
				messageQueue.Dispose();
				db?.Dispose();
			}

			Trace.TraceInformation("(" + GuidName + ") - Volume Dismounted");
			
			this.disposedValue = true;
		}


		public void Dispose()
		{
			Dispose(disposing: true);

			// This object will be cleaned up by the Dispose method.
			// Therefore, you should call GC.SupressFinalize to
			// take this object off the finalization queue
			// and prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// Returns the "\\.\"-prefixed path of the first volume whose drive letter equals the
		/// argument, or an empty string. An empty argument matches the first volume with no drive
		/// letter.
		/// </summary>
		private String GetVolumePathFromDriveLetter(String driveLetterToFind)
		{
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_Volume");

			foreach (ManagementObject volume in searcher.Get())
			{
				String foundVolumePath = volume["DeviceID"].ToString();

				String foundDriveLetter = string.Empty;
				object foundDriveLetterObject = volume["DriveLetter"];
				if (foundDriveLetterObject != null)
				{
					foundDriveLetter = foundDriveLetterObject.ToString();
				}

				if (foundDriveLetter == driveLetterToFind)
				{
					if (foundVolumePath.StartsWith(@"\\?\"))
					{
						foundVolumePath = @"\\.\" + foundVolumePath.Substring(@"\\?\".Length).TrimEnd('\\');
					}

					return foundVolumePath;
				}
			}

			return String.Empty;
		}
	}
}
