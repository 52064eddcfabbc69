using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using FSEventsApp.Library.Database;
using FSEventsApp.Library.Database.Model;
using StorageInfo;
using Xunit;

// Every service connects to the one driver port, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FSEventsApp.Tests
{
    /// <summary>
    /// A volume at a new folder: listed for the StorageInfo stand-in, addressed by the driver
    /// port's lines, and read back from its database and archive.
    /// </summary>
    internal sealed class TestVolume : IVolumeInfo
    {
        public const string PORT = "/tmp/MacDriveFSEventsCommunicationPort";

        public Guid Guid { get; } = Guid.NewGuid();
        public string Name => @"\\?\Volume{" + Guid + @"}\";
        public string Path => @"\\.\Volume{" + Guid + "}";
        public string[] MountPoints => new[] { Root };
        public string FileSystemName { get; }
        public string Root { get; }
        /// <summary>
        /// FSEvents.Load opens this same folder: the root plus .fseventsd.
        /// </summary>
        public string Archive => System.IO.Path.Combine(Root, ".fseventsd");

        public TestVolume(string fileSystemName = "HFS+")
        {
            FileSystemName = fileSystemName;
            Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fsevents-test-" + Guid) + "/";
            Directory.CreateDirectory(Root);
        }

        /// <summary>Lists the volumes in the file that the StorageInfo stand-in reads.</summary>
        public static void List(params TestVolume[] volumes)
        {
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fsevents-test-volumes-" + Guid.NewGuid());
            File.WriteAllLines(file, volumes.Select(v => v.Name + "\t" + v.FileSystemName + "\t" + v.Root));
            Environment.SetEnvironmentVariable("STORAGEINFO_VOLUMES", file);
        }

        /// <summary>A driver line for a path below the volume's root.</summary>
        public string Line(string relativePath, ulong nodeID, uint flags)
        {
            // For example, Line("a/b", 5, 0x01000000) gives "\Device\Volume{g}\a/b", a tab, "5", a
            // tab and "0x1000000": node id in decimal, flags in hex.
            return @"\Device\Volume{" + Guid + @"}\" + relativePath + "\t" + nodeID + "\t0x" + flags.ToString("x");
        }

        public static void Send(IEnumerable<string> lines)
        {
            // Every line gets its own newline, and the whole batch goes out in one Write.
            // FileMode.Open means the port must already exist.
            byte[] text = Encoding.UTF8.GetBytes(string.Concat(lines.Select(line => line + "\n")));
            using (FileStream port = new FileStream(PORT, FileMode.Open, FileAccess.Write))
            {
                port.Write(text, 0, text.Length);
            }
        }

        public List<VolumeEvent> Events()
        {
            using (VolumeEventDatabase db = new VolumeEventDatabase(Guid))
            {
                // ToList runs while the database is still open, before the using block disposes
                // it.
                return db.GetEvents().ToList();
            }
        }

        public void AddEvents(params FSEventsApp.Library.FilterDriverMessage[] messages)
        {
            using (VolumeEventDatabase db = new VolumeEventDatabase(Guid))
            {
                foreach (var msg in messages)
                {
                    db.AddEvent(msg);
                }
            }
        }

        /// <summary>The records of every archive file, in file name order: path, event id, flags, node id.</summary>
        public List<Tuple<string, ulong, uint, ulong>> ArchiveRecords()
        {
            var records = new List<Tuple<string, ulong, uint, ulong>>();
            // File names are zero-padded 16-digit hex of the last event id, so name order follows
            // id order.
            foreach (string file in Directory.GetFiles(Archive).OrderBy(f => f))
            {
                using (var gzip = new GZipStream(File.OpenRead(file), CompressionMode.Decompress))
                using (var page = new MemoryStream())
                {
                    gzip.CopyTo(page);
                    var reader = new BinaryReader(page);
                    // CopyTo leaves the position at the end, so it goes back to the start before
                    // reading.
                    page.Position = 0;
                    Assert.Equal("2SLD", Encoding.ASCII.GetString(reader.ReadBytes(4)));
                    Assert.Equal(0u, reader.ReadUInt32());
                    // Flush patches this word at offset 8 with the whole uncompressed page length,
                    // header included.
                    Assert.Equal((uint)page.Length, reader.ReadUInt32());
                    while (page.Position < page.Length)
                    {
                        var path = new List<byte>();
                        // Each path runs up to its NUL terminator.
                        for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte())
                        {
                            path.Add(b);
                        }
                        ulong id = reader.ReadUInt64();
                        byte[] flags = reader.ReadBytes(4);
                        // Flags are big-endian: Created, 0x01000000, is stored as bytes 01 00 00
                        // 00.
                        records.Add(Tuple.Create(Encoding.UTF8.GetString(path.ToArray()), id,
                            (uint)(flags[0] << 24 | flags[1] << 16 | flags[2] << 8 | flags[3]), reader.ReadUInt64()));
                    }
                }
            }
            return records;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 300 times, 100 ms apart, about 30 seconds; the final assert checks once
            // more, so a late success still passes.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }


    /// <summary>
    /// Drives a Service as mono-service does, and keeps what it traces. Disposing stops a service
    /// that is still running, so no reader of the port is left behind.
    /// </summary>
    internal sealed class ServiceHost : IDisposable
    {
        public readonly Service Service = new Service();
        private readonly TraceLog log = new TraceLog();

        public ServiceHost()
        {
            Trace.Listeners.Add(log);
        }

        /// <summary>Gives the service the handle that the service control manager would.</summary>
        public ServiceHost WithServiceHandle()
        {
            // Mono's ServiceBase keeps ServiceHandle in this field; mono-service leaves it zero.
            typeof(ServiceBase).GetField("service_handle", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Service, new IntPtr(1));
            return this;
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// The service counts as running while its private driver field is set.
        /// </summary>
        public bool Running => Field<object>(Service, "driver") != null;

        public void Start()
        {
            // The empty string array is wrapped in object[] so that Invoke passes it as OnStart's
            // single argument.
            Call("OnStart", new object[] { new string[0] });
        }

        public void Stop()
        {
            Call("OnStop");
        }

        public bool HasTraced(string text)
        {
            // Service threads may trace while a test reads, so reads take the same lock as
            // WriteLine.
            lock (log.Lines)
            {
                return log.Lines.Any(line => line.Contains(text));
            }
        }

        public void Dispose()
        {
            // Stops only a running service, so a test that already stopped it is not stopped
            // twice.
            if (Running)
            {
                Stop();
            }
            Trace.Listeners.Remove(log);
        }

        private void Call(string name, params object[] args)
        {
            typeof(ServiceBase).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Service, args);
        }

        private sealed class TraceLog : TraceListener
        {
            public readonly List<string> Lines = new List<string>();

            /// <summary>
            /// Only whole lines from WriteLine are kept.
            /// </summary>
            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                lock (Lines)
                {
                    Lines.Add(message);
                }
            }
        }
    }
}
