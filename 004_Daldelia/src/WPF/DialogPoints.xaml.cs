/*
 * Hosts the points view in a dialog with a fixed title and a single close button. The tabs are
 * initialised on selection: each time a tab is selected its content's Init runs, so returning to a
 * tab runs Init again.
 */
using System.Windows.Controls;
using Daldelia.MyUtility;

namespace Daldelia.WPF {
    /// <summary>
    /// Interaction logic for DialogPoints.xaml
    /// </summary>
    public partial class DialogPoints : BaseInlineWindow {
        public DialogPoints() {
            InitializeComponent();
        }

        internal override void OnDialogShown() {
            base.OnDialogShown();
            this.SetTitle("my points");
            this.SetupButtonsClose();
        }

        internal override void OnBtn1Click() {
            base.OnBtn1Click();

            this.CloseAll();
        }

        /// <summary>
        /// Only the first newly selected item is examined. The TabItem check drops SelectionChanged
        /// events that bubble up from selectors inside a tab, whose added items are not tabs.
        /// Content other than the two known controls is ignored.
        /// </summary>
        private void tabs_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if(e.AddedItems != null && e.AddedItems.Count > 0) {
                var tabItem = e.AddedItems[0] as TabItem;
                if(tabItem == null) return;

                var source = tabItem.Content;

                #region tabOverview
                if(source is CtrlPointsOverview) {
                    ((CtrlPointsOverview) source).Init();
                    return;
                }
                #endregion

                #region tabDetails
                if(source is CtrlPointsLastChanges) {
                    ((CtrlPointsLastChanges) source).Init();
                    return;
                }
                #endregion

            }
        }

    }
}
