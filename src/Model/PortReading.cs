using System.Collections.Generic;

namespace SyncAWS.Model
{
    /// <summary>
    /// One end of a connection: the port's name and its tag values.
    /// </summary>
    public class PortReading
    {
        public string Name { get; set; }
        public Dictionary<string, string> TagValues { get; set; }
    }
}
