using SyncAWS.Core;
using System.ServiceProcess;
using System.Timers;

namespace SyncAWS.Handlers
{
    /// <summary>
    /// The Windows service: joins the managers on start, listens for sync configurations and asks
    /// for them every DELTA_TIMER_IN_MIN minutes; stop closes the RabbitMQ connection.
    /// </summary>
    public class SyncAWSService : ServiceBase
    {
        internal ConfigManager cm;
        internal RabbitManager rbMQ;
        internal Core.SyncAWS sync;
        private Timer timer;

        public SyncAWSService()
        {
            ServiceName = "SyncAWS";
        }

        protected override void OnStart(string[] args)
        {
            cm = new ConfigManager();
            rbMQ = new RabbitManager(cm);
            AWSManager awsm = new AWSManager(cm);
            CSVManager csvm = new CSVManager(cm);
            LogPuller lp = new LogPuller(cm, rbMQ);
            sync = new Core.SyncAWS(cm, rbMQ, awsm, csvm, lp);

            cm.logger.DeleteOlder();
            sync.ReaderSyncConfiguration();

            timer = new Timer(double.Parse(cm.DELTA_TIMER_IN_MIN) * 60 * 1000);
            timer.Elapsed += (sender, e) => sync.GetElementsToSync();
            timer.Start();
        }

        protected override void OnStop()
        {
            timer.Stop();
            rbMQ.CloseRabbitConnection();
        }
    }
}
