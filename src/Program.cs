/*
 * Entry point that hands one Service instance to the service control manager.
 */
using System.ServiceProcess;

namespace FSEventsApp
{
	static class Program
	{

		static void Main()
		{
            ServiceBase.Run(new ServiceBase[] { new Service() });
        }
	}
}
