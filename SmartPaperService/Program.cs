/*
 * Hands one SmartPageMgr service to the Windows service host; Run blocks until the service stops.
 */
using System.ServiceProcess;

namespace SmartPaperService
{ 
    static class Program
    { 
        static void Main()
        { 
            ServiceBase[] ServicesToRun; 

            ServicesToRun = new ServiceBase[] 
			{ 
				new SmartPageMgr() 
			}; 

            ServiceBase.Run(ServicesToRun); 
        } 
    }
}
