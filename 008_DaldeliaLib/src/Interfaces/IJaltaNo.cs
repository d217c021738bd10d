/*
 * Declares one Download operation over a session, file path, languages, encoding and log handler,
 * returning an int.
 */
using System;
using System.Text;
using Daldelia.Lib.Language;
using Daldelia.Lib.Types;

namespace Daldelia.Lib.Interfaces
{
    public interface IJaltaNo
    {
        int Download(System.Guid session, string filePath, string[] languages, Encoding encoding, Types.EventHandler.WriteLogHandler writeLogHandler);
    }
}
