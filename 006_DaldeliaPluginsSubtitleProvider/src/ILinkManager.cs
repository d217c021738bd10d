using System;

namespace Daldelia.Plugins.SubtitleProvider
{
    /// Abstract interface for all operations that require unique ID-hash combination
    public interface ILinkManager
    {
        /// Vote for a match/hash
        bool VoteLink(string id,
                      string hash,
                      Action invalidOrNoCredentials,
                      out string error);

        /// Report wrong/bad match/hash
        /// Parameters are:
        ///  - [in] ID to use for reporting
        ///  - [in] hash to use for reporting
        ///  - [in] callback to be called on invalid credentials caught
        ///  - [out] error output from operation (if any)
        bool ReportLink(string id,
                        string hash,
                        Action invalidOrNoCredentials,
                        out string error);

        /// Search providers for the ID-hash combination passed in
        bool SearchByHash(string id,
                          string hash,
                          Action invalidCredentials,
                          out string error);
    }
}
