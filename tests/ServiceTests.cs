/*
 * Checks the service's life cycle against the live broker. Start declares the queues and puts one
 * consumer on the SyncAWS queue, and stop removes it. Start also deletes old logs, a timed sync is
 * refused without a licence, and a log pull is answered with the day's log zipped and hex-encoded.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace SyncAWS.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartDeclaresTheQueuesAndListensUntilStopped()
        {
            using (var service = new RunningService())
            {
                // The service logs this at start; the log pull test below finds the same text
                // inside the zip.
                Assert.True(Sync.Logged("ConfigManager initialized successfully"));
                foreach (string queue in new[] { Broker.Integration, Broker.SyncProxy, Broker.Traceability, Broker.LogPuller })
                    Broker.Channel.QueueDeclarePassive(queue);
                // Exactly one consumer is listening while the service runs.
                Assert.Equal(1u, Broker.Channel.QueueDeclarePassive(Broker.SyncAWS).ConsumerCount);
            }
            // This runs after Dispose has called OnStop. Closing the service's connection has
            // removed its consumer, so the count is 0.
            Assert.Equal(0u, Broker.Channel.QueueDeclarePassive(Broker.SyncAWS).ConsumerCount);
        }

        [Fact]
        public void StartDeletesLogsOlderThanTheSetting()
        {
            // The old log sits in the same logs folder the service cleans. It is dated far enough
            // back that the age limit read at start deletes it.
            string old = Path.Combine(Sync.Folder, "logs", "log-2000-01-01.log");
            File.WriteAllText(old, "old");
            // Mono reads a file's creation time as the older of its change and write times.
            File.SetCreationTime(old, new DateTime(2000, 1, 1));
            // Setting the creation time alone would not be enough under Mono, so the write time is
            // moved back as well.
            File.SetLastWriteTime(old, new DateTime(2000, 1, 1));
            using (new RunningService())
            {
                Assert.False(File.Exists(old));
                // Today's log exists again because start writes to it.
                Assert.True(File.Exists(Sync.LogFile));
            }
        }

        [Fact]
        public void TimedRequestIsRefusedWithoutLicence()
        {
            using (var service = new RunningService())
            {
                // Calls the timer's handler directly instead of waiting DELTA_TIMER_IN_MIN
                // minutes.
                service.sync.GetElementsToSync();
                Assert.True(Sync.Logged("[ERROR]: This computer is not licensed"));
                // With no licence nothing is published; a two-second wait on the sync proxy queue
                // stays empty.
                Assert.Null(Broker.Next(Broker.SyncProxy, 2));
            }
        }

        [Fact]
        public void LogPullSendsTheZippedLogs()
        {
            using (new RunningService())
            {
                // Asks for the logs of object 5. The answer on the log puller queue echoes 5 as
                // ElementObjID and the product as ModuleName.
                Broker.Send(JObject.Parse("{\"MessageType\":2,\"ObjectID\":5,\"ProductName\":\"SyncAWS\"}"));
                JObject answer = Broker.Next(Broker.LogPuller);
                Assert.Equal(5, (int)answer["ElementObjID"]);
                Assert.Equal("SyncAWS", (string)answer["ModuleName"]);
                string hex = (string)answer["BinContent"];
                // BinContent is hex with two characters per byte; for example, "0A1F" gives bytes
                // 10 and 31. It is decoded back into the zip's bytes.
                byte[] zip = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
                // The entry inside the zip carries the day's log file name.
                using (var archive = new ZipArchive(new MemoryStream(zip)))
                using (var log = new StreamReader(archive.GetEntry(Path.GetFileName(Sync.LogFile)).Open()))
                    Assert.Contains("ConfigManager initialized successfully", log.ReadToEnd());
            }
        }
    }
}
