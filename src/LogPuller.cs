/*
 * Packs the installation's logs folder into a zip file under tmp, named after the product, and
 * sends it to RabbitMQ as one JSON message. LogPullerModuleMain reads the names from the sync
 * parameters and asks ZipPreparationDB for the zip bytes. It then hex-encodes them, wraps them in
 * a LogPullerModel and publishes the result on the log-puller channel.
 */
using Newtonsoft.Json;
using SyncAWS.Model;
using System;
using System.IO;
using System.IO.Compression;

namespace SyncAWS.Core
{
    class LogPuller
    {
        ConfigManager cm;
        RabbitManager rbMq;

        public LogPuller(ConfigManager cm, RabbitManager rbMq)
        {
            this.cm = cm;
            this.rbMq = rbMq;
        }

        public void LogPullerModuleMain(SyncParameters modelSyncParam)
        {
            string ModuleName = modelSyncParam.ProductName;
            int ModuleID = modelSyncParam.ObjectID;
            // A ProductName of "Sync" gives "SyncLogs.zip", written to
            // INSTALLATION_PATH\tmp\SyncLogs.zip.
            string NameZip = ModuleName + "Logs.zip";

            string startPath = this.cm.INSTALLATION_PATH + "\\logs";
            string zipPath = this.cm.INSTALLATION_PATH + "\\tmp\\" + NameZip;

            // BitConverter.ToString turns bytes {0x0A, 0xFF} into "0A-FF", and removing the
            // hyphens leaves "0AFF": two uppercase hex characters for each byte.
            string binContent = BitConverter.ToString(ZipPreparationDB(startPath, zipPath)).Replace("-", "");

            var jsonObject = new LogPullerModel() { ElementObjID = ModuleID, ModuleName = ModuleName, BinContent = binContent };
            string jsonString = JsonConvert.SerializeObject(jsonObject);
            // The queue behind MQ_LOGPULLER_ROUTING_KEY is bound to publishChannelLogPuller in
            // RabbitManager's constructor.
            rbMq.Publish(jsonString, this.cm.MQ_LOGPULLER_ROUTING_KEY, rbMq.publishChannelLogPuller);
            this.cm.logger.Log("INFO", "SendToRabbitSyncParameter - syncParameter with stereotype: " + modelSyncParam.Stereotype + " was sent to Rabbit");
        }

        private byte[] ZipPreparationDB(string startPath, string zipPath)
        {
            cm.logger.Log("DEBUG", "Start ZipPreparationDB");

            try
            {
                // ZipFile.CreateFromDirectory throws if the destination file already exists, so a
                // zip left from an earlier run is removed first.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                    cm.logger.Log("INFO", " Delete zip file from tmp");
                }

                ZipFile.CreateFromDirectory(startPath, zipPath);
                cm.logger.Log("INFO", " New Zip file created in tmp");
                return File.ReadAllBytes(zipPath);
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", ex != null ? "Exception-ZipPreparationDB: "+ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]" : null);
                // Any failure is logged with its message, stack trace and type, and the caller
                // receives null instead of bytes.
                return null;
            }
        }
    }
}
