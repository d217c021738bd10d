/*
 * Wizard page for the app theme: on first display it checks the radio button for the stored theme,
 * and Apply maps the checked button to a theme and raises the theme-change event only when the
 * theme differs.
 */
namespace Daldelia.WPF
{
  using System;
  using System.Windows;
  using Daldelia.MyTypes;
  using Daldelia.MyUtility;

  partial class InitialWizardTheme : MyTypes.IMultilingual, IDisposable
  {
    bool _initialized;
    bool _isDisposed;

    public InitialWizardTheme()
    {
      InitializeComponent();
    }
    
    public void OnDisplayed()
    {
      if (!_initialized)
      {
        _initialized = true;

        // A stored dark gray theme checks its own button and any other theme checks light blue;
        // BeginInvoke queues this, so the buttons change after OnDisplayed returns.
        if (SettingsProvider.Properties.AppTheme == AppTheme.DarkGray)
          this.Dispatcher.BeginInvoke(new Action(() => { UncheckAll(); rbDarkGray.IsChecked = true; }));
        else
          this.Dispatcher.BeginInvoke(new Action(() => { UncheckAll(); rbLightBlue.IsChecked = true; }));

        Translate();
      }
    }

    private void UncheckAll()
    {
      rbLightBlue.IsChecked = false;
      rbDarkGray.IsChecked = false;
    }

    public void Apply()
    {
      this.Dispatcher.BeginInvoke(new Action(() =>
        {
          var oldTheme = SettingsProvider.Properties.AppTheme;
          AppTheme newTheme;

          // Dark gray is tested before light green, and when neither is checked the choice falls
          // back to light blue.
          if (rbDarkGray.IsChecked == true) newTheme = AppTheme.DarkGray;
          else if (rbLightGreen.IsChecked == true) newTheme = AppTheme.LightGreen;
          else newTheme = AppTheme.LightBlue;

          // An unchanged theme is neither written nor announced.
          if (oldTheme != newTheme)
          {
            SettingsProvider.Properties.AppTheme = newTheme;
            Globals.Instance.Events.OnThemeChange();
          }
        }));
    }

    public void Translate()
    {
      Globals.Instance.TranslationManager.SetText(Dialog_InitialWizard_SelectTheme_Theme_LightBlue, "Light Blue");
      Globals.Instance.TranslationManager.SetText(Dialog_InitialWizard_SelectTheme_Theme_DarkGray, "Dark Gray");
      Globals.Instance.TranslationManager.SetText(Dialog_InitialWizard_SelectTheme_Theme_LightGreen, "Light Green");
    }

    public void Dispose()
    {
      if (_isDisposed) return;
      _isDisposed = true;
    }
  }
}
