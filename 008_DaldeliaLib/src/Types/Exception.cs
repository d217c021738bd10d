using System;

// ReSharper disable once CheckNamespace
namespace Daldelia.Lib.Types
{
    public abstract class Exception
    {
        /// <summary>
        /// Thrown by SearchByHash when the search reports a quota limit, so callers can tell it
        /// apart from other failures.
        /// </summary>
        public class QuotaReached : System.Exception
        {
        }
    }
}
