using System.Collections.Generic;

namespace Microsoft.Shell
{
    /// <summary>
    /// The <see cref="ISingleInstanceApp"/> interface that a single instance application will need to implement.
    /// </summary>
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Method that's called when another instance signals the application to show itself.
        /// </summary>
        /// <param name="args">Command line arguments passed by another instance.</param>
        /// <returns>True if handling was successful and this (the first) instance should be activated.</returns>
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
