/*
 * Message center tab. On load it fetches the current user's messages, but only when the user has
 * changed since the last fetch. It numbers the messages, binds them to the list and selects the
 * first one. Selecting a message converts its HTML body to a XAML FlowDocument, applies this
 * control's font to its blocks and sends its hyperlinks to the browser. Premium users can hide the
 * tab after confirming.
 */
namespace Daldelia.WPF {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Markup;
    using MyTypes;
    using MyUtility;

    public partial class TabMessages: UserControl
    {
        public TabMessages()
        {
            InitializeComponent();
            Loaded += TabMessages_Loaded;
        }

        /// <summary>
        /// Holds the user id whose messages were last requested, so repeated Loaded events for the
        /// same user skip the fetch.
        /// </summary>
        Guid _userMessages;
        DaldeliaMessage[] _messages;
        private void TabMessages_Loaded(object sender, RoutedEventArgs e)
        {
            if (_userMessages != Globals.UserId)
            {
                _userMessages = Globals.UserId;
                Globals.DaldeliaServerProxyInstance.GetMessagesAsync((DaldeliaMessage[] messages) =>
                {
                    if (messages != null)
                    {
                        for (int i = 0; i < messages.Length; i++)
                        {
                            // Ids from the server are replaced with 1-based positions; three
                            // messages get 1, 2 and 3.
                            messages[i].Id = i + 1;
                        }
                    }
                    // messages can be null, and binding null as ItemsSource simply empties the
                    // list.
                    _messages = messages;
                    Dispatcher.BeginInvoke((Action) delegate()
                    {
                        lv.ItemsSource = _messages;
                        if (lv.Items.Count > 0)
                        {
                            // Setting the selection raises SelectionChanged, which renders the
                            // first message's body.
                            lv.SelectedIndex = 0;
                            // focus first item
                            lv.Focus();
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Any failure clears the viewer and retries once with empty HTML. The isError flag stops
        /// that retry from recursing again.
        /// </summary>
        private void TryLoadHtml(string html, bool isError = false)
        {
            try
            {
                var xaml = HTMLConverter.HtmlToXamlConverter.ConvertHtmlToXaml(html, true);
                using (var mem = new MemoryStream(Encoding.UTF8.GetBytes(xaml)))
                {
                    // If the parsed root is not a FlowDocument, fd is null and the viewer is
                    // cleared.
                    var fd = System.Windows.Markup.XamlReader.Load(mem) as FlowDocument;
                    if (fd != null)
                    {
                        ChangeFont(fd);
                        SubscribeToAllHyperlinks(fd);
                    }

                    ctrlMessage.Document = fd;
                }
            }
            catch
            {
                ctrlMessage.Document = null;
                if (!isError) TryLoadHtml("", true);
            }
        }

        private void SubscribeToAllHyperlinks(FlowDocument flowDocument)
        {
            var visuals = GetVisuals(flowDocument);
            foreach (Hyperlink hyperLink in visuals.OfType<Hyperlink>())
            {
                hyperLink.RequestNavigate += link_RequestNavigate;
            }
        }

        private void ChangeFont(FlowDocument flowDocument)
        {
            var visuals = GetVisuals(flowDocument);
            if (visuals != null)
            {
                // Only Block elements get the FontFamily set here.
                foreach (var block in visuals.OfType<Block>())
                {
                    block.FontFamily = this.FontFamily;
                }
            }
        }

        /// <summary>
        /// Walks the logical tree lazily and depth-first, yielding each child before its
        /// descendants; recursion depth equals tree depth.
        /// </summary>
        public static IEnumerable<DependencyObject> GetVisuals(DependencyObject root)
        {
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                yield return child;
                foreach (DependencyObject descendants in GetVisuals(child))
                    yield return descendants;
            }
        }

        private void link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Browser.OpenUrl(e.Uri.AbsoluteUri);
            // Marking the event handled stops the viewer from navigating itself.
            e.Handled = true;
        }

        private void lv_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DaldeliaMessage sm  = lv.SelectedItem as DaldeliaMessage;
            if (sm != null)
            {                
                TryLoadHtml(sm.Body);
            }
        }

        private void btnHideMessageCenter_Click(object sender, RoutedEventArgs e)
        {
            if(!Globals.IsPremium)
            {
                DialogMessage.ShowInfo("Only Premium users can hide this window.");
                return;
            }
            // The first delegate styles the dialog's two buttons. The second turns off the
            // MessagesVisible setting, makes sure the search tab is shown, then collapses this
            // tab.
            DialogMessage.ShowQuestion("confirmation", "Do you really want to hide this window?",
                dlg
                    =>
                {
                    BaseInlineWindow.TrySetDefaultStyleAndEnable(dlg.Btn1, "SquareButtonStyle");
                    BaseInlineWindow.TrySetDefaultStyleAndEnable(dlg.Btn2, "AccentedDialogSquareButton");
                },
                () => {
                    SettingsProvider.Properties.MessagesVisible = false;
                    Globals.MainForm.ShowSearchTabIfNotVisible();
                    Globals.MainForm.ShowHideMessagesTab(Visibility.Collapsed);
                });
        }

        private void Hyperlink_Feedback(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Unlike the About tab, this feedback link builds its URL from the relative path
            // "contact".
            Browser.OpenUrl(Globals.GetDaldeliaRelativeUrl("contact"));
        }
    }
}
