/*
 * Splits a path from the filter into parts: text after the last colon becomes FinalPart, and the
 * text before the first colon is split on backslashes into device, root and relative parts.
 */
using System;
using System.Linq;
using System.Text;

namespace FSEventsApp.Library
{
	public class FilterDriverMessage
	{
		public String PathAbsolute;
		public String PathRelative;
		public String FileName;
		public String FinalPart;

		public String DeviceName;
		public String RootDirectory;

		public UInt64 ID;
		public UInt64 EventFlags;


		public FilterDriverMessage(String path, UInt64 id, UInt64 flags)
		{
			ID = id;
			EventFlags = flags;

			PathAbsolute = path;

			String[] breakUpByColon = path.Split(':');
			if (breakUpByColon.Length > 1)
			{
				FinalPart = breakUpByColon[breakUpByColon.Length - 1];
			}

			String[] components = breakUpByColon[0].Split('\\');
			FileName = components[components.Length - 1];

			// For "\Device\HarddiskVolume5\Docs\a.txt" this gives DeviceName
			// "\Device\HarddiskVolume5", RootDirectory "docs" and PathRelative "Docs\a.txt". With
			// fewer than four components this indexing throws, and without a colon FinalPart stays
			// null.
			RootDirectory = components[3].ToLower();

			StringBuilder deviceBuilder = new StringBuilder();
			deviceBuilder.Append('\\');
			deviceBuilder.Append(components[1]);
			deviceBuilder.Append('\\');
			deviceBuilder.Append(components[2]);
			DeviceName = deviceBuilder.ToString();

			StringBuilder relativePath = new StringBuilder();
			for (int i = 3; i < components.Length; i++) {
				relativePath.Append(components[i]);
				if (i != (components.Length - 1))
				{
					relativePath.Append('\\');
				}
			}
			PathRelative = relativePath.ToString();
		}
	}

}
