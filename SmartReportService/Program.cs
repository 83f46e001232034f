/*
 * Entry point: hands one SmartAppManager to the Windows service runtime, which runs it until the
 * service stops.
 */
using System.ServiceProcess;

namespace SmartReportService
{ 
    static class Program
    { 
        static void Main()
        { 
            ServiceBase[] ServicesToRun; 

            ServicesToRun = new ServiceBase[] 
			{ 
				new SmartAppManager() 
			}; 

            ServiceBase.Run(ServicesToRun); 
        } 
    }
}
