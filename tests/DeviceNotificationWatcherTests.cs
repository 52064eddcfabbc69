/*
 * Drives the device-notification watcher the way the service control manager would: the non-public
 * control handler is pulled out with reflection and called with hand-built control codes and
 * DEV_BROADCAST_HANDLE blocks. Control is the shared entry point, used here and by
 * ServiceControlTests. Watch subscribes to the watcher's four events and logs each one into a
 * list, so a test can assert the exact sequence raised. ServiceControlTests go through a full
 * ServiceHost, so their assertions also cover what the service does in response: flushing records
 * into the volume's archive, pausing and resuming a volume, and taking it out of the service's
 * volume table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using FSEventsApp.Library;
using FSEventsLibrary.Library;
using Xunit;
using static FSEventsApp.Library.Native.Notifications;

namespace FSEventsApp.Tests
{
    public class DeviceNotificationWatcherTests
    {
        /// <summary>
        /// These three event type codes are cast to int because Control's eventType parameter takes
        /// an int. They are the removal stages a volume can go through.
        /// </summary>
        private const int QUERY_REMOVE = (int)DBTDEVICE.DBT_DEVICEQUERYREMOVE;
        private const int QUERY_REMOVE_FAILED = (int)DBTDEVICE.DBT_DEVICEQUERYREMOVEFAILED;
        private const int REMOVE_COMPLETE = (int)DBTDEVICE.DBT_DEVICEREMOVECOMPLETE;

        /// <summary>
        /// Calls the handler that the watcher registered with RegisterServiceCtrlHandlerEx, as the
        /// service control manager would: device events carry a DEV_BROADCAST_HANDLE laid out as
        /// Windows lays it out on 64 bits, naming the registration's notification handle.
        /// </summary>
        internal static int Control(DeviceNotificationWatcher watcher, int control, int eventType = 0, IntPtr handle = default(IntPtr),
            DBTDEVTYP deviceType = DBTDEVTYP.DBT_DEVTYP_HANDLE)
        {
            // The field is read by name with non-public instance binding. If serviceEventHandler
            // is renamed, GetField returns null and this line throws a NullReferenceException
            // before any handler runs.
            var handler = (ServiceControlHandlerEx)typeof(DeviceNotificationWatcher)
                .GetField("serviceEventHandler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(watcher);
            // The 64 bytes cover the 56 that dbch_size declares. The block is unmanaged because
            // the handler takes it as a raw pointer, and the finally frees it even when the
            // handler throws.
            IntPtr data = Marshal.AllocHGlobal(64);
            try
            {
                // AllocHGlobal leaves memory uninitialised, so the block is zeroed first. The
                // fields not written below (dbch_reserved, dbch_handle, the GUID and the name
                // offset) then read as zero.
                Marshal.Copy(new byte[64], 0, data, 64);
                Marshal.WriteInt32(data, 0, 56);              // dbch_size
                Marshal.WriteInt32(data, 4, (int)deviceType); // dbch_devicetype
                // Offset 24 follows the 64-bit layout: two 4-byte ints, then the 4-byte reserved
                // field padded to 8, then the 8-byte dbch_handle at 16, so dbch_hdevnotify starts
                // at 24.
                Marshal.WriteIntPtr(data, 24, handle);        // dbch_hdevnotify
                // The context argument is zero. The return value is what the service control
                // manager would receive, and the tests expect 0 (NO_ERROR) for the controls that
                // are handled.
                return handler(control, eventType, data, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }

        /// <summary>
        /// A volume event for anything other than the given volume is logged as "other volume". A
        /// test can then see both that its volume was named and that no event went to a different
        /// one.
        /// </summary>
        private static List<string> Watch(DeviceNotificationWatcher watcher, VolumeWatcher volume)
        {
            var raised = new List<string>();
            watcher.OnServiceStopRequest += () => raised.Add("stop");
            watcher.OnVolumeQueryRemoveRequest += v => raised.Add(v == volume ? "query remove" : "other volume");
            watcher.OnVolumeQueryRemoveFailed += v => raised.Add(v == volume ? "query remove failed" : "other volume");
            watcher.OnVolumeQueryRemoveSucceeded += v => raised.Add(v == volume ? "remove complete" : "other volume");
            return raised;
        }

        [Fact]
        public void StopAndShutdownRaiseTheStopRequest()
        {
            var watcher = new DeviceNotificationWatcher("test", new IntPtr(1));
            var raised = Watch(watcher, null);

            // Both controls must return 0, and each must raise OnServiceStopRequest once, so a
            // shutdown is handled exactly like a stop.
            Assert.Equal(0, Control(watcher, SERVICE_CONTROL_STOP));
            Assert.Equal(0, Control(watcher, SERVICE_CONTROL_SHUTDOWN));
            Assert.Equal(new[] { "stop", "stop" }, raised);
        }

        [Fact]
        public void EachRemovalStageRaisesItsEventForTheVolumeWhoseHandleItNamesAlone()
        {
            var watcher = new DeviceNotificationWatcher("test", new IntPtr(1));
            using (var volume = new VolumeWatcher(new TestVolume()))
            using (var other = new VolumeWatcher(new TestVolume()))
            {
                // Registered one after another, as volumes are at start.
                watcher.RegisterFileSystemNotifications(volume);
                // A second registration is needed so the test can show that handles are matched:
                // an event naming other's handle must be raised with other, not with volume.
                watcher.RegisterFileSystemNotifications(other);
                var raised = Watch(watcher, volume);

                // None of these three may raise anything. An arrival is not a removal stage, a
                // handle 1000 past the volume's matches no registration, and a DBT_DEVTYP_VOLUME
                // header is rejected even though its dbch_hdevnotify equals the volume's handle.
                Control(watcher, SERVICE_CONTROL_DEVICEEVENT, (int)DBTDEVICE.DBT_DEVICEARRIVAL, volume.FileSystemHandle);
                Control(watcher, SERVICE_CONTROL_DEVICEEVENT, QUERY_REMOVE, volume.FileSystemHandle + 1000);
                Control(watcher, SERVICE_CONTROL_DEVICEEVENT, QUERY_REMOVE, volume.FileSystemHandle, DBTDEVTYP.DBT_DEVTYP_VOLUME);
                Assert.Empty(raised);

                // Each stage must return 0. For DBT_DEVICEQUERYREMOVE, a 0 return grants the
                // removal request.
                foreach (int stage in new[] { QUERY_REMOVE, QUERY_REMOVE_FAILED, REMOVE_COMPLETE })
                {
                    Assert.Equal(0, Control(watcher, SERVICE_CONTROL_DEVICEEVENT, stage, volume.FileSystemHandle));
                }
                // A REMOVE_COMPLETE that names other's handle raises the event with other, which
                // Watch logs as "other volume". The four entries are then compared as one ordered
                // sequence.
                Control(watcher, SERVICE_CONTROL_DEVICEEVENT, REMOVE_COMPLETE, other.FileSystemHandle);
                Assert.Equal(new[] { "query remove", "query remove failed", "remove complete", "other volume" }, raised);
            }
        }
    }


    public class ServiceControlTests
    {
        /// <summary>
        /// Returns the watcher held in the service's deviceWatcher field, so the controls below
        /// reach the handler that the running service set up.
        /// </summary>
        private static DeviceNotificationWatcher Watcher(ServiceHost host)
        {
            return ServiceHost.Field<DeviceNotificationWatcher>(host.Service, "deviceWatcher");
        }

        [Fact]
        public void AStopRequestFlushesEveryVolumeAndStopsTheService()
        {
            var volume = new TestVolume();
            TestVolume.List(volume);

            using (var host = new ServiceHost().WithServiceHandle())
            {
                host.Start();
                volume.AddEvents(VolumeEventDatabaseTests.Message(@"Docs\a.txt", 5, (ulong)EventRecordFlags.Created));
                // Messages still queued when the volume is disposed are kept for the next flush.
                VolumeWatcher watcher = ServiceHost.Field<Dictionary<string, VolumeWatcher>>(host.Service, "volumes").Values.Single();
                // Together with Docs\a.txt this makes 301 messages. The test checks only that all
                // 301 end up either archived or left in the database, not how they are split.
                foreach (int i in Enumerable.Range(0, 300))
                {
                    watcher.ProcessMessage(VolumeEventDatabaseTests.Message("queued" + i, 6, (ulong)EventRecordFlags.Created));
                }

                // After the stop, the first archived record must be the one added before the
                // burst, with its backslash turned into a slash as the archive writer does.
                DeviceNotificationWatcherTests.Control(Watcher(host), SERVICE_CONTROL_STOP);

                var archived = volume.ArchiveRecords();
                Assert.Equal("Docs/a.txt", archived[0].Item1);
                Assert.Equal(301, archived.Count + volume.Events().Count);
                Assert.True(host.HasTraced("(" + volume.Name + ") - Volume Dismounted"));
                // Running being false shows that the stop request ended the service itself, not
                // only its volumes.
                Assert.False(host.Running);
                Assert.True(host.HasTraced("Service Stopped"));
            }
        }

        [Fact]
        public void RemovalFlushesAndPausesThenResumesThenTakesOutTheVolume()
        {
            var volume = new TestVolume();
            TestVolume.List(volume);

            using (var host = new ServiceHost().WithServiceHandle())
            {
                host.Start();
                var volumes = ServiceHost.Field<Dictionary<string, VolumeWatcher>>(host.Service, "volumes");
                VolumeWatcher watcher = volumes.Values.Single();
                volume.AddEvents(VolumeEventDatabaseTests.Message("a.txt", 5, (ulong)EventRecordFlags.Created));

                // On a query remove, the volume's record must be flushed to the archive, the
                // database left empty, and the watcher stopped from listening, all before the
                // handler returns.
                DeviceNotificationWatcherTests.Control(Watcher(host), SERVICE_CONTROL_DEVICEEVENT, (int)DBTDEVICE.DBT_DEVICEQUERYREMOVE, watcher.FileSystemHandle);
                Assert.Equal("a.txt", Assert.Single(volume.ArchiveRecords()).Item1);
                Assert.Empty(volume.Events());
                Assert.False(watcher.IsListeningForMessages);

                // A failed query remove means the volume stays, so the watcher must listen again.
                DeviceNotificationWatcherTests.Control(Watcher(host), SERVICE_CONTROL_DEVICEEVENT, (int)DBTDEVICE.DBT_DEVICEQUERYREMOVEFAILED, watcher.FileSystemHandle);
                Assert.True(watcher.IsListeningForMessages);

                // Once the removal completes, the volume is gone from the service's volumes
                // dictionary, which is left empty, and a dismount is traced.
                DeviceNotificationWatcherTests.Control(Watcher(host), SERVICE_CONTROL_DEVICEEVENT, (int)DBTDEVICE.DBT_DEVICEREMOVECOMPLETE, watcher.FileSystemHandle);
                Assert.Empty(volumes);
                Assert.True(host.HasTraced("(" + volume.Name + ") - Volume Dismounted"));
            }
        }
    }
}
