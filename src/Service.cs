/*
 * Windows service that ties the pieces together. OnStart installs the control handler and device
 * notifications, starts volume enumeration and connects to the filter driver. Each arriving volume
 * with a listed file system gets a VolumeWatcher, stored by NT device name and registered for
 * removal notifications, and filter messages go to the watcher whose device name matches.
 * Query-remove, failed and complete events pause, resume and tear down a watcher. A stop or
 * shutdown control flushes and disposes all watchers before stopping. The volumes dictionary is
 * locked because these calls come from different threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.ServiceProcess;
using IXDEFEN.NativeIO;
using FSEventsLibrary;
using StorageInfo;

using FSEventsApp.Library;
using FSEventsApp.Library.Native;
using static FSEventsApp.Library.Native.Notifications;
using static FSEventsApp.Library.Native.VolumeFunctions;


namespace FSEventsApp
{
    public class Service : ServiceBase
    {
        private static String FSEVENTS_DIRECTORY_NAME = ".fseventsd";

        /// <summary>
        /// Keyed by the QueryDosDevice name, which must equal FilterDriverMessage.DeviceName for a
        /// message to be routed.
        /// </summary>
        private Dictionary<String, VolumeWatcher> volumes = new Dictionary<String, VolumeWatcher>();


        private DeviceNotificationWatcher deviceWatcher;
        private StorageInfoService storageInfo;
        private FilterDriver driver;
        private IContainer components;


        public Service()
        {
            InitializeComponent();
        }


        protected override void OnStart(string[] args)
        {
            // Built here rather than in the constructor because ServiceHandle is only set once the
            // service is running.
            deviceWatcher = new DeviceNotificationWatcher(ServiceName, ServiceHandle);
            deviceWatcher.OnServiceStopRequest += OnServiceStopRequest;
            deviceWatcher.OnVolumeQueryRemoveRequest += OnVolumeQueryRemoveRequest;
            deviceWatcher.OnVolumeQueryRemoveFailed += OnVolumeQueryRemoveFailed;
            deviceWatcher.OnVolumeQueryRemoveSucceeded += OnVolumeQueryRemoveSucceeded;
            deviceWatcher.RegisterDeviceNotifications();

            storageInfo = new StorageInfoService();
            storageInfo.VolumeInfos.VolumeInfoArrived += OnVolumeArrived;
            storageInfo.VolumeInfos.VolumeInfoDeparted += OnVolumeDeparted;
            // Arrivals may be reported from here on, and OnVolumeArrived uses deviceWatcher, so it
            // has to exist first.
            storageInfo.Start();

            // OnStop sets driver to null, so a later start connects a new instance.
            if (driver == null)
            {
                driver = new FilterDriver();
                driver.OnFilterDriverMessageReceived += OnFilterDriverMessageReceived;
                driver.Connect();
            }

            Trace.TraceInformation("Service Started");
        }


        protected override void OnStop()
        {
            // The driver is disconnected first so no more messages are raised while volume
            // handling is torn down.
            if (driver != null)
            {
                driver.Disconnect();
                driver = null;
            }

            storageInfo.VolumeInfos.VolumeInfoArrived -= OnVolumeArrived;
            storageInfo.VolumeInfos.VolumeInfoDeparted -= OnVolumeDeparted;
            storageInfo.Dispose();

            deviceWatcher.UnregisterDeviceNotifications();
            deviceWatcher.OnServiceStopRequest -= OnServiceStopRequest;
            deviceWatcher.OnVolumeQueryRemoveRequest -= OnVolumeQueryRemoveRequest;
            deviceWatcher.OnVolumeQueryRemoveFailed -= OnVolumeQueryRemoveFailed;
            deviceWatcher.OnVolumeQueryRemoveSucceeded -= OnVolumeQueryRemoveSucceeded;
            deviceWatcher = null;

            Trace.TraceInformation("Service Stopped");
            Trace.Close();
        }


        private void OnVolumeArrived(object sender, VolumeInfoEventArgs e)
        {
            try
            {
                // Volumes without a file system name or mount point are skipped, since
                // VolumeWatcher reads MountPoints[0].
                if (e.VolumeInfo == null) return;
                if (string.IsNullOrEmpty(e.VolumeInfo.FileSystemName)) return;
                if (e.VolumeInfo.MountPoints.Length == 0) return;

                if (!IsVolumeSupported(e.VolumeInfo))
                {
                    return;
                }

                lock (volumes)
                {
                    // Repeated arrival reports for a device that already has a watcher are ignored
                    // by this key check.
                    String deviceName = GetDeviceName(e.VolumeInfo);
                    VolumeWatcher volume;

                    if (!volumes.ContainsKey(deviceName))
                    {
                        volume = new VolumeWatcher(e.VolumeInfo);
                        // volume.DeviceName comes from the same GetDeviceName call, so this key
                        // matches the ContainsKey check above.
                        volumes.Add(volume.DeviceName, volume);

                        deviceWatcher.RegisterFileSystemNotifications(volume);
                        // Has an effect only if the watcher created its archive and database.
                        StartListeningForChanges(volume);
                    }
                }
            } catch (Exception ex)
            {
                // Any exception, including one from the VolumeWatcher constructor, is logged and
                // not rethrown.
                Trace.WriteLine("Service.OnVolumeArrived: Error " + ex.Message);
            }
        }


        private void OnVolumeDeparted(object sender, VolumeInfoEventArgs e)
        {
        }


        private bool IsVolumeSupported(IVolumeInfo volumeInfo)
        {
            // Matching is exact and case-sensitive, since Contains uses default string equality.
            String[] supportedFilesystems = new String[] { "HFS", "HFS+", "HFSJ", "HFSX", "HFSXJ", "APFS" };
            return supportedFilesystems.Contains(volumeInfo.FileSystemName);
        }


        private void OnFilterDriverMessageReceived(FilterDriverMessage msg)
        {
            // Messages are raised on the driver's reading thread, which differs from the threads
            // of arrival and removal; the lock orders them.
            lock (volumes)
            {
                VolumeWatcher volume;
                // Messages for devices without a watcher are dropped.
                if (volumes.TryGetValue(msg.DeviceName, out volume))
                {
                    // Skip messages that come from the root .fseventsd directory
                    if (msg.RootDirectory != FSEVENTS_DIRECTORY_NAME)
                    {
                        volume.ProcessMessage(msg);
                    }
                }
            }
        }


        private void OnServiceStopRequest()
        {
            lock (volumes)
            {
                foreach (VolumeWatcher volume in volumes.Values)
                {
                    // Flushing comes before Dispose because Dispose only moves queued messages
                    // into the database, not into the archive.
                    volume.FlushMessagesToDisk();
                    volume.Dispose();
                }
                volumes.Clear();
            }

            // Stop ends up in OnStop, which disconnects the driver and releases device
            // notifications.
            Stop();
        }


        private void OnVolumeQueryRemoveRequest(VolumeWatcher volume)
        {
            // We use the query remove request to flush the messages on their way to
            // being written to the disk.  The only reason to do this is to reduce the
            // possibilty of writing bad entries to the database if we get a message
            // removed complete without getting the query notification.

            StopListeningForChanges(volume);

            // Flush the current database
            volume.FlushMessagesToDisk();
        }


        private void OnVolumeQueryRemoveFailed(VolumeWatcher volume)
        {
            // Turns listening back on after the removal was refused; messages that came in while
            // it was off were dropped.
            StartListeningForChanges(volume);
        }


        private void OnVolumeQueryRemoveSucceeded(VolumeWatcher volume)
        {
            lock (volumes)
            {
                // Removed under the lock first, so no filter message reaches the watcher while it
                // is disposed.
                volumes.Remove(volume.DeviceName);
            }

            // Drops the handle mapping too, so later events carrying that registration handle
            // match no volume.
            deviceWatcher.UnregisterFileSystemNotifications(volume);
            // Dispose does not flush to the archive; only the flush at query-remove did.
            volume.Dispose();
        }


        private void StartListeningForChanges(VolumeWatcher volume)
        {
            volume.IsListeningForMessages = true;
        }


        private void StopListeningForChanges(VolumeWatcher volume)
        {
            volume.IsListeningForMessages = false;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Sets the name that OnStart passes to RegisterServiceCtrlHandlerEx; it must match the
        /// name the service is installed under.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "MacDriveFSEventsService";
        }
    }
}
