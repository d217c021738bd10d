/*
 * Describes an action a provider offers, such as a labelled link with an icon. For
 * OpenUrlInBrowser, the helpers in BaseSubtitleProvider put the URL in Tag, which is typed object
 * so other actions can carry other data.
 */
using System;
using System.Drawing;

namespace Daldelia.Plugins.SubtitleProvider.Types
{
    public class SubtitleAction
    {
        public enum ActionType
        {
            OpenUrlInBrowser,
            // Each plugin has to implement this type separately.
            PluginSpecific
        }
        
        public string Id
        {
            get;
            set;
        }

        public string Text
        {
            get;
            set;
        }

        public ActionType Action
        {
            get;
            set;
        }
        
        public object Tag
        {
            get;
            set;
        }

        public Image Icon
        {
            get;
            set;
        }
    }
}
