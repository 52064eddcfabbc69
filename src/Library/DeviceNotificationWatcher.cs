/*
 * Connects Windows service control callbacks to the volume tracking in the rest of the program.
 * The constructor installs DeviceNotificationHandler as the service's control handler.
 * RegisterDeviceNotifications subscribes to device interface events, and
 * RegisterFileSystemNotifications subscribes each VolumeWatcher's root directory. The handler
 * raises OnServiceStopRequest for stop and shutdown controls. For the query-remove,
 * query-remove-failed and remove-complete events of a handle, it finds the VolumeWatcher in the
 * volumes map by registration handle and raises the matching volume event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using IXDEFEN.NativeIO;

using FSEventsApp.Library.Native;
using static FSEventsApp.Library.Native.Notifications;

namespace FSEventsApp.Library
{
	/// <summary>
	/// Receives service control events through its own handler and maps per-volume handle
	/// notifications back to a VolumeWatcher by the notification handle of its registration.
	/// </summary>
	public class DeviceNotificationWatcher
	{
		public delegate void ServiceStopRequestEvent();
		public event ServiceStopRequestEvent OnServiceStopRequest;

		public delegate void VolumeRequestEvent(VolumeWatcher volume);
		public event VolumeRequestEvent OnVolumeQueryRemoveRequest;
		public event VolumeRequestEvent OnVolumeQueryRemoveFailed;
		public event VolumeRequestEvent OnVolumeQueryRemoveSucceeded;


		/// <summary>
		/// Keyed by the notification handle that the registration returned. Device events carry
		/// the same value in dbch_hdevnotify.
		/// </summary>
		private readonly ConcurrentDictionary<IntPtr, VolumeWatcher> volumes = new ConcurrentDictionary<IntPtr, VolumeWatcher>();

		private IntPtr serviceHandle;
		/// <summary>
		/// Kept in a field so the delegate handed to native code stays reachable for the garbage
		/// collector while this object lives.
		/// </summary>
		private ServiceControlHandlerEx serviceEventHandler;

		/// <summary>
		/// Registration from RegisterDeviceNotifications; zero means none is held, which is what
		/// UnregisterDeviceNotifications checks before releasing it.
		/// </summary>
		private IntPtr deviceEventHandle;


		public DeviceNotificationWatcher(String serviceName, IntPtr serviceHandle)
		{
			this.serviceHandle = serviceHandle;

			// With a zero handle no control handler is installed, so DeviceNotificationHandler
			// will never receive stop or device events.
			if (serviceHandle == IntPtr.Zero)
			{
				return;
			}

			serviceEventHandler = new ServiceControlHandlerEx(DeviceNotificationHandler);
			// The status handle this returns is not kept; the serviceHandle given by the caller is
			// used as the recipient of every device registration.
			RegisterServiceCtrlHandlerEx(serviceName, serviceEventHandler, IntPtr.Zero);
		}


		public void RegisterDeviceNotifications()
		{
			DEV_BROADCAST_DEVICEINTERFACE deviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();
			// The same unmanaged size, including the inline class GUID and name arrays, is written
			// into dbcc_size and used to allocate the buffer.
			int size = Marshal.SizeOf(deviceInterface);
			deviceInterface.dbcc_size = size;
			deviceInterface.dbcc_devicetype = (int)Notifications.DBTDEVTYP.DBT_DEVTYP_DEVICEINTERFACE;

			// The filter only needs to live for the duration of the registration call, so it is
			// freed right after it returns.
			IntPtr pointer = Marshal.AllocHGlobal(size);
			Marshal.StructureToPtr(deviceInterface, pointer, true);

			// DEVICE_NOTIFY_ALL_INTERFACE_CLASSES makes the class GUID in the filter irrelevant,
			// so events arrive for every device interface class.
			deviceEventHandle = RegisterDeviceNotification(serviceHandle, pointer, (int)(DEVICE_NOTIFY.DEVICE_NOTIFY_SERVICE_HANDLE | DEVICE_NOTIFY.DEVICE_NOTIFY_ALL_INTERFACE_CLASSES));
			Marshal.FreeHGlobal(pointer);
		}


		public void UnregisterDeviceNotifications()
		{
			if (deviceEventHandle != IntPtr.Zero)
			{
				Notifications.UnregisterDeviceNotification(deviceEventHandle);
				deviceEventHandle = IntPtr.Zero;
			}
		}


		public void RegisterFileSystemNotifications(VolumeWatcher volume)
		{
			// Trims a trailing backslash before opening, e.g. a mount point "E:\" becomes "E:".
			String rootDirectoryPath = volume.RootDirectory.TrimEnd('\\');
			// The handle closes when the using block ends, so it does not hold the volume; the
			// registration stays until it is unregistered.
			using (NativeFile rootDirectory = NativeFile.OpenFile(rootDirectoryPath,
						NativeFile.AccessFlags.FILE_GENERIC_READ,
						NativeFile.ShareFlags.Read | NativeFile.ShareFlags.Write | NativeFile.ShareFlags.Delete,
						NativeFile.CreationDisposition.OpenExisting,
						NativeFile.FileAttributes.BackupSemantics))
			{
				DEV_BROADCAST_HANDLE deviceHandle = new DEV_BROADCAST_HANDLE();
				int size = Marshal.SizeOf(deviceHandle);
				deviceHandle.dbch_size = size;
				deviceHandle.dbch_devicetype = (int)DBTDEVTYP.DBT_DEVTYP_HANDLE;
				// The raw handle is valid only inside the using block; the registration refers to
				// the file system object behind it, not to this handle.
				deviceHandle.dbch_handle = rootDirectory.Handle.DangerousGetHandle();

				IntPtr pointer = Marshal.AllocHGlobal(size);
				Marshal.StructureToPtr(deviceHandle, pointer, true);

				IntPtr handle = RegisterDeviceNotification(serviceHandle, pointer, (int)DEVICE_NOTIFY.DEVICE_NOTIFY_SERVICE_HANDLE);
				Marshal.FreeHGlobal(pointer);
				// If registration fails and returns zero, the volume is not recorded, its
				// FileSystemHandle is left unchanged, and removal events cannot be mapped to it.
				if (handle != IntPtr.Zero)
				{
					volume.FileSystemHandle = handle;
					// This registration handle is the key that DeviceNotificationHandler later
					// reads back from dbch_hdevnotify.
					volumes.TryAdd(handle, volume);
				}
			}
		}


		public void UnregisterFileSystemNotifications(VolumeWatcher volume)
		{
			// The notification is released only when TryRemove finds the entry, so a second call
			// or a volume that never registered unregisters nothing.
			if (volumes.TryRemove(volume.FileSystemHandle, out var _))
			{
				Notifications.UnregisterDeviceNotification(volume.FileSystemHandle);
			}
		}


		public VolumeWatcher GetVolumeFromHandle(IntPtr handle)
		{
			// Returns null for handles never registered here or already removed.
			if (volumes.ContainsKey(handle))
			{
				return volumes[handle];
			}
			return null;
		}


		/// <summary>
		/// Every path returns 0, so this handler never refuses a query-remove request.
		/// </summary>
		private Int32 DeviceNotificationHandler(int controlCode, int eventType, IntPtr eventData, IntPtr context)
		{
			int returnValue = 0;

			if (controlCode == SERVICE_CONTROL_STOP || controlCode == SERVICE_CONTROL_SHUTDOWN)
			{
				OnServiceStopRequest?.Invoke();
				return returnValue;
			}

			if (controlCode == SERVICE_CONTROL_DEVICEEVENT)
			{
				// Arrival, remove-pending and all other device events are ignored.
				if (eventType != (int)DBTDEVICE.DBT_DEVICEQUERYREMOVE &&
					eventType != (int)DBTDEVICE.DBT_DEVICEQUERYREMOVEFAILED &&
					eventType != (int)DBTDEVICE.DBT_DEVICEREMOVECOMPLETE)
				{
					return returnValue;
				}

				// Only the common header is read first, because the real layout behind eventData
				// depends on dbch_devicetype; interface-class events also arrive here and fail the
				// type check below.
				var hdr = (DEV_BROADCAST_HDR)(Marshal.PtrToStructure(eventData, typeof(DEV_BROADCAST_HDR)));

				if (hdr.dbch_devicetype == (int)Notifications.DBTDEVTYP.DBT_DEVTYP_HANDLE)
				{
					var deviceHandle = (DEV_BROADCAST_HANDLE)(Marshal.PtrToStructure(eventData, typeof(DEV_BROADCAST_HANDLE)));

					// dbch_hdevnotify carries the registration handle, not the directory handle,
					// which was closed right after registering.
					VolumeWatcher volume = GetVolumeFromHandle(deviceHandle.dbch_hdevnotify);
					if (volume != null)
					{
						switch (eventType)
						{
							case (int)DBTDEVICE.DBT_DEVICEQUERYREMOVE:
								Console.WriteLine("Query remove");
								OnVolumeQueryRemoveRequest?.Invoke(volume);
								break;

							case (int)DBTDEVICE.DBT_DEVICEQUERYREMOVEFAILED:
								Console.WriteLine("Query remove failed");
								OnVolumeQueryRemoveFailed?.Invoke(volume);
								break;

							// A completed removal is reported through
							// OnVolumeQueryRemoveSucceeded.
							case (int)DBTDEVICE.DBT_DEVICEREMOVECOMPLETE:
								Console.WriteLine("Remove complete");
								OnVolumeQueryRemoveSucceeded?.Invoke(volume);
								break;
						}
					}
				}
			}

			return returnValue;
		}
	}
}
