/*
 * Runs a feedback dialog with three text boxes: the send button passes their texts to the server
 * proxy under matching keys unless all are blank, and cancel just closes it.
 */
using System;
using System.Windows;

#pragma warning disable 1591

namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for DialogFeedback.xaml
    /// </summary>
    public partial class DialogFeedback : BaseInlineWindow
    {
        public DialogFeedback()
        {
            this.InitializeComponent();
            // Focus is set on Loaded because a WPF control cannot take keyboard focus before it is
            // in the visual tree.
            tbLike.Loaded += tbLike_Loaded;
        }

        private void tbLike_Loaded(object sender, RoutedEventArgs e)
        {
            tbLike.Focus();
        }

        internal override void OnDialogShown()
        {
            base.OnDialogShown();
            SetTitle("Daldelia Feedback".ToLower(), eFont: null, eCenter: true);
            SetupButtons("send feedback", "cancel");
        }

        internal override void OnBtn1Click()
        {
            base.OnBtn2Click();

            // Keys and values are parallel arrays, so the key at each index labels the text box
            // value at the same index.
            string[] keys = {
                "Like",
                "DontLike",
                "HelpImprove"
            };

            string[] vals = {
                tbLike.Text,
                tbDontLike.Text, 
                tbImprovement.Text
            };

            //ha minden üres, akkor nem zárjuk be, csak rávisszük a fókuszt
            bool bAllFieldEmpty = true;
            foreach (var val in vals)
            {
                // Whitespace-only text counts as empty, so three fields holding only spaces keep
                // the dialog open.
                if (!string.IsNullOrWhiteSpace(val))
                {
                    bAllFieldEmpty = false;
                    break;
                }
            }

            if (bAllFieldEmpty)
            {
                tbLike.Focus();
                return;
            }

            CloseAll();
            // The send is not awaited, so the confirmation appears right after the send is
            // started.
            Globals.DaldeliaServerProxyInstance.SendFeedbackAsync(keys, vals);

            DialogMessage.ShowInfo("Your feedback was successfully sent.", null, "Thank you!");
        }

        internal override void OnBtn2Click()
        {
            base.OnBtn2Click();
            CloseAll();
        }
    }
}
