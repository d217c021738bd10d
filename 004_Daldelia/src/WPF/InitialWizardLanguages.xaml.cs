/*
 * Wizard page for subtitle languages: on first display it prunes or imports the stored list, binds
 * the languages control and translates the labels, and Apply writes the control's validated choice
 * back to settings, saves it and announces the change.
 */
namespace Daldelia.WPF
{
  using System;
  using Daldelia.MyTypes;
  using Daldelia.MyUtility;
  using Daldelia.Types;

  partial class InitialWizardLanguages : MyTypes.IMultilingual, IDisposable
  {
    bool _initialized;
    bool _isDisposed;

    public InitialWizardLanguages()
    {
      InitializeComponent();
    }

    public void OnDisplayed()
    {
      if (!_initialized)
      {
        _initialized = true;

        // Any exception from pruning or importing is swallowed, so the control is still bound and
        // translated.
        try { InitLanguages(); }
        catch { }

        languages.Bind();
        Translate();
      }
    }

    void InitLanguages()
    {
      var langs = SettingsProvider.Properties.UserSubtitleLanguages;
      var hasLangs = langs.Length > 0;

      // Import is tried only when no languages are stored; a list of more than 10, whether stored
      // or imported, is replaced by an empty array, so 12 languages become 0.
      if (!hasLangs)
      {
        var imported = DaldeliaSettingsImporter.TryImportLanguages();
        if (imported && SettingsProvider.Properties.UserSubtitleLanguages.Length > 10)
        {
          // Notes: the imported languages are ridiculous
          SettingsProvider.Properties.UserSubtitleLanguages = new SubtitleLanguage[] { };
        }
      }
      else if (langs.Length > 10)
      {
        // Notes: the imported languages are ridiculous
        SettingsProvider.Properties.UserSubtitleLanguages = new SubtitleLanguage[] { };
      }
    }

    public void Apply()
    {
      SubtitleLanguage[] langs;
      string error;
      // When the control rejects the selection, nothing is stored, saved or announced, and the
      // error text is discarded.
      if (!languages.CanContinue(out langs, out error)) return;

      SettingsProvider.Properties.UserSubtitleLanguages = langs;
      SettingsProvider.SaveCloudAsync("InitialWizardLanguages.Apply");
      Globals.Instance.Events.OnUserSubtitleLanguagesChanged();
    }

    public bool CanContinue()
    {
      SubtitleLanguage[] langs;
      string error;
      return languages.CanContinue(out langs, out error);
    }

    public void Translate()
    {
      Globals.Instance.TranslationManager.SetText(
        Dialog_InitialWizard_SubtitleLanguages_Header, "You can change your subtitle languages later by clicking \"languages\" button on search page:");

      Globals.Instance.TranslationManager.SetText(
        TabSearch_AppBar_Button_Languages, "languages");
    }

    public void Dispose()
    {
      if (_isDisposed) return;
      _isDisposed = true;

      this.languages.Dispose();
    }
  }
}
