using Daldelia.Plugins.Core;

namespace Daldelia.Plugins.Admin
{
    /// <summary>
    /// Registers the admin menus: Admin, with the Subtitles and Payments pages under it.
    /// </summary>
    public class Register : IRegister
    {
        #region IRegister Members

        public Menu[] RegisterMenus()
        {
            Menu admin = new Menu(null, 0, "Plugins_Admin_Menu_Admin", null);

            return new Menu[] {
                admin,
                new Menu(admin, 0, "Plugins_Admin_Menu_Subtitles", typeof(Subtitles)),
                new Menu(admin, 1, "Plugins_Admin_Menu_Payments", typeof(Payments)),
            };
        }

        #endregion
    }
}
