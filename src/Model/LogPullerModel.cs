/*
 * Reply carrying one module's zipped logs as hex text for an element.
 */
namespace SyncAWS.Model
{
    public class LogPullerModel
    {
        public int ElementObjID { get; set; }
        public string ModuleName { get; set; }
        public string BinContent { get; set; }
    }
}
