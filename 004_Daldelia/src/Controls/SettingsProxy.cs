/*
 * Provides a settings panel where the user picks either the system proxy or a custom address, port
 * and local-bypass option, and can test a connection through that proxy. Translate sets the
 * localized texts and lays out the address row, and it runs again whenever the language changes.
 * The test handler builds a proxy from the chosen option and installs it with SetProxy. It then
 * pings the server, clearing the global contact flag and disabling the button only for the
 * duration of the ping.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Daldelia.Properties;
using Daldelia.Log;
using Elegant.Ui;

namespace Daldelia.Controls
{
  public class SettingsProxy : BaseSettings
	{
		private System.ComponentModel.IContainer components = null;
    private MyRadioButton rbSystemProxy;
    private MyRadioButton rbCustomProxy;
    private System.Windows.Forms.Label label1;
    private Elegant.Ui.TextBox txtAddress;
    private System.Windows.Forms.Label label2;
    private Elegant.Ui.TextBox txtPort;
    private MyCheckBox cbBypassLocal;
    private Daldelia.Controls.Button.Button btnTest;
    private NiceLine niceLine1;
    private System.Windows.Forms.Label label3;

    public SettingsProxy( BaseForm parent )
			: base( parent )
		{
      InitializeComponent();

      // -- subscribe to events --
      Globals.Events.LanguageChanged += new AppEvents.LanguageChangedDelegate( Events_LanguageChanged );
		}

    public override void Translate()
    {
      base.Translate();

      label1.Text = Translation.Settings_Panel_ProxySettings_Address;
      label2.Text = Translation.Settings_Panel_ProxySettings_Port;
      label3.Text = Translation.Settings_Panel_ProxySettings_Note;
      rbSystemProxy.Text = Translation.Settings_Panel_ProxySettings_UseSystemSettings;
      rbCustomProxy.Text = Translation.Settings_Panel_ProxySettings_UseCustomSettings;
      cbBypassLocal.Text = Translation.Settings_Panel_ProxySettings_BypassLocal;
      btnTest.Text = Translation.Settings_Panel_ProxySettings_Button_TestConnection;

      // Labels are AutoSize, so their width follows the translated text and each control is placed
      // after the previous one's right edge; e.g. label1 at 56 with width 48 ends at 104, so
      // txtAddress starts at 108.
      txtAddress.Left = label1.Right + 4;
      label2.Left = txtAddress.Right + 40;
      txtPort.Left = label2.Right + 4;

      Daldelia.Controls.Button.Button.MakeSameWidth( btnTest );
    }

    public override System.Drawing.Image Icon
		{
			get
			{
				return Resources.SettingsShell;
			}
		}

    public override string Title
    {
      get
      {
        return Translation.Settings_Panel_SettingsPlugins_Proxy;
      }
    }

    private void Events_LanguageChanged( object sender, string language )
    {
      Translate();
    }

    public override bool LoadSettings( out string error )
    {
      try
      {
        error = null;

        return true;
      }
      catch( Exception err )
      {
        error = err.Message;
        return false;
      }
    }


    public override bool SaveSettings( bool quietMode, out string error )
    {
      error = null;

      try
      {
        return true;
      }
      catch( Exception err )
      {
        error = err.Message;
        return false;
      }
    }

    protected override void OnResize( EventArgs e )
    {
      base.OnResize( e );

      // Gives the line equal margins on both sides; e.g. a left of 17 in a 761-wide panel gives a
      // width of 727.
      niceLine1.Width = this.Width - (2 * niceLine1.Left);
    }

    private void btnTest_Click( object sender, EventArgs e )
    {
      try
      {
        System.Net.IWebProxy proxy = null;

        // If neither radio button is checked, proxy stays null and null is passed to SetProxy.
        if( rbSystemProxy.Checked )
        {
          proxy = MyUtility.Proxy.CrateSystemDefault();
        }
        else if( rbCustomProxy.Checked )
        {
          string address = txtAddress.Text.Trim();
          if( string.IsNullOrEmpty( address ) )
          {
            ParentBaseForm.ShowWarning( Translation.Settings_Panel_ProxySettings_Warning_MissingProxyAddress );
            return;
          }

          int port;
          // Only the integer form is checked here; e.g. "8080" passes, while "80a" or empty text
          // shows the error and stops.
          if( !int.TryParse( txtPort.Text, out port ) )
          {
            ParentBaseForm.ShowError( Translation.Settings_Panel_ProxySettings_Warning_InvalidProxyPort );
            return;
          }

          bool bypassLocal = cbBypassLocal.Checked;

          proxy = MyUtility.Proxy.CreateCustom( address, port, bypassLocal );
        }

        // Saved so that the finally block restores it whether the ping succeeds or throws.
        bool origCannotContactDaldeliaServer = Globals.CannotContactDaldeliaServer;
        // Blocks a second click while the ping runs; it is re-enabled in finally.
        btnTest.Enabled = false;
        try
        {
          MyUtility.DaldeliaSoap.SetProxy( proxy );

          Globals.CannotContactDaldeliaServer = false;
          using( var daldelia = new WS_DaldeliaClient.DaldeliaClient() )
          {
            daldelia.CancelErrorReporting = true;
            daldelia.DoNotAutoretryOnFailure = true;
            daldelia.ThrowExceptionOnFailure = true;

            string response = daldelia.Ping();
            // Case-insensitive match; a null response compares as unequal and gets the warning.
            if( string.Compare( response, "PONG", true ) == 0 )
            {
              ParentBaseForm.ShowInfo( Translation.Settings_Panel_ProxySettings_Info_ConnectionSuccessfull, Translation.Settings_Toolbar_SaveAndApplyChanges );
            }
            else
            {
              ParentBaseForm.ShowWarning( "Received unexpected server response." );
            }
          }
        }
        finally
        {
          Globals.CannotContactDaldeliaServer = origCannotContactDaldeliaServer;
          btnTest.Enabled = true;
        }
      }
      catch( MyUtility.DaldeliaSoap.InvokeException soapErr )
      {
        // Shows the wrapped exception's message when there is one, since that holds the underlying
        // cause.
        if( soapErr.InnerException != null )
        {
          ParentBaseForm.ShowError( soapErr.InnerException.Message );
        }
        else
        {
          ParentBaseForm.ShowError( soapErr.Message );
        }
      }
      catch( Exception err )
      {
        ParentBaseForm.ShowError( err.Message );
      }
    }

    private void txtAddress_TextChanged( object sender, EventArgs e )
    {
      // Editing the address, port or bypass option selects the custom proxy so a test uses the
      // typed values; the designer sets the port to "80" before attaching this handler, so the
      // system option stays selected at start.
      if( !rbCustomProxy.Checked )
        rbCustomProxy.Checked = true;
    }

    private void txtPort_TextChanged( object sender, EventArgs e )
    {
      if( !rbCustomProxy.Checked )
        rbCustomProxy.Checked = true;
    }

    private void cbBypassLocal_CheckedChanged( object sender, EventArgs e )
    {
      if( !rbCustomProxy.Checked )
        rbCustomProxy.Checked = true;
    }
    protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
      this.rbSystemProxy = new MyRadioButton();
      this.rbCustomProxy = new MyRadioButton();
      this.label1 = new System.Windows.Forms.Label();
      this.txtAddress = new Elegant.Ui.TextBox();
      this.label2 = new System.Windows.Forms.Label();
      this.txtPort = new Elegant.Ui.TextBox();
      this.cbBypassLocal = new MyCheckBox();
      this.btnTest = new Daldelia.Controls.Button.Button();
      this.niceLine1 = new NiceLine();
      this.label3 = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // rbSystemProxy
      // 
      this.rbSystemProxy.Checked = true;
      this.rbSystemProxy.Id = "c69d2034-5018-41cb-82b0-19bc1baed5be";
      this.rbSystemProxy.Location = new System.Drawing.Point(17, 50);
      this.rbSystemProxy.Name = "rbSystemProxy";
      this.rbSystemProxy.RadioGroupName = "rgn1";
      this.rbSystemProxy.Size = new System.Drawing.Size(624, 26);
      this.rbSystemProxy.TabIndex = 0;
      this.rbSystemProxy.Text = "Use system settings";
      this.rbSystemProxy.UseVisualStyleBackColor = true;
      // 
      // rbCustomProxy
      // 
      this.rbCustomProxy.Id = "231eb6e6-aae1-4dda-a926-5a69d6086eae";
      this.rbCustomProxy.Location = new System.Drawing.Point(17, 76);
      this.rbCustomProxy.Name = "rbCustomProxy";
      this.rbCustomProxy.RadioGroupName = "rgn1";
      this.rbCustomProxy.Size = new System.Drawing.Size(624, 26);
      this.rbCustomProxy.TabIndex = 1;
      this.rbCustomProxy.Text = "Custom proxy:";
      this.rbCustomProxy.UseVisualStyleBackColor = true;
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(56, 114);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(48, 13);
      this.label1.TabIndex = 3;
      this.label1.Text = "Address:";
      // 
      // txtAddress
      // 
      this.txtAddress.Id = "b67400ec-db5b-4463-87d1-63ca31075e6e";
      this.txtAddress.Location = new System.Drawing.Point(143, 110);
      this.txtAddress.Name = "txtAddress";
      this.txtAddress.Size = new System.Drawing.Size(236, 21);
      this.txtAddress.TabIndex = 2;
      this.txtAddress.TextEditorWidth = 230;
      this.txtAddress.TextChanged += new System.EventHandler(this.txtAddress_TextChanged);
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(418, 114);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(29, 13);
      this.label2.TabIndex = 5;
      this.label2.Text = "Port:";
      // 
      // txtPort
      // 
      this.txtPort.Id = "d34c9f59-1a5d-4315-9434-ffba8cb66ba1";
      this.txtPort.Location = new System.Drawing.Point(451, 110);
      this.txtPort.Name = "txtPort";
      this.txtPort.Size = new System.Drawing.Size(37, 21);
      this.txtPort.TabIndex = 3;
      this.txtPort.Text = "80";
      this.txtPort.TextEditorWidth = 31;
      this.txtPort.TextChanged += new System.EventHandler(this.txtPort_TextChanged);
      // 
      // cbBypassLocal
      // 
      this.cbBypassLocal.Id = "6c33ba6a-4383-4d22-b9d4-c9d4784da50d";
      this.cbBypassLocal.Location = new System.Drawing.Point(59, 141);
      this.cbBypassLocal.Name = "cbBypassLocal";
      this.cbBypassLocal.Size = new System.Drawing.Size(429, 24);
      this.cbBypassLocal.TabIndex = 4;
      this.cbBypassLocal.Text = "Bypass proxy server for local addresses";
      this.cbBypassLocal.UseVisualStyleBackColor = false;
      this.cbBypassLocal.CheckedChanged += new System.EventHandler(this.cbBypassLocal_CheckedChanged);
      // 
      // btnTest
      // 
      this.btnTest.AutoResize = false;
      this.btnTest.Id = "3c24a252-502d-4320-b25f-7d199a720244";
      this.btnTest.Image = null;
      this.btnTest.Location = new System.Drawing.Point(17, 206);
      this.btnTest.Name = "btnTest";
      this.btnTest.Size = new System.Drawing.Size(109, 23);
      this.btnTest.TabIndex = 5;
      this.btnTest.Text = "Test Connection";
      this.btnTest.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
      this.btnTest.UseVisualStyleBackColor = true;
      this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
      // 
      // niceLine1
      // 
      this.niceLine1.AutoSize = true;
      this.niceLine1.Location = new System.Drawing.Point(17, 178);
      this.niceLine1.Name = "niceLine1";
      this.niceLine1.Size = new System.Drawing.Size(471, 15);
      this.niceLine1.TabIndex = 21;
      // 
      // label3
      // 
      this.label3.Location = new System.Drawing.Point(14, 9);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(734, 41);
      this.label3.TabIndex = 22;
      this.label3.Text = "Please note: you will have to restart Daldelia to apply new proxy settings";
      // 
      // SettingsProxy
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.label3);
      this.Controls.Add(this.niceLine1);
      this.Controls.Add(this.btnTest);
      this.Controls.Add(this.cbBypassLocal);
      this.Controls.Add(this.txtPort);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.txtAddress);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.rbCustomProxy);
      this.Controls.Add(this.rbSystemProxy);
      this.Name = "SettingsProxy";
      this.Size = new System.Drawing.Size(761, 556);
      this.ResumeLayout(false);
      this.PerformLayout();

		}

		#endregion
	}
}
