namespace Daldelia.Plugins.Core
{
    /// <summary>
    /// Plugins must implement this interface and must be compiled into a single dll.
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// This method will be called when the user clicks on the menu assigned for this plugin.
        /// </summary>
        PluginControl Create();

        /// <summary>
        /// This method will be called each time the language is changed.
        /// </summary>
        /// <param name="sender">Initiator of the change.</param>
        /// <param name="language">Language that was changed to; if this value is null,
        /// the existing language resoure has been updated.</param>
        void NotifyLanguageChange(object sender, string language);
    }

    /// <summary>
    /// Each plugin must implement this interface and return a menu structure. All menu names must be
    /// placed in the resource "MenuManager". All menus must contain a unique key.
    /// </summary>
    public interface IRegister
    {
        /// <summary>
        /// Returns a list of menu items.
        /// </summary>
        Menu[] RegisterMenus();
    }
}
