/*
 * Declares two delegate signatures: one for log messages, one passing a string-keyed result
 * dictionary.
 */
namespace Daldelia.Lib.Types
{
    public abstract class EventHandler
    {
        public delegate void WriteLogHandler(object sender, string message);

        public delegate void JaltaNoEventHandler(object sender, System.Collections.Generic.Dictionary<string, object> result);
    }
}
