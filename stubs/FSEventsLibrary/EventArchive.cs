// Stand-in for the FSEvents archive library (see README.md): writes records into .fseventsd as
// fseventsd lays out its files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

using FSEventsLibrary.Library;

namespace FSEventsLibrary
{
	public class EventArchive
	{
		private static byte[] PAGE_MAGIC = Encoding.ASCII.GetBytes("2SLD");

		private String directory;
		private List<Tuple<String, UInt64, EventRecordFlags>> stagedEvents = new List<Tuple<String, UInt64, EventRecordFlags>>();


		internal EventArchive(String directory)
		{
			this.directory = directory;
		}


		public void AddEvent(String path, UInt64 nodeID, EventRecordFlags flags)
		{
			stagedEvents.Add(Tuple.Create(path, nodeID, flags));
		}


		public void DiscardEvents()
		{
			stagedEvents.Clear();
		}


		/// <summary>
		/// Writes the staged records as one gzip-compressed page into a new file named by the last
		/// event id in 16 hex digits. Event ids go on after the highest file name already there.
		/// Throws when the file can't be written; the records then stay staged.
		/// </summary>
		public void Flush()
		{
			if (stagedEvents.Count == 0)
			{
				return;
			}

			UInt64 eventID = Directory.GetFiles(directory)
				.Select(Path.GetFileName)
				.Select(name => name.Length == 16 && UInt64.TryParse(name, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out UInt64 id) ? id : 0)
				.DefaultIfEmpty(0UL)
				.Max();

			using (MemoryStream page = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(page, Encoding.UTF8, true))
				{
					writer.Write(PAGE_MAGIC);
					writer.Write(0U);
					writer.Write(0U);

					foreach (var evt in stagedEvents)
					{
						UInt32 flags = (UInt32)evt.Item3;

						writer.Write(Encoding.UTF8.GetBytes(evt.Item1.Replace('\\', '/')));
						writer.Write((byte)0);
						writer.Write(++eventID);
						writer.Write(new byte[] { (byte)(flags >> 24), (byte)(flags >> 16), (byte)(flags >> 8), (byte)flags });
						writer.Write(evt.Item2);
					}

					writer.Seek(8, SeekOrigin.Begin);
					writer.Write((UInt32)page.Length);
				}

				String fileName = Path.Combine(directory, eventID.ToString("x16"));
				using (FileStream file = new FileStream(fileName, FileMode.CreateNew))
				using (GZipStream gzip = new GZipStream(file, CompressionMode.Compress))
				{
					page.WriteTo(gzip);
				}
			}

			stagedEvents.Clear();
		}
	}
}
