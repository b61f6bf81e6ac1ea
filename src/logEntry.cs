namespace SyncAWS.Core
{
    /// <summary>
    /// Log entry options; source.lineNumberVisible is the retry counter's starting value for Logger.Log.
    /// </summary>
    class logEntry
    {
        public enum source
        {
            lineNumberVisible = 0
        }
    }
}
