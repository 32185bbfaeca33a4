/*
 * Starts the process as a Windows service host by passing a single Service1 instance to
 * ServiceBase.Run, which blocks until the service stops.
 */
using System.ServiceProcess;

namespace DorroRo
{
    static class Program
    {
        /// <summary>
        /// 主要的進入點。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new Service1() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
