// Stand-in for the StorageInfo service that reports the machine's volumes (see README.md). It
// reports the volumes listed in the file named by STORAGEINFO_VOLUMES, one a line, tab-separated:
// the volume name (\\?\Volume{guid}\), the file system name and the mount point (a folder).
using System;
using System.IO;

namespace StorageInfo
{
	public interface IVolumeInfo
	{
		String Name { get; }
		String Path { get; }
		String[] MountPoints { get; }
		String FileSystemName { get; }
	}


	public class VolumeInfoEventArgs : EventArgs
	{
		public IVolumeInfo VolumeInfo { get; }

		public VolumeInfoEventArgs(IVolumeInfo volumeInfo)
		{
			VolumeInfo = volumeInfo;
		}
	}


	public class VolumeInfoCollection
	{
		public event EventHandler<VolumeInfoEventArgs> VolumeInfoArrived;

		/// <summary>
		/// The list is read once, at start, so no volume departs.
		/// </summary>
		public event EventHandler<VolumeInfoEventArgs> VolumeInfoDeparted
		{
			add { }
			remove { }
		}

		internal void Arrive(IVolumeInfo volumeInfo)
		{
			VolumeInfoArrived?.Invoke(this, new VolumeInfoEventArgs(volumeInfo));
		}
	}


	public class StorageInfoService : IDisposable
	{
		public VolumeInfoCollection VolumeInfos { get; } = new VolumeInfoCollection();


		public void Start()
		{
			String listFile = Environment.GetEnvironmentVariable("STORAGEINFO_VOLUMES");
			if (String.IsNullOrEmpty(listFile))
			{
				return;
			}

			foreach (String line in File.ReadAllLines(listFile))
			{
				String[] fields = line.Split('\t');
				if (fields[0].Length == 0)
				{
					continue;
				}

				String fileSystemName = fields.Length > 1 ? fields[1] : String.Empty;
				String[] mountPoints = fields.Length > 2 && fields[2].Length > 0 ? new String[] { fields[2] } : new String[0];
				VolumeInfos.Arrive(new VolumeInfo(fields[0], fileSystemName, mountPoints));
			}
		}


		public void Dispose()
		{
		}


		private class VolumeInfo : IVolumeInfo
		{
			public String Name { get; }
			public String Path { get; }
			public String[] MountPoints { get; }
			public String FileSystemName { get; }

			public VolumeInfo(String name, String fileSystemName, String[] mountPoints)
			{
				Name = name;
				// "\\?\Volume{guid}\" is at "\\.\Volume{guid}".
				Path = @"\\.\" + name.Replace(@"\\?\", String.Empty).TrimEnd('\\');
				FileSystemName = fileSystemName;
				MountPoints = mountPoints;
			}
		}
	}
}
