/*
 * One element's sync settings as sent to the SyncAWS queue: tag values such as the query and
 * schedule, and connections whose source ports read result fields and whose target ports fill
 * attributes or tag values.
 */
using System.Collections.Generic;

namespace SyncAWS.Model
{
    public class SyncConfiguration
    {
        public int ObjectID { get; set; }
        public string Guid { get; set; }
        public string Stereotype { get; set; }
        public Dictionary<string, string> TagValues { get; set; }
        public List<Connection> AttributeConnections { get; set; }
        public List<Connection> TagValueConnections { get; set; }

        public class Connection
        {
            public PortReading Source { get; set; }
            public PortReading Target { get; set; }
        }
    }
}
