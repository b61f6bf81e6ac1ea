/*
 * Kinds of request a SyncParameters message names in MessageType.
 */
namespace SyncAWS.Model
{
    public class Message
    {
        public enum Mode
        {
            GET_PARAMETERS,
            SET_EXECUTION_TIME
        }
    }
}
