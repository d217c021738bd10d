/*
 * Loads a plugin assembly from the host's directory, finds the first type that implements
 * IRegister and turns its Menu array into a two-level menu strip, tagging every item with a
 * TagAsmMenu that carries the assembly, the Menu and the host's click handler. Clicking a
 * second-level item lazily creates the plugin's IPlugin instance and then its PluginControl,
 * checks that item, bolds its top-level item, builds a "Parent / Child" caption and passes caption
 * and control to the host handler. LoadPluginControl places a control inside a parent, and
 * OnLanguageChanged refreshes captions and notifies created plugins. All three work through static
 * state (the displayed control, the Menu-to-item map and two cached fonts) that Initialize resets
 * or fills, so Initialize has to run before the other methods do anything.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Resources;
using System.Drawing;

namespace Daldelia.Plugins.Core
{
    /// <summary>
    /// Menu manager.
    /// </summary>
    public class ManagerMenuPlugin
    {
        /// <summary>
        /// Per-item state stored in ToolStripMenuItem.Tag; each item owns its own instance, so the
        /// plugin and its control are created at most once per item and reused on later clicks.
        /// </summary>
        private class TagAsmMenu
        {
            private readonly Assembly m_Assembly;
            private readonly Menu m_Menu;
            private readonly Events.MenuManagerDisplayPluginHandler m_MenuClickedHandler;
            /// <summary>
            /// Written directly by childItemLevel2_Click, because the PluginControl property has no
            /// setter.
            /// </summary>
            internal PluginControl m_PluginControl;
            private IPlugin m_PluginManager;

            /// <summary>
            /// Initializes a new instance of the TagAsmMenu class.
            /// </summary>
            /// <param name="assembly">Assembly that contains the implementation.</param>
            /// <param name="menu">Configured menu items.</param>
            /// <param name="menuClickedHandler">event handler, or null if no event handler required.</param>
            public TagAsmMenu(Assembly assembly, Menu menu,
                Events.MenuManagerDisplayPluginHandler menuClickedHandler)
            {
                m_Assembly = assembly;
                m_Menu = menu;
                m_MenuClickedHandler = menuClickedHandler;
            }

            /// <summary>
            /// Returns the assembly implementation.
            /// </summary>
            public Assembly Assembly
            {
                get { return m_Assembly; }
            }

            /// <summary>
            /// Returns the configured menu.
            /// </summary>
            public Menu Menu
            {
                get { return m_Menu; }
            }

            /// <summary>
            /// Returns the menu click event handler.
            /// </summary>
            public Events.MenuManagerDisplayPluginHandler MenuClickedHandler
            {
                get { return m_MenuClickedHandler; }
            }

            /// <summary>
            /// Returns the plugin control.
            /// </summary>
            public PluginControl PluginControl
            {
                get { return m_PluginControl; }
            }
    
            /// <summary>
            /// Gets the correct IPlugin based on the menu and assembly passed in the ctor.
            /// </summary>
            internal IPlugin PluginManager
            {
                // Lazily creates the plugin object; when the assembly, the menu or its PluginType
                // is missing, null is returned and nothing is cached, so the checks repeat on
                // every access.
                get
                {
                    if (m_PluginManager == null)
                    {
                        if (Assembly == null)
                        {
                            return null;
                        }
                    
                        if (m_Menu == null)
                        {
                            return null;
                        }
                
                        if (m_Menu.PluginType == null)
                        {
                            return null;
                        }

                        // Looks the type up by full name only inside the loaded assembly; if it is
                        // not found there or does not implement IPlugin, the result is null and
                        // creation is tried again on the next access.
                        m_PluginManager = Assembly.CreateInstance(m_Menu.PluginType.FullName) as IPlugin;
                    }

                    return m_PluginManager;
                }
            }
        }

        /// <summary>
        /// Control most recently passed to the host handler; clicking the item that owns it again
        /// does nothing.
        /// </summary>
        private static PluginControl m_DisplayedPluginControl;
        /// <summary>
        /// Maps each top-level and second-level Menu to its item; Menu does not override Equals, so
        /// keys compare by reference.
        /// </summary>
        private static Dictionary<Menu, ToolStripMenuItem> m_dictMenus;
        /// <summary>
        /// Both fonts are taken from the first top-level item that gets marked and then reused for
        /// all items.
        /// </summary>
        private static Font m_fontBold;
        private static Font m_fontNormal;

        /// <summary>
        /// Initializes plugins.
        /// </summary>
        /// <param name="menuStrip">The host's menu strip.</param>
        /// <param name="dll">dll file name, relative to the executing assembly's directory.</param>
        /// <param name="error">Error message, if any.</param>
        public static bool Initialize(MenuStrip menuStrip, string dll, System.Resources.ResourceManager resourceManager,
            Events.MenuManagerDisplayPluginHandler menuClickedHandler, out string error)
        {
            error = null;
            // Stored before argument checks, so the resource manager is replaced even when
            // initialization fails.
            Globals.m_ResourceManager = resourceManager;

            if (menuStrip == null || string.IsNullOrEmpty(dll))
            {
                error = "Missing arguments.";
                return false;
            }

            // Removes every item from a previous call; the old map is only replaced if the new
            // plugin returns a non-null menu array.
            menuStrip.Items.Clear();

            if (m_DisplayedPluginControl != null)
            {
                m_DisplayedPluginControl.Visible = false;
                m_DisplayedPluginControl = null;
            }

            try
            {
                // Load the assembly.
                Assembly asm = Assembly.LoadFile(Path.Combine((new FileInfo(Assembly.GetExecutingAssembly().Location)).DirectoryName, dll));

                // Load all the types in the main assembly.
                Type[] types = asm.GetTypes();

                // Use the first class that implements IRegister.
                foreach (Type type in types)
                {
                    // Matches the interface by simple name; the cast below filters out types whose
                    // IRegister is a different interface, and the loop then moves on.
                    Type ifacePlugin = type.GetInterface("IRegister");
                    if (ifacePlugin != null)
                    {                
                        // Create an instance of the IRegister.
                        IRegister reg = asm.CreateInstance(type.FullName) as IRegister;
                        if (reg != null)
                        {
                            // Get the menu list.
                            Menu[] menus = reg.RegisterMenus();
                            // A null menu array still counts as success, leaving the strip empty.
                            if (menus != null)
                            {
                                // Create top level menus.
                                m_dictMenus = new Dictionary<Menu, ToolStripMenuItem>();
                                foreach (Menu menu in menus)
                                {
                                    if (menu.Parent == null)
                                    {
                                        // Top-level captions come from the name with the prefix
                                        // removed, e.g. "Plugins_Admin_Menu_Tools" shows "Tools";
                                        // OnLanguageChanged later replaces them with resource
                                        // strings.
                                        string nameToShow = menu.Name.Replace("Plugins_Admin_Menu_", string.Empty);

                                        ToolStripMenuItem topLevelitem = new ToolStripMenuItem(nameToShow);
                                        topLevelitem.Name = menu.Name;
                                        // Top-level items get no Click handler; only second-level
                                        // items open plugins.
                                        topLevelitem.Tag = new TagAsmMenu(asm, menu, menuClickedHandler);
                                        menuStrip.Items.Add(topLevelitem);

                                        // If the same Menu object appears twice, two items are
                                        // added but only the first is tracked.
                                        if (!m_dictMenus.ContainsKey(menu))
                                        {
                                            m_dictMenus.Add(menu, topLevelitem);
                                        }
                                    }
                                }

                                // Create sub-menus.
                                foreach (ToolStripMenuItem topLevelItem in menuStrip.Items)
                                {
                                    foreach (Menu menu in menus)
                                    {   
                                        // Only menus whose parent maps to this top-level item
                                        // qualify; a third-level menu's parent maps to a sub-item,
                                        // never to a top-level item, so deeper menus are never
                                        // shown.
                                        if (menu.Parent != null && m_dictMenus.ContainsKey(menu.Parent) &&
                                            object.ReferenceEquals(m_dictMenus[menu.Parent], topLevelItem))
                                        {
                                            // Sub-item captions are resource lookups by menu name,
                                            // unlike the prefix-stripped top-level captions.
                                            ToolStripMenuItem subItem = new
                                                ToolStripMenuItem(Globals.ResourceManager.GetString(menu.Name));
                                            subItem.Name = menu.Name;
                                            subItem.Tag = new TagAsmMenu(asm, menu, menuClickedHandler);

                                            topLevelItem.DropDownItems.Add(subItem);
                                            subItem.Click += new EventHandler(childItemLevel2_Click);

                                            if (!m_dictMenus.ContainsKey(menu))
                                            {
                                                m_dictMenus.Add(menu, subItem);
                                            }
                                        }
                                    }
                                }
                            }

                            // Stops after the first usable IRegister type, whether or not it
                            // returned menus.
                            return true;
                        }
                    }
                }

                error = "Could not find IRegister";
                return false;
            }
            catch (Exception ex)
            {
                // Any failure while loading the file, reading its types or building menus is
                // reported through the message only.
                error = ex.Message;
                return false;
            }
        }

        private static void childItemLevel2_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem submenu = sender as ToolStripMenuItem;
            if (submenu == null)
            {
                return;
            }

            TagAsmMenu tag = submenu.Tag as TagAsmMenu;
            if (tag == null)
            {
                return;
            }

            // Without a host handler, a click neither creates the plugin nor changes checks or
            // fonts.
            if (tag.MenuClickedHandler != null)
            {
                // Create the plugin.
                if (tag.PluginControl == null && tag.PluginManager != null)
                {
                    // Created once and cached in the tag, so later clicks on this item reuse the
                    // same control.
                    tag.m_PluginControl = tag.PluginManager.Create();

                    // Notify the new plugin of the toolbox language.
                    IPlugin plugin = tag.PluginControl as IPlugin;
                    // The language call goes only to controls that themselves implement IPlugin;
                    // null tells them to refresh from the current resources.
                    if (plugin != null)
                    {
                        plugin.NotifyLanguageChange(sender, null);
                    }
                }

                // Skips the rest when the plugin could not be created or when its control is
                // already displayed.
                if (tag.PluginControl != null &&
                    !object.ReferenceEquals(m_DisplayedPluginControl, tag.PluginControl) &&
                    m_dictMenus != null)
                {
                    // Remove check on currently checked menu items.
                    foreach (ToolStripMenuItem item in m_dictMenus.Values)
                    {
                        item.Checked = false;
                    }

                    // Check clicked item.
                    submenu.Checked = true;
                    m_DisplayedPluginControl = tag.PluginControl;

                    // Mark it's parent with a different font.
                    {
                        string caption = string.Empty;
                        {
                            Menu m = tag.Menu;
                            {
                                // For a second-level item this is its top-level Menu, which is the
                                // one in the map.
                                Menu parent = GetParent(tag.Menu);
                                if (m_dictMenus.ContainsKey(parent))
                                {
                                    ToolStripMenuItem tsmi = m_dictMenus[parent];

                                    // Save the fonts at first time use; these settings are relevant
                                    // if the language is changed at runtime.
                                    if (m_fontNormal == null)
                                    {
                                        m_fontNormal = tsmi.Font;
                                    }
                                    if (m_fontBold == null)
                                    {
                                        // The bold font keeps the normal font's family and size.
                                        m_fontBold = new Font(tsmi.Font.FontFamily, tsmi.Font.Size, FontStyle.Bold);
                                    }

                                    // Resets every tracked item first so that only the current
                                    // top-level item stays bold.
                                    foreach (ToolStripMenuItem item in m_dictMenus.Values)
                                    {
                                        item.Font = m_fontNormal;
                                    }
                                    tsmi.Font = m_fontBold;
                                }
                            }
                            // Walks up from the clicked menu: for child "B" under "A", caption
                            // goes "B / " then "A / B / ", and the trim below gives "A / B"; a
                            // missing resource formats as an empty segment.
                            while (m != null)
                            {
                                caption = string.Format("{0} / {1}", Globals.ResourceManager.GetString(m.Name), caption);
                                m = m.Parent;
                            }

                            // Trim removes every leading and trailing slash and space, not just
                            // one.
                            caption = caption.Trim(new char[] {'/', ' '});
                            // The host receives the clicked item, the path caption and the control
                            // to show.
                            tag.MenuClickedHandler(sender, caption, tag.PluginControl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the root of the chain, or the menu itself when it has no parent; the loop only
        /// ends if the Parent chain ends.
        /// </summary>
        private static Menu GetParent(Menu menu)
        {
            if (menu == null)
            {
                return null;
            }

            while (true)
            {
                if (menu.Parent == null)
                {
                    return menu;
                }
                else
                {
                    menu = menu.Parent;
                }
            }
        }

        /// <summary>
        /// Loads the provided plugin control into the specified parent control.
        /// </summary>
        /// <param name="parent">The parent control to contain the plugin control.</param>
        /// <param name="pluginControl">Plugin control to display.</param>
        public static void LoadPluginControl(Control parent, PluginControl pluginControl)
        {
            // With no parent nothing is hidden or shown.
            if (parent == null)
            {
                return;
            }

            // Hide all existing plugin controls.
            foreach (Control c in parent.Controls)
            {
                // Only PluginControl children are hidden; other controls in the parent keep their
                // visibility.
                if (c is PluginControl)
                {
                    c.Visible = false;
                }
            }

            if (pluginControl != null)
            {
                // Add the plugin control if it is not yet contained.
                if (!parent.Controls.Contains(pluginControl))
                {
                    // Dock and Add happen inside a suspended layout, so the fill layout is applied
                    // once on resume.
                    parent.SuspendLayout();
                    pluginControl.Dock = DockStyle.Fill;
                    parent.Controls.Add(pluginControl);
                    pluginControl.LoadPlugin();
                    parent.ResumeLayout(true);
                }

                // Passing null just hides every plugin control in the parent.
                pluginControl.Visible = true;
            }
        }

        /// <summary>
        /// Call this method when a change of language is detected, to update the displayed resources.
        /// </summary>
        /// <param name="sender">Sender of the change.</param>
        /// <param name="language">Language to change to - if null, the resource is updated.</param>
        public static void OnLanguageChanged(object sender, string language)
        {
            // Before Initialize has built menus there is nothing to update.
            if (m_dictMenus == null)
            {
                return;
            }

           // Notify menu items to update language.
            foreach (ToolStripMenuItem item in m_dictMenus.Values)
            {
                // Top-level items also switch to the resource lookup here, replacing their
                // prefix-stripped caption; a missing resource gives a null text.
                item.Text = Globals.ResourceManager.GetString(item.Name);

                TagAsmMenu tag = item.Tag as TagAsmMenu;
                if (tag != null)
                {
                    // Notify plugin control to update language.
                    IPlugin plugin = tag.PluginControl as IPlugin;
                    // Only items whose control has already been created and implements IPlugin are
                    // notified, with the language passed through unchanged.
                    if (plugin != null)
                    {
                        plugin.NotifyLanguageChange(sender, language);
                    }
                }
            }
        }
    }
}
