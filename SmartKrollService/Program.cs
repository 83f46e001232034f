/*
 * Entry point that hands a single SmartKrollMgr instance to the Windows service control manager to
 * run.
 */
using System.ServiceProcess;

namespace SmartKrollService
{ 
    static class Program
    { 
        static void Main()
        { 
            ServiceBase[] ServicesToRun; 

            ServicesToRun = new ServiceBase[] 
			{ 
				new SmartKrollMgr() 
			}; 

            ServiceBase.Run(ServicesToRun); 
        } 
    }
}
