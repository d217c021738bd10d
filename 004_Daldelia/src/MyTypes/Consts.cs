/*
 * Holds assembly-wide constants; at present just MaxLanguages, an integer fixed at compile time as
 * 10.
 */
namespace Daldelia.MyTypes
{
    internal class Consts
    {
        #region Nested Types
        #endregion

        #region Fields

        internal const int MaxLanguages = 10;

        #endregion

        #region Constructors
        #endregion
    
        #region Methods
        #endregion

        #region Properties
        #endregion
    }
}
