/*
 * Declares the Win32 constants, structures and P/Invoke signatures used for service control
 * handling and device notification registration. The DEV_BROADCAST structures are marshalled to
 * and from unmanaged memory, so their field order and types must match the native layouts.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace FSEventsApp.Library.Native
{
	public class Notifications
	{
		public const int SERVICE_CONTROL_STOP = 0x00000001;
		public const int SERVICE_CONTROL_SHUTDOWN = 0x00000005;
		public const int SERVICE_CONTROL_DEVICEEVENT = 0x0000000B;

		public const uint GENERIC_READ = (0x80000000);
		public const uint OPEN_EXISTING = 3;
		public const uint FILE_SHARE_READ = 0x00000001;
		public const uint FILE_SHARE_WRITE = 0x00000002;
		public const uint FILE_SHARE_DELETE = 0x00000004;
		public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
		public const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

		public const int WM_DEVICECHANGE = 0x0219;

		public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DEV_BROADCAST_DEVICEINTERFACE
		{
			public Int32 dbcc_size;
			public Int32 dbcc_devicetype;
			public Int32 dbcc_reserved;
			/// <summary>
			/// Both arrays are marshalled inline at a fixed size, 16 bytes and 128 characters, so
			/// Marshal.SizeOf returns a constant size for the registration filter.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)] public Byte[] dbcc_classguid;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public char[] dbcc_name;
		}

		[Flags]
		public enum DEVICE_NOTIFY : int
		{
			DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000,
			DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001,
			DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x000000004
		}

		public enum DBTDEVICE : int 
		{ 
			DBT_DEVICEARRIVAL = 0x8000, 
			DBT_DEVICEQUERYREMOVE = 0x8001,
			DBT_DEVICEQUERYREMOVEFAILED = 0x8002,
			DBT_DEVICEREMOVEPENDING = 0x8003,
			DBT_DEVICEREMOVECOMPLETE = 0x8004,
			DBT_DEVICETYPESPECIFIC = 0x8005,
			DBT_CUSTOMEVENT = 0x8006
		}

		public enum DBTDEVTYP : int
		{
			DBT_DEVTYP_OEM = 0,
			DBT_DEVTYP_DEVNODE = 1,
			DBT_DEVTYP_VOLUME = 2,
			DBT_DEVTYP_PORT = 3,
			DBT_DEVTYP_NET = 4,
			DBT_DEVTYP_DEVICEINTERFACE = 5,
			DBT_DEVTYP_HANDLE = 6,
		}

		/// <summary>
		/// The common prefix of every DEV_BROADCAST structure, used to read the type before the
		/// full structure.
		/// </summary>
		public struct DEV_BROADCAST_HDR
		{
			public int dbch_size;
			public int dbch_devicetype;
			public int dbch_reserved;
		}

		/// <summary>
		/// Written to build per-volume registrations and read back from eventData in
		/// DeviceNotificationHandler. Its IntPtr fields make its size depend on process bitness.
		/// </summary>
		public struct DEV_BROADCAST_HANDLE
		{
			public int dbch_size;
			public int dbch_devicetype;
			public int dbch_reserved;
			public IntPtr dbch_handle;
			/// <summary>
			/// In events, the system sets this to the handle RegisterDeviceNotification returned;
			/// it is the key used to look up the watched volume.
			/// </summary>
			public IntPtr dbch_hdevnotify;
			public Guid dbch_eventguid;
			public int dbch_nameoffset;
			public byte dbch_data;
			public byte dbch_data1;
		}

		/// <summary>
		/// Shape of the HandlerEx callback; the int it returns is the reply to each control.
		/// </summary>
		public delegate int ServiceControlHandlerEx(int control, int eventType, IntPtr eventData, IntPtr context);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern IntPtr RegisterServiceCtrlHandlerEx(
			string lpServiceName,
			ServiceControlHandlerEx cbex,
			IntPtr context);


		[DllImport("user32.dll", SetLastError = true)]
		public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);


		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern UInt32 UnregisterDeviceNotification(IntPtr hHandle);
	}
}
