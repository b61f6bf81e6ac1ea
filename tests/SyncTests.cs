using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SyncAWS.Tests
{
    public class SyncTests
    {
        [Fact]
        public void SyncSendsOneElementPerRowThenTheLastReadTime()
        {
            // ORDER BY name in the query fixes the order in which elements arrive: db01 first,
            // then web01.
            Sync.Table("sync_servers", new[] { "name", "alias", "env" }, new[] { "db01", "database", "dev" }, new[] { "web01", "frontend", "prod" });
            JObject config = Sync.Configuration(101, "SELECT * FROM sync_servers ORDER BY name");
            // Name gets the prefix srv- and is folder level 2, while env is level 1. So PackageURL
            // lists level 1 first, then the prefixed name, as in ["dev", "srv-db01"].
            Sync.Connect(config, "AttributeConnections", "name", "Name", "JSON Path=name", "Element attribute=Name|Prefix=srv-|Defines hierarchical folder at level=2");
            Sync.Connect(config, "AttributeConnections", "alias", "Alias", "JSON Path=alias", "Element attribute=Alias");
            Sync.Connect(config, "TagValueConnections", "env", "Environment", "JSON Path=env", "Defines hierarchical folder at level=1");
            using (new RunningService())
            {
                Broker.Send(config);
                // One element arrives per row, in query order.
                foreach (var (name, alias, env) in new[] { ("srv-db01", "database", "dev"), ("srv-web01", "frontend", "prod") })
                {
                    JObject element = Broker.Next(Broker.Integration);
                    Assert.Equal(name, (string)element["Name"]);
                    Assert.Equal(alias, (string)element["Alias"]);
                    Assert.Equal("Server", (string)element["Stereotype"]);
                    Assert.Equal(new[] { env, name }, element["PackageURL"].ToObject<string[]>());
                    // The connected tag comes first and Last sync is appended last.
                    Assert.Equal(new[] { "Environment", "Last sync" }, element["TagValues"].Select(t => (string)t["Tag"]));
                    Assert.Equal(env, (string)element["TagValues"][0]["Value"]);
                }
                // After all of a configuration's elements, one message sets its Last read at tag.
                JObject lastRead = Broker.Next(Broker.SyncProxy);
                Assert.Equal(101, (int)lastRead["ObjectID"]);
                Assert.Equal("Last read at", (string)lastRead["TagName"]);
                // The time is cut to the hour: a run at 14:37 expects a value ending in 14:00:00.
                Assert.Equal(DateTime.Now.ToString("dd/MM/yyyy HH:00:00"), (string)lastRead["TagValue"]);

                // With no expressions, the raw rows after the header row, from every page of results.
                JObject raw = Sync.Configuration(105, "SELECT 'srv' || n AS name FROM generate_series(1, 1001) n");
                // Leaving expression 1 empty leaves the rows untransformed, so the JSON Path reads
                // Athena's own row shape.
                raw["TagValues"]["JSONata expression 1"] = "";
                Sync.Connect(raw, "AttributeConnections", "name", "Name", "JSON Path=Data[0].VarCharValue", "Element attribute=Name");
                Broker.Send(raw);
                // 1001 rows plus the header make 1002, more than one 1000-row page. The first page
                // brings srv1 to srv999, and the second, starting at NextToken "1000", brings
                // srv1000 and srv1001, still in order.
                for (int n = 1; n <= 1001; n++)
                    Assert.Equal("srv" + n, (string)Broker.Next(Broker.Integration)["Name"]);
                Assert.Equal(105, (int)Broker.Next(Broker.SyncProxy)["ObjectID"]);
                // A zero wait still polls once, which proves no extra element came.
                Assert.Null(Broker.Next(Broker.Integration, 0));
            }
        }

        [Fact]
        public void CsvModeWritesTheRowsToAFileNamedFromTheStereotype()
        {
            string folder = Path.Combine(Path.GetTempPath(), "syncaws-csv-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // "dev;test" contains the CSV separator on purpose.
            Sync.Table("csv_servers", new[] { "name", "env" }, new[] { "db01", "dev;test" }, new[] { "web01", "prod" });
            JObject config = Sync.Configuration(102, "SELECT * FROM csv_servers ORDER BY name");
            // The file name uses the stereotype's part after "::", so Server1.csv is expected.
            config["TagValues"]["Stereotype"] = "Profile::Server";
            Sync.Connect(config, "AttributeConnections", "name", "Name", "JSON Path=name", "Element attribute=Name");
            // Makes the Environment tag a primary key; the file checked below still shows it as a
            // plain column after Name, Type and Stereotype.
            Sync.Connect(config, "TagValueConnections", "env", "Environment", "JSON Path=env", "Is primary key=True");
            using (var service = new RunningService())
            {
                // These fields are changed after start, and the test still sees them take effect.
                // This shows that the mode and folder are read when the message is handled, not at
                // start.
                service.cm.OPERATION_MODE = "CSV";
                service.cm.CSV_GENERATION_FOLDER = folder;
                Broker.Send(config);
                Assert.NotNull(Broker.Next(Broker.SyncProxy));
                // Columns are separated by ';'. A value that contains ';' is wrapped in single
                // quotes, as in 'dev;test'.
                Assert.Equal(new[] { "Name;Type;Stereotype;Environment", "db01;Class;Profile::Server;'dev;test'", "web01;Class;Profile::Server;prod" },
                    File.ReadAllLines(Path.Combine(folder, "Server1.csv")));
                // In CSV mode no element goes to the integration queue, though the last read time
                // is still sent.
                Assert.Null(Broker.Next(Broker.Integration, 0));
            }
        }

        [Fact]
        public void RelationsArriveOnTheTraceabilityQueue()
        {
            Sync.Table("rel_servers", new[] { "name", "targets" }, new[] { "api01", "[\"db01\"]" }, new[] { "web01", "[\"db01\",\"cache01\"]" });
            JObject config = Sync.Configuration(103, "SELECT * FROM rel_servers ORDER BY name");
            // The prefilter skips the header row and turns each row into an object holding source,
            // targets and the connector tags.
            config["TagValues"]["JSONata prefilter"] = "ResultSet.Rows[[1..1000]].{\"source\": Data[0].VarCharValue, \"targets\": Data[1].VarCharValue, " +
                "\"TagValuesConnector\": [{\"Tag\": \"Sync timestamp tag\", \"Value\": \"Last linked\"}, {\"Tag\": \"Kind\", \"Value\": \"depends\"}]}";
            // These two tags make the service read the targets field as JSON text. The postfilter
            // then finds the parsed list under relationships; for example,
            // "[\"db01\",\"cache01\"]" becomes two names.
            config["TagValues"]["Data as json string"] = "True";
            config["TagValues"]["Key name as json string"] = "targets";
            config["TagValues"]["JSONata postfilter"] = "$.{\"source\": source, \"relationships\": relationships, \"TagValuesConnector\": TagValuesConnector}";
            using (new RunningService())
            {
                Broker.Send(config);
                foreach (var (source, targets) in new[] { ("api01", new[] { "db01" }), ("web01", new[] { "db01", "cache01" }) })
                {
                    JObject relation = Broker.Next(Broker.Traceability);
                    Assert.Equal(source, (string)relation["source"]);
                    Assert.Equal(targets, relation["relationships"].ToObject<string[]>());
                    JToken[] tags = relation["TagValuesConnector"].ToArray();
                    // The tag entry named Sync timestamp tag comes back renamed to its value, Last
                    // linked, and holds the link time. Kind passes through unchanged.
                    Assert.Equal(new[] { "Last linked", "Kind" }, tags.Select(t => (string)t["Tag"]));
                    DateTime linked = DateTime.ParseExact((string)tags[0]["Value"], "dd/MM/yyyy HH:mm:ss", null);
                    // The link time must fall within the last minute, in dd/MM/yyyy HH:mm:ss.
                    Assert.InRange(linked, DateTime.Now.AddMinutes(-1), DateTime.Now);
                    Assert.Equal("depends", (string)tags[1]["Value"]);
                }
            }
        }

        [Fact]
        public void ConfigurationsThatFailARuleSendNothing()
        {
            Sync.Table("rules_servers", new[] { "name" }, new[] { "web01" });
            var configs = new Dictionary<int, JObject>();
            for (int id = 201; id <= 208; id++)
            {
                configs[id] = Sync.Configuration(id, "SELECT * FROM rules_servers");
                // The prefix c plus the id shows which configuration produced each element name.
                Sync.Connect(configs[id], "AttributeConnections", "name", "Name", "JSON Path=name", "Element attribute=Name|Prefix=c" + id + "-");
            }
            // 201 queries a table that does not exist, and PostgreSQL's error reaches the log.
            configs[201]["TagValues"]["Athena Query"] = "SELECT * FROM missing_rules_table";
            // 202's expression does not parse.
            configs[202]["TagValues"]["JSONata expression 1"] = "ResultSet.Rows[[1..";
            // 203 leaves a required tag empty.
            configs[203]["TagValues"]["Object Type"] = "";
            // 204 puts two connections at the same folder level, 3.
            Sync.Connect(configs[204], "AttributeConnections", "name", "Alias", "JSON Path=name", "Element attribute=Alias|Defines hierarchical folder at level=3");
            Sync.Connect(configs[204], "TagValueConnections", "name", "Host", "JSON Path=name", "Defines hierarchical folder at level=3");
            // 205 may read only from the next hour on, so it is not yet due.
            configs[205]["TagValues"]["Read data only after"] = DateTime.Now.AddHours(1).ToString("HH:00");
            // 206 was already read in this hour, so it is not due again yet.
            configs[206]["TagValues"]["Last read at"] = DateTime.Now.ToString("dd/MM/yyyy HH:00:00");
            // Read an hour ago, every hour: due again.
            configs[207]["TagValues"]["Last read at"] = DateTime.Now.AddHours(-1).ToString("dd/MM/yyyy HH:00:00");
            // Read yesterday five minutes into this hour, every day: due again in this hour.
            configs[208]["TagValues"]["Last read at"] = DateTime.Now.AddDays(-1).ToString("dd/MM/yyyy HH:05:00");
            configs[208]["TagValues"]["Synchronize units"] = "Days";
            using (new RunningService())
            {
                foreach (JObject config in configs.Values)
                    Broker.Send(config);
                var lastReads = new List<int>();
                // Reads last read times until 208's arrives; 208 was sent last.
                while (!lastReads.Contains(208))
                    lastReads.Add((int)Broker.Next(Broker.SyncProxy)["ObjectID"]);
                // None of these configurations may report a read. 202 is checked only through its
                // logged JSONata error.
                Assert.Empty(lastReads.Intersect(new[] { 201, 203, 204, 205, 206 }));
                // A zero wait is enough because, as in the first test, each configuration's
                // elements are published before its last read time.
                Assert.Equal("c207-web01", (string)Broker.Next(Broker.Integration, 0)["Name"]);
                Assert.Equal("c208-web01", (string)Broker.Next(Broker.Integration, 0)["Name"]);
                Assert.Null(Broker.Next(Broker.Integration, 0));
                // Each failing rule leaves its own message in the day's log.
                Assert.True(Sync.Logged("relation \"missing_rules_table\" does not exist"));
                Assert.True(Sync.Logged("TransformJsonWithJsonataNative-Exception: System.InvalidOperationException: Expected \"]\" before end of expression"));
                Assert.True(Sync.Logged("Please fill tag value: Object Type for SyncAWS element with guid: {test-203}"));
                Assert.True(Sync.Logged("hierarchical folder at level can't have repeated values: 3"));
                Assert.True(Sync.Logged("valid syncronize values for element with Guid: {test-205}"));
                Assert.True(Sync.Logged("valid syncronize values for element with Guid: {test-206}"));
            }
        }

        [Fact]
        public void ElementRulesShapeAttributesAndTagValues()
        {
            // A single row carries every value shape that the element rules convert.
            Sync.Table("element_servers", new[] { "name", "alias", "env", "cost", "created", "list", "opened", "stamp", "nested" },
                new[] { "web01", "w1", "prod", "$12.5", "2026-01-02 10:00", "[\"a\",\"b\"]", "02/01/2026 10:00", "1767355200", "[{\"t\":[\"a\",\"b\"]},{\"t\":[\"c\"]}]" });
            JObject config = Sync.Configuration(104, "SELECT * FROM element_servers");
            // $eval turns the list and nested columns from JSON text into arrays, so the list
            // paths below can walk them.
            config["TagValues"]["JSONata expression 1"] = "ResultSet.Rows[[1..1000]].{\"name\": Data[0].VarCharValue, \"alias\": Data[1].VarCharValue, " +
                "\"env\": Data[2].VarCharValue, \"cost\": Data[3].VarCharValue, \"created\": Data[4].VarCharValue, \"list\": $eval(Data[5].VarCharValue), " +
                "\"opened\": Data[6].VarCharValue, \"stamp\": Data[7].VarCharValue, \"nested\": $eval(Data[8].VarCharValue)}";
            // The prefix and suffix wrap the name, giving srv-web01-x. Is primary key without a
            // compare operator gives NameIsKey true with "=".
            Sync.Connect(config, "AttributeConnections", "name", "Name", "JSON Path=name", "Element attribute=Name|Prefix=srv-|Suffix=-x|Is primary key=True");
            // A compare operator without Is primary key still comes through as AliasKeyOperator
            // LIKE, while AliasIsKey stays false.
            Sync.Connect(config, "AttributeConnections", "alias", "Alias", "JSON Path=alias", "Element attribute=Alias|Compare primary key with=LIKE");
            // The currency symbol is stripped and the '.' separator becomes ',', turning "$12.5"
            // into "12,5". Store in notes puts that in Notes and leaves Value null.
            Sync.Connect(config, "TagValueConnections", "cost", "Cost", "JSON Path=cost|Data type=String|Decimal separator=.|Date format=n/a|Currency symbol=$",
                "Decimal separator=,|Store in notes=True|Is primary key=True|Compare primary key with=LIKE");
            Sync.Connect(config, "TagValueConnections", "env", "Environment", "JSON Path=env", "");
            // A string read with dd/MM/yyyy HH:mm is rewritten in the target's yyyy-MM-dd format.
            Sync.Connect(config, "TagValueConnections", "opened", "Created", "JSON Path=opened|Data type=String|Date format=dd/MM/yyyy HH:mm",
                "Date format=yyyy-MM-dd|Is primary key=True|Compare primary key with=BETWEEN");
            // A Date value given with no source format is still read, and is written as
            // dd.MM.yyyy.
            Sync.Connect(config, "TagValueConnections", "created", "Day", "JSON Path=created|Data type=Date", "Date format=dd.MM.yyyy");
            Sync.Connect(config, "TagValueConnections", "opened", "Opened", "JSON Path=opened|Data type=Datetime|Date format=dd/MM/yyyy HH:mm", "Date format=yyyy-MM-dd");
            // A Unix timestamp is written in the target's yyyy-MM-dd format like the other date
            // tags.
            Sync.Connect(config, "TagValueConnections", "stamp", "Stamp", "JSON Path=stamp|Data type=Unix timestamp", "Date format=yyyy-MM-dd");
            // The path's [n] walks the array, and the items are joined with the separator:
            // ["a","b"] gives "a,b".
            Sync.Connect(config, "TagValueConnections", "list", "Items", "JSON Path=.list[n]|List separator=,", "");
            // Two levels of indexes flatten nested arrays in order: [{"t":["a","b"]},{"t":["c"]}]
            // gives "a,b,c".
            Sync.Connect(config, "TagValueConnections", "nested", "Nested", "JSON Path=.nested[n].t[m]|List separator=,", "");
            using (new RunningService())
            {
                Broker.Send(config);
                JObject element = Broker.Next(Broker.Integration);
                Assert.Equal("srv-web01-x", (string)element["Name"]);
                Assert.True((bool)element["NameIsKey"]);
                Assert.Equal("=", (string)element["NameKeyOperator"]);
                Assert.False((bool)element["AliasIsKey"]);
                Assert.Equal("LIKE", (string)element["AliasKeyOperator"]);
                Assert.Equal(new[] { "Name", "Alias" }, element["AttributesToSync"].ToObject<string[]>());
                Assert.Equal(new[] { "Cost", "Created" }, element["TagValuesKey"].ToObject<string[]>());
                Assert.Equal(new[] { "LIKE", "=" }, element["TagValuesKeyOperator"].ToObject<string[]>());
                var tags = element["TagValues"].ToDictionary(t => (string)t["Tag"]);
                // The tags follow the order of TagValueConnections, with Last sync added at the
                // end.
                Assert.Equal(new[] { "Cost", "Environment", "Created", "Day", "Opened", "Stamp", "Items", "Nested", "Last sync" }, tags.Keys);
                Assert.Equal("12,5", (string)tags["Cost"]["Notes"]);
                Assert.Null((string)tags["Cost"]["Value"]);
                // A connection with no target tags copies the value unchanged.
                Assert.Equal("prod", (string)tags["Environment"]["Value"]);
                Assert.Equal("2026-01-02", (string)tags["Created"]["Value"]);
                Assert.Equal("02.01.2026", (string)tags["Day"]["Value"]);
                Assert.Equal("2026-01-02", (string)tags["Opened"]["Value"]);
                Assert.Equal("2026-01-02", (string)tags["Stamp"]["Value"]);
                Assert.Equal("a,b", (string)tags["Items"]["Value"]);
                Assert.Equal("a,b,c", (string)tags["Nested"]["Value"]);
            }
        }
    }
}
