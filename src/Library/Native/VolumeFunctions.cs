/*
 * Helpers that translate between Windows volume GUID names, drive letters and NT device names,
 * using WMI's Win32_Volume class and QueryDosDevice.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Management;

using StorageInfo;

namespace FSEventsApp.Library.Native
{
	public static class VolumeFunctions
    {
		[DllImport("kernel32.dll")]
		static extern UInt32 QueryDosDevice(String lpDeviceName, StringBuilder lpTargetPath, int ucchMax);


		public static String GetDriveLetterFromVolumePath(String volumePathToFind)
		{
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_Volume");
			foreach (ManagementObject volume in searcher.Get())
			{
				String foundPath = volume["DeviceID"].ToString();

				if (foundPath.StartsWith(@"\\?\"))
				{
					// A DeviceID like "\\?\Volume{x}\" becomes "\\.\Volume{x}", so it can be
					// compared with paths in that form.
					foundPath = @"\\.\" + foundPath.Substring(@"\\?\".Length).TrimEnd('\\');
				}

				if (foundPath == volumePathToFind)
				{
					object foundDriveLetter = volume["DriveLetter"];
					if (foundDriveLetter != null)
					{
						return foundDriveLetter.ToString();
					}
				}
			}

			// Empty when no volume matches or the matching volume has no drive letter.
			return String.Empty;
		}


		
		/// <summary>
		/// Given a string like @"\\?\Volume{d0aa582d-61ac-11ea-bf74-98fa9bf490a1}\"
		/// extract a guid string "{d0aa582d-61ac-11ea-bf74-98fa9bf490a1}"
		/// </summary>
		public static String ExtractGuidFromString(String input)
		{
			Int32 start = input.IndexOf('{');
			Int32 end = input.IndexOf('}') + 1;

			// Cuts everything after the first '}' and then everything before the first '{'. Input
			// missing either brace throws.
			return input.Substring(0, end).Substring(start);
		}


		public static String GetDeviceName(IVolumeInfo volume)
		{
			// Drops the trailing character and the "\\?\" prefix, so "\\?\Volume{x}\" becomes
			// "Volume{x}", the form QueryDosDevice accepts.
			String volumeName = volume.Name.Substring(0, volume.Name.Length - 1).Replace(@"\\?\", String.Empty);

			StringBuilder deviceNameBuilder = new StringBuilder(256);
			// The returned length is not checked; Service compares this result with
			// FilterDriverMessage.DeviceName.
			QueryDosDevice(volumeName, deviceNameBuilder, 256);

			return deviceNameBuilder.ToString();
		}
	}

}
