/*
 * ShowOnlineHelp opens the dictionary's UrlOnlineHelp resource in a browser; a missing or blank
 * value leaves the event unhandled.
 */
namespace Daldelia.WPF
{
  using System.Windows;
  using Daldelia.MyUtility;

  partial class MyResourceDictionary
  {
    public MyResourceDictionary()
    {
      InitializeComponent();
    }

    private void ShowOnlineHelp(object sender, RoutedEventArgs e)
    {
      string url = this["UrlOnlineHelp"] as string;
      if (!string.IsNullOrWhiteSpace(url))
      {
        e.Handled = true;
        Browser.OpenUrl(url);
      }
    }
  }
}
