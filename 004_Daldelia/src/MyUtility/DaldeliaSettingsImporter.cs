/*
 * Attempts no import: TryImportLanguages returns false from both its try block and its catch, so
 * callers always see failure.
 */
using System;
using Daldelia.Types;
using Daldelia.MyTypes;

namespace Daldelia.MyUtility
{
    class DaldeliaSettingsImporter
    {
        static internal Boolean TryImportLanguages()
        {
            try
            {
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
