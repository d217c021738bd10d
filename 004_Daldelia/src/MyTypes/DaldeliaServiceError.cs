/*
 * An exception whose Error property holds an error string; a null, empty or whitespace-only
 * argument becomes "GeneralError" instead.
 */
using System;

namespace Daldelia.MyTypes
{
    [Serializable]
    class DaldeliaServiceError : Exception
    {
        public DaldeliaServiceError(string error)
        {
            if (String.IsNullOrWhiteSpace(error))
            {
                error = "GeneralError";
            }
            this.Error = error;
        }

        public string Error { get; private set; }
    }
}
