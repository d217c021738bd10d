/*
 * Loads the user's recent points changes once from the server proxy and shows them in the list.
 * Init disables the dialog from a thread-pool thread and requests the data. It copies each result
 * into a UIPointsDetails, which adds a Sign value, and then sets ItemsSource through the list's
 * dispatcher. The third callback passed to the proxy re-enables the dialog, and errors are
 * ignored.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Threading;
using Daldelia.Types;
using Daldelia.MyUtility;


namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for CtrlPointsLastChanges.xaml
    /// </summary>
    public partial class CtrlPointsLastChanges : UserControl
    {
        internal class UIPointsDetails : PointsDetails
        {
            /// <summary>
            /// Sign of Points: -50 gives -1, 0 gives 0 and 120 gives 1.
            /// </summary>
            public int Sign
            {
                get
                {
                    if (Points > 0)
                    {
                        return 1;
                    }

                    if (Points < 0)
                    {
                        return -1;
                    }

                    return 0;
                }
            }

        }


        private bool _initialized;

        public CtrlPointsLastChanges()
        {
            InitializeComponent();
        }

        internal void Init()
        {
            // Runs only once. A later call returns here even if the first request produced
            // nothing.
            if (_initialized)
            {
                return;
            }

            _initialized = true;

            ThreadPool.QueueUserWorkItem(
                o =>
                {
                    Globals.InlineWindowTemplate.EnableDialog(false);
                });

            Globals.DaldeliaServerProxyInstance.GetPointsLastChanges(
                details =>
                {
                    UIPointsDetails[] detailsUI;

                    if (details != null)
                    {
                        detailsUI = new UIPointsDetails[details.Length];

                        for (int i = 0; i < details.Length; i++)
                        {
                            detailsUI[i] = new UIPointsDetails();
                           
                            detailsUI[i].Action = details[i].Action;
                            detailsUI[i].Points = details[i].Points;
                            detailsUI[i].Created = details[i].Created;
                            detailsUI[i].Comment = details[i].Comment;
                        }
                    }
                    else
                    {
                        // A null result becomes an empty array, so the list shows no rows.
                        detailsUI = new UIPointsDetails[0];
                    }


                    // Invoke marshals the assignment onto the list's thread, since the proxy
                    // callback may run elsewhere.
                    list.Dispatcher.Invoke(
                        new System.Action(
                            () =>
                            {
                                list.ItemsSource = detailsUI;
                            }));

                },
                    er => { },
                      () => ThreadPool.QueueUserWorkItem(o => Globals.InlineWindowTemplate.EnableDialog(true))
                      );
        }
    }
}
