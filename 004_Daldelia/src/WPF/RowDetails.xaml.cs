/*
 * Fills the detail panel under one result row from its DaldeliaItem each time the data context
 * changes. That covers the releases list, a discs line and a reports line that collapse when
 * empty, and the rating control's rate, votes and id. IsSelected switches the panel's text between
 * the list's two foreground brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Daldelia.WPF
{
    /// <summary>
    /// The details of a search result shown under its row: releases, discs, reports and the rating.
    /// </summary>
    public partial class RowDetails : UserControl
    {
        private bool _isSelected;

        public RowDetails()
        {
            InitializeComponent();
            // A context that is not a DaldeliaItem binds as null, which empties every part of the
            // panel.
            DataContextChanged += (sender, e) => Bind(e.NewValue as List.DaldeliaItem);
        }

        /// <summary>The selected row's details take the highlight text colour.</summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                // While the chosen List brush is still null, the current foreground is kept.
                var brush = value ? List._foregroundTextHigh : List._foregroundText;
                if (brush != null)
                    SetValue(TextElement.ForegroundProperty, brush);
            }
        }

        private void Bind(List.DaldeliaItem item)
        {
            // The as-cast gives a null source when Releases is not enumerable, so the list shows
            // nothing.
            lstReleases.ItemsSource = item == null ? null : item.Releases as System.Collections.IEnumerable;
            SetLine(tbMediaType, item == null ? null : item.MediaType, "TabSearch_SearchResults_Details_NumberOfDiscs", "number of discs: {0}");
            // Zero reports count as none, so the line is hidden rather than showing "reported by 0
            // user(s)".
            SetLine(tbReports, item != null && item.Reports > 0 ? item.Reports.ToString() : null, "TabSearch_SearchResults_Details_Reports", "reported by {0} user(s)");

            // The list shows the rate in percent; the stars take 0 to 5.
            ctrlRating.Rate = item == null || item.Rate == null ? null : (object)(float)(item.Rate.Value / 20);
            ctrlRating.Votes = item == null ? null : (object)item.Votes;
            ctrlRating.ExternalId = item == null ? null : item.ExternalId;
            ctrlRating.InvalidateVisual();
        }

        private static void SetLine(TextBlock textBlock, string value, string key, string defaultText)
        {
            // A null or empty value collapses the line and leaves its old text in place. Otherwise
            // the translated template gets the value, e.g. "2" gives "number of discs: 2".
            textBlock.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            if (!string.IsNullOrEmpty(value))
                textBlock.Text = string.Format(Globals.Instance.TranslationManager.GetText(key, defaultText), value);
        }
    }
}
