using System.ServiceProcess;

namespace GardaTroService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Arguments given at launch, not those passed to OnStart, choose the event log names.
            ServiceBase.Run(new ServiceMain(args));
        }
    }
}
