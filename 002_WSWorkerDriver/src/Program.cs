/*
 * Runs the process as a Windows service by handing one Service_Host instance to ServiceBase.Run,
 * which blocks until the service stops.
 */
using System.ServiceProcess;
using System.Configuration.Install;

namespace WS_WorkerDriver
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service_Host()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
