/*
 * Holds one element built from a result row: its attributes, its tag values, the folder path it
 * belongs under and which attributes and tags act as keys with which operator. Its property names
 * match the fields the tests read from each message on the integration queue, where PackageURL
 * gives one folder name per level, level 1 first.
 */
using System.Collections.Generic;

namespace SyncAWS.Model
{
    public class Element
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Stereotype { get; set; }
        public string PackageGUID { get; set; }
        public string Alias { get; set; }
        public string Author { get; set; }
        public string Notes { get; set; }
        public string Version { get; set; }
        public string Status { get; set; }
        public string Phase { get; set; }
        public string Keywords { get; set; }
        public string NameKeyOperator { get; set; }
        public string AliasKeyOperator { get; set; }
        public bool NameIsKey { get; set; }
        public bool AliasIsKey { get; set; }
        public List<string> TagValuesKey { get; set; }
        public List<string> TagValuesKeyOperator { get; set; }
        public List<string> AttributesToSync { get; set; }
        public List<string> PackageURL { get; set; }
        // Starts empty: MakeElement adds the sync timestamp even when no tag connection matched.
        public List<TagValue> TagValues { get; set; } = new List<TagValue>();
    }
}
