// Stand-in for IXDEFEN.NativeIO's NativeFile (see README.md): opens a file or a directory with
// the C library's open() and holds the descriptor.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IXDEFEN.NativeIO
{
	public class NativeFile : IDisposable
	{
		public enum AccessFlags : uint
		{
			FILE_GENERIC_READ = 0x00120089
		}

		[Flags]
		public enum ShareFlags : uint
		{
			Read = 0x00000001,
			Write = 0x00000002,
			Delete = 0x00000004
		}

		public enum CreationDisposition : uint
		{
			OpenExisting = 3
		}

		[Flags]
		public enum FileAttributes : uint
		{
			BackupSemantics = 0x02000000
		}

		private const int O_RDONLY = 0;
		private const int O_CLOEXEC = 0x80000;

		public SafeHandle Handle { get; private set; }


		/// <summary>
		/// Opens an existing path read-only, which is what FILE_GENERIC_READ and OpenExisting ask;
		/// open() takes a directory as it is and has no share modes. Throws when the path can't be
		/// opened.
		/// </summary>
		public static NativeFile OpenFile(String path, AccessFlags access, ShareFlags share, CreationDisposition disposition, FileAttributes attributes)
		{
			int descriptor = open(path, O_RDONLY | O_CLOEXEC);
			if (descriptor < 0)
			{
				throw new IOException("Cannot open " + path + " (errno " + Marshal.GetLastWin32Error() + ")");
			}

			return new NativeFile { Handle = new DescriptorHandle(descriptor) };
		}


		public void Dispose()
		{
			Handle.Dispose();
		}


		[DllImport("libc", SetLastError = true)]
		private static extern int open(String path, int flags);

		[DllImport("libc")]
		private static extern int close(int descriptor);


		private class DescriptorHandle : SafeHandleMinusOneIsInvalid
		{
			public DescriptorHandle(int descriptor) : base(true)
			{
				SetHandle(new IntPtr(descriptor));
			}

			protected override bool ReleaseHandle()
			{
				return close(handle.ToInt32()) == 0;
			}
		}
	}
}
