// Stand-in for the trace library's EventType (not served here): only the two event types the
// service passes to Logger.Log, as the level names the Logger writes.
namespace Sparx.Tools.Trace
{
    public static class EventType
    {
        public const string DEBUG = "DEBUG";
        public const string ERROR = "ERROR";
    }
}
