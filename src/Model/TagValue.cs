/*
 * One element tag; Store in notes puts the value in Notes instead.
 */
namespace SyncAWS.Model
{
    public class TagValue
    {
        public string Tag { get; set; }
        public string Value { get; set; }
        public string Notes { get; set; }
    }
}
