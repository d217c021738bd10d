/*
 * Wraps an explorer settings control as one wizard page: the first display translates, compacts
 * and initializes it once, Apply saves its settings, and Translate and Dispose pass through to it.
 */
namespace Daldelia.WPF
{
  using System;

  partial class InitialWizardExplorer : MyTypes.IMultilingual, IDisposable
  {
    bool _initialized;
    bool _isDisposed;

    public InitialWizardExplorer()
    {
      InitializeComponent();
    }

    public void OnDisplayed()
    {
      if (!_initialized)
      {
        _initialized = true;

        // Invoke runs the three setup steps synchronously on the UI thread, in this order, before
        // OnDisplayed returns.
        this.Dispatcher.Invoke(new Action(() =>
          {
            ctrlExplorer.Translate();
            ctrlExplorer.SetCompactSize();
            ctrlExplorer.OnFirstTimeDisplayed();
          }));
      }
    }

    public void Apply()
    {
      ctrlExplorer.Dispatcher.Invoke(new Action(() =>
      {
        string message;
        ctrlExplorer.SaveSettings(true, out message);
      }));
    }

    public void Dispose()
    {
      if (_isDisposed) return;
      _isDisposed = true;

      ctrlExplorer.Dispose();
    }

    public void Translate()
    {
      if (_isDisposed) return;
      ctrlExplorer.Translate();
    }
  }
}
