// Stand-in for the FSEvents archive library (see README.md): opens the archive of a volume.
using System;
using System.IO;

namespace FSEventsLibrary
{
	public static class FSEvents
	{
		private static String DIRECTORY_NAME = ".fseventsd";


		/// <summary>
		/// Returns the archive in the .fseventsd folder at the root, creating the folder when
		/// create is true, or null where there is no archive to open.
		/// </summary>
		public static EventArchive Load(String rootDirectory, bool create)
		{
			String directory = Path.Combine(rootDirectory, DIRECTORY_NAME);

			if (!Directory.Exists(directory))
			{
				if (!create || !Directory.Exists(rootDirectory))
				{
					return null;
				}
				Directory.CreateDirectory(directory);
			}

			return new EventArchive(directory);
		}
	}
}
