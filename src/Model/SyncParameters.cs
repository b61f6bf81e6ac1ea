/*
 * Message fields for a request or a tag update on one object. The tests read its ObjectID, TagName
 * and TagValue from the sync proxy queue, as in Last read at. PortRule pairs a source with a
 * target stereotype.
 */
using System.Collections.Generic;

namespace SyncAWS.Model
{
    public class SyncParameters
    {
        public string TagName { get; set; }
        public string TagValue { get; set; }
        public string Stereotype { get; set; }
        public string RoutingKey { get; set; }
        public string QueueName { get; set; }
        public string ProductName { get; set; }
        public int ObjectID { get; set; }
        public Message.Mode MessageType { get; set; }
        public List<PortRule> PortRules { get; set; }

        public class PortRule
        {
            public string StereotypeSource { get; set; }
            public string StereotypeTarget { get; set; }
        }
    }
}
