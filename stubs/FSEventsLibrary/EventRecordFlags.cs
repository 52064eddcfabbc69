// Stand-in for the FSEvents archive library (see README.md): the record flags that the driver sends.
using System;

namespace FSEventsLibrary.Library
{
	[Flags]
	public enum EventRecordFlags : uint
	{
		Created = 0x01000000,
		Removed = 0x02000000
	}
}
