/*
 * Entry point: ServiceBase.Run hands the service to the service controller.
 */
using SyncAWS.Handlers;
using System.ServiceProcess;

namespace SyncAWS
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new SyncAWSService());
        }
    }
}
