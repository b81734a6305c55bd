using System.ServiceProcess;

namespace PEPWindowsService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] { new PEPWindowsService() };

            // Run blocks until the service control manager stops the service.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
