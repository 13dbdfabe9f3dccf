/*
 * When run interactively, it exercises CardService through TestStartupAndStop with the
 * command-line arguments; otherwise it hands a CardService instance to the Windows service
 * controller.
 */
using System;
using System.ServiceProcess;

namespace KioskCardService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                CardService         service = new CardService();

                service.TestStartupAndStop(args);
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new CardService()
                };
                // ServiceBase.Run blocks until the service is stopped.
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
