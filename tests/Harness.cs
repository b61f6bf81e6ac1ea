using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using RabbitMQ.Client;
using SyncAWS.Handlers;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncAWS.Tests
{
    /// <summary>
    /// The service as mono-service runs it: OnStart when made, OnStop when disposed.
    /// </summary>
    class RunningService : SyncAWSService
    {
        public RunningService()
        {
            // OnStart never reads its args, so null does. The purge must come after it, because
            // the tests expect start to declare the queues, and purging a queue that does not
            // exist fails on RabbitMQ.
            OnStart(null);
            Broker.Purge();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Messages the test left behind are purged before the next test's service can
                // consume them. OnStop then stops the timer and closes the service's RabbitMQ
                // connection. That only happens on an explicit Dispose, not from a finalizer.
                Broker.Purge();
                OnStop();
            }
            base.Dispose(disposing);
        }
    }

    static class Broker
    {
        /// <summary>
        /// These are the five queues the tests read or purge. Purge needs all of them to exist,
        /// which is why it runs only after the service has started.
        /// </summary>
        public const string Integration = "PrileVan_IntegrationQueue", SyncProxy = "PrileVan_SyncProxyQueue",
            Traceability = "PrileVan_TraceabilityQueue", LogPuller = "PrileVan_LogPullerQueue", SyncAWS = "PrileVan_SyncAWSQueue";
        /// <summary>
        /// One connection and channel serve the whole test run; they open when Broker is first
        /// touched. They are separate from the service's own connection, so the tests can publish
        /// and read while the service runs and after it has stopped.
        /// </summary>
        static readonly IConnection connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
        public static readonly IModel Channel = connection.CreateModel();

        public static void Purge()
        {
            foreach (string queue in new[] { Integration, SyncProxy, Traceability, LogPuller, SyncAWS })
                Channel.QueuePurge(queue);
        }

        /// <summary>
        /// Publishes compact JSON, with no message properties, under the SyncAWS routing key. It is
        /// used both for sync configurations and for other requests such as a log pull.
        /// </summary>
        public static void Send(JObject message) =>
            Channel.BasicPublish("PrileVanExchange", "PrileVan_SyncAWS", null, Encoding.UTF8.GetBytes(message.ToString(Formatting.None)));

        /// <summary>The next message on the queue, or null when none comes within the time.</summary>
        public static JObject Next(string queue, double seconds = 30)
        {
            // Polls every 50 ms instead of subscribing. The do-while still tries once when seconds
            // is 0, which the tests use to check that a queue is empty right now.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            do
            {
                // With auto-acknowledge on, a message that is fetched is removed, so each call
                // returns a different message or null.
                BasicGetResult result = Channel.BasicGet(queue, true);
                if (result != null)
                    return JObject.Parse(Encoding.UTF8.GetString(result.Body.ToArray()));
                Thread.Sleep(50);
            } while (DateTime.Now < end);
            return null;
        }
    }

    static class Sync
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Today's date is recomputed on every read. The service writes one log a day under logs
        /// beside the built program.
        /// </summary>
        public static string LogFile => Path.Combine(Folder, "logs", "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");

        /// <summary>Waits until the day's log holds the text.</summary>
        public static bool Logged(string text, double seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Waits until the file exists and holds the text, or until the time runs out. The read
            // after the loop throws FileNotFoundException if the file never appeared.
            while (!(File.Exists(LogFile) && File.ReadAllText(LogFile).Contains(text)) && DateTime.Now < end)
                Thread.Sleep(50);
            return File.ReadAllText(LogFile).Contains(text);
        }

        /// <summary>Creates the table in the Athena stand-in's database, one row of text columns a values array.</summary>
        public static void Table(string name, string[] columns, params string[][] rows)
        {
            var builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("ATHENA_PG_CONNECTION")
                ?? "Host=localhost;Username=postgres;Password=postgres") { Database = "ars_glue_cat_db_prod" };
            using (var connection = new NpgsqlConnection(builder.ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand($"DROP TABLE IF EXISTS {name}; CREATE TABLE {name} ({string.Join(", ", columns.Select(c => c + " text"))})", connection).ExecuteNonQuery();
                foreach (string[] row in rows)
                {
                    var insert = new NpgsqlCommand($"INSERT INTO {name} VALUES ({string.Join(", ", row.Select((v, i) => "@p" + i))})", connection);
                    for (int i = 0; i < row.Length; i++)
                        insert.Parameters.AddWithValue("p" + i, (object)row[i] ?? DBNull.Value);
                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>A sync configuration due now, from data/sync.json.</summary>
        public static JObject Configuration(int objectId, string query)
        {
            // Starts from data/sync.json beside the built program and gives it a unique ObjectID
            // and Guid; for example, 101 gives {test-101}. Each test's configuration is therefore
            // told apart in the log and on the sync proxy queue.
            JObject config = JObject.Parse(File.ReadAllText(Path.Combine(Folder, "data", "sync.json")));
            config["ObjectID"] = objectId;
            config["Guid"] = "{test-" + objectId + "}";
            config["TagValues"]["Athena Query"] = query;
            // Sets the current hour on the hour, such as 14:00 when run at 14:37. The schedule
            // rules then treat the configuration as due now, whereas the next hour makes it not
            // due.
            config["TagValues"]["Read data only after"] = DateTime.Now.ToString("HH:00");
            return config;
        }

        /// <summary>
        /// Adds a connection; source and target tags are "key=value" pairs joined by '|', every other
        /// tag a connection carries is left empty.
        /// </summary>
        public static void Connect(JObject config, string list, string source, string target, string sourceTags, string targetTags)
        {
            // Every listed key starts empty and is then overwritten from the pairs. A pair splits
            // at its first '=' only, so "Date format=a=b" gives "a=b". A key outside the list is
            // added, and a pair without '=' throws IndexOutOfRangeException.
            JObject Tags(string[] keys, string pairs)
            {
                var tags = new JObject(keys.Select(k => new JProperty(k, "")));
                foreach (string pair in pairs.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    tags[pair.Split('=')[0]] = pair.Split(new[] { '=' }, 2)[1];
                return tags;
            }
            ((JArray)config[list]).Add(new JObject(
                new JProperty("Source", new JObject(new JProperty("Name", source), new JProperty("TagValues", Tags(new[] {
                    "Currency symbol", "Data type", "Date format", "Decimal separator", "JSON Path", "List separator", "Tag name" }, sourceTags)))),
                new JProperty("Target", new JObject(new JProperty("Name", target), new JProperty("TagValues", Tags(new[] {
                    "Defines hierarchical folder at level", "Prefix", "Suffix", "Compare primary key with", "Is primary key",
                    "Element attribute", "Date format", "Decimal separator", "Store in notes" }, targetTags))))));
        }
    }
}
