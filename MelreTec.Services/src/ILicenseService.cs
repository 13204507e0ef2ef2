/*
 * Declares licensing queries and actions: building a base string, formatting serials, registering
 * with a password and key data, and reading the license status.
 */
using System;

using MelreTec.Common;

using RSLicensing.Common;

namespace MelreTec.Services
{
    public interface ILicenseService
    {
        string MakeBaseString();

        string FormatSerialNumber(string serial);

        string LicenseFileAccessMessage { get; }

        string LicenseFileAccessTitle { get; }

        bool IsRegisteredToOtherComputer { get; }

        void MakeRegFile(string password);

        /// <summary>
        /// Returns a RunTypes value and four values through out parameters, so callers receive the
        /// days, base string, stored key and salt index together.
        /// </summary>
        RunTypes GetLicenseStatus(
            out Int32 daysRemaining,
            out String baseString,
            out String storedKey,
            out int saltIndex);

        bool RegisterProduct(String password, KeyData keyData);

        HideInfo GetHideFileInfo();
    }
}
