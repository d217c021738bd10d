/*
 * Exceptions a provider raises to report a general failure with a message, or that credentials are
 * needed or were rejected.
 */
using System;

namespace Daldelia.Plugins.SubtitleProvider.Types
{
    public class ProviderFailure : Exception
    {
        public ProviderFailure(string message)
            : base(message)
        {
        }
    }

    public class CredentialsRequired : Exception
    {
        public CredentialsRequired() : base()
        {
        }
    }

    public class CredentialsInvalid : Exception
    {
        public CredentialsInvalid()
            : base()
        {
        }
    }
}
