using System;
using System.Resources;
using System.Windows.Forms;

namespace Daldelia.Plugins.Core
{
    /// <summary>
    /// Menu item.
    /// </summary>
    public class Menu
    {
        private int m_Order;
        private Menu m_Parent;
        private Type m_PluginType;
        private string m_Name;
        
        /// <summary>
        /// Initializes a new instance of the Menu class.
        /// </summary>
        /// <param name="parent">Parent menu, or null if no parent.</param>
        /// <param name="order">Menu sorting order if parent is not null, otherwise ignored.</param>
        /// <param name="name">Menu name; the resource identifier must be in the MenuManager namespace.</param>
        /// <param name="pluginType">Plugin type to be displayed in the control's parent if the menu is clicked.</param>
        public Menu(Menu parent, int order, string name, Type pluginType)
        {
            // Order is stored but never read when menus are built; items appear in the order
            // RegisterMenus returns them.
            m_Order = order;
            // Parent links must not form a loop, as walking up the parents never stops on a cycle.
            m_Parent = parent;
            m_PluginType = pluginType;
            // For a sub-menu the name is also the resource key for its caption; a top-level name
            // is shown with the "Plugins_Admin_Menu_" prefix removed.
            m_Name = name;
         }

        /// <summary>
        /// Returns the order of this menu in its parent menu item; defaults to 0.
        /// </summary>
        public int Order
        {
            get { return m_Order; }
        }

        /// <summary>
        /// Returns the parent of this menu, if any.
        /// </summary>
        public Menu Parent
        {
            get { return m_Parent; }
        }

        /// <summary>
        /// Returns the plugin type, or null if no plugin associated.
        /// </summary>
        public Type PluginType
        {
            get { return m_PluginType; }
        }

        /// <summary>
        /// Returns the menu name.
        /// </summary>
        public string Name
        {
            get { return m_Name; }
        }
    }
}
