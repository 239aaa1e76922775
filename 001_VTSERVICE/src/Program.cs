/*
 * Registers a single Service1 with the Windows service control manager and runs it.
 */
using System.ServiceProcess;

namespace VTSERVICE
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            // Blocks here until the service stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
