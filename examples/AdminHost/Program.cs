// A short example host for the admin plug-ins (009) on the plug-in core (010): it stands in for the host
// program that loads them. Its sign-in is a plain stand-in: a new session with the Administrator role.
using System;
using System.Configuration;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using Daldelia.Plugins.Core;

namespace AdminHost
{
    public class FrmHost : Form
    {
        private readonly MenuStrip menuStrip = new MenuStrip();
        private readonly Label lblCaption = new Label();
        private readonly Panel pnlPlugin = new Panel();

        public FrmHost()
        {
            Text = "Daldelia admin";
            Size = new Size(1240, 800);
            lblCaption.Dock = DockStyle.Top;
            lblCaption.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
            lblCaption.Height = 28;
            pnlPlugin.Dock = DockStyle.Fill;
            Controls.Add(pnlPlugin);
            Controls.Add(lblCaption);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;

            Globals.OnInit(ConfigurationManager.AppSettings["SubtitlesClientURL"]);
            Globals.OnUserLogIn(Guid.NewGuid(), new string[] { Role.Administrator });
            Daldelia.Plugins.Core.Events.SendMessage += new Daldelia.Plugins.Core.Events.SendMessageHandler(Events_SendMessage);

            string error;
            if (!ManagerMenuPlugin.Initialize(menuStrip, "Daldelia.Plugins.Admin.dll", new ResourceManager("AdminHost.MenuManager", typeof(FrmHost).Assembly),
                new Daldelia.Plugins.Core.Events.MenuManagerDisplayPluginHandler(DisplayPlugin), out error))
            {
                lblCaption.Text = error;
            }
        }

        private void DisplayPlugin(object sender, string location, PluginControl plugin)
        {
            lblCaption.Text = location;
            ManagerMenuPlugin.LoadPluginControl(pnlPlugin, plugin);
        }

        private void Events_SendMessage(string command, object[] args)
        {
            if (command == "FrmDetails")
                MessageBox.Show(this, string.Format("Subtitle {0}", args[0]), "Details");
        }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new FrmHost());
        }
    }
}
