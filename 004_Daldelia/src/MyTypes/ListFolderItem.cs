/*
 * A list box item carrying a folder status, OK or FolderNotAvailable; each new item starts as OK
 * and Status stays freely settable.
 */
using System.Windows.Controls;

namespace Daldelia.MyTypes
{
    public class ListFolderItem : ListBoxItem
    {
        #region Nested Types
        public enum FolderStatus
        {
            OK, FolderNotAvailable
        }
        #endregion

        #region Fields
        #endregion

        #region Constructors
        public ListFolderItem()
        {
            Status = FolderStatus.OK;
        }

        #endregion
    
        #region Methods
        #endregion

        #region Properties
        public FolderStatus Status { get; set; }
        #endregion
    }
}
