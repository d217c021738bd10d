using System.Windows.Forms;

namespace Daldelia.Plugins.Core
{
    /// <summary>
    /// Application events.
    /// </summary>
    public abstract class Events
    {
        ///<summary>
        /// Occurs when a plugin requests to send a message by its name.
        ///</summary>
        public static event SendMessageHandler SendMessage;

        /// <summary>
        /// Calls all attached handlers.
        /// </summary>
        public static void OnSendMessage(string command, object[] args)
        {
            // The check and call read the event field twice, so a handler removed between them on
            // another thread can make the call fail.
            if (SendMessage != null)
            {
                // Handlers run in the order they were attached; an exception from one stops the
                // rest and reaches the caller.
                SendMessage(command, args);
            }
        }

        /// <summary>
        /// Represents the method that will handle the MenuManager dispaly plugin event.
        /// </summary>
        public delegate void MenuManagerDisplayPluginHandler(object sender, string location, PluginControl plugin);

        /// <summary>
        /// Represents the method that will handle the SendMessage event.
        /// </summary>
        public delegate void SendMessageHandler(string command, object[] args);
    }
}
