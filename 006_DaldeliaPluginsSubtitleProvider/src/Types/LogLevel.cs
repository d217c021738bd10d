/*
 * Severity levels for log messages, ordered from informational to exception.
 */
using System;

namespace Daldelia.Plugins.SubtitleProvider.Types
{
    public enum LogLevel
    {
        Info,
        Warning,
        Error,
        Exception
    }
}
