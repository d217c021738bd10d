/*
 * First wizard page: it translates its header and footer once when loaded, and on request fades in
 * the faint text blocks on its languages canvas one after another; Dispose detaches the load
 * handler.
 */
namespace Daldelia.WPF
{
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Media.Animation;
  using Daldelia.MyTypes;

  partial class InitialWizardWelcome : MyTypes.IMultilingual, IDisposable
  {
    bool _initialized;
    bool _animationShown;
    bool _isDisposed;

    public InitialWizardWelcome()
    {
      InitializeComponent();

      Loaded += new RoutedEventHandler(InitialWizardWelcome_Loaded);
    }

    void InitialWizardWelcome_Loaded(object sender, RoutedEventArgs e)
    {
      if (!_initialized)
      {
        _initialized = true;
        Translate();
      }
    }

    public void Translate()
    {
      Globals.Instance.TranslationManager.SetText(Dialog_InitialWizard_Welcome_Header, "Thank you for choosing Daldelia - world's most popular subtitle downloader!");
      Globals.Instance.TranslationManager.SetText(Dialog_InitialWizard_Welcome_Footer, "This is very quick wizard for basic setup.\n\nIf you wish you can skip it and configure options at any time later in Daldelia settings.");
    }

    /// <summary>
    /// Runs at most once per instance. Only TextBlock children with opacity below 0.5 are animated,
    /// each starting 100 ms after the previous: 250, 350, 450 ms and so on.
    /// </summary>
    internal void DispatchAnimation()
    {
      if (_animationShown) return;
      _animationShown = true;

      int delayMs = 250;
      this.Dispatcher.Invoke(new Action(() =>
      {
        foreach (var xe in canvasLanguages.Children)
        {
          var tb = xe as TextBlock;
          if (tb != null)
          {
            if (tb.Opacity < 0.5d)
            {
              SetOpacity(tb, delayMs);
              delayMs += 100;
            }
          }
        }
      }));
    }

    /// <summary>
    /// Builds a one-animation storyboard that raises the element's opacity from 0 to 1 over one
    /// second, starting after the given delay.
    /// </summary>
    void SetOpacity(FrameworkElement ctrl, int delayMs)
    {
      var st = new Storyboard();

      var anim = new DoubleAnimation();
      anim.BeginTime = TimeSpan.FromMilliseconds(delayMs);
      anim.From = 0;
      anim.To = 1;
      anim.Duration = TimeSpan.FromSeconds(1);

      Storyboard.SetTarget(anim, ctrl);
      Storyboard.SetTargetProperty(anim, new PropertyPath(UIElement.OpacityProperty));

      st.Children.Add(anim);
      st.Begin();
    }

    public void Dispose()
    {
      if (_isDisposed) return;
      _isDisposed = true;

      // A new delegate for the same method on this instance compares equal, so this removes the
      // handler added in the constructor.
      Loaded -= new RoutedEventHandler(InitialWizardWelcome_Loaded);
    }
  }
}
