/*
 * Builds and runs the /applyUpdates operation from the command's options and the stored settings.
 * The switches are checked first. When an encryption key is given, the decrypted password replaces
 * the stored BIOS password. A bad switch combination, a failed decryption or an unreadable file
 * sets ReturnCode and returns before anything is built. Otherwise the filter, catalog path, reboot
 * consent, ApplyOptions and the proxy from GetCustomProxy go to ApplyUpdatesConsole, which does
 * the work.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.FrameworkCore.IO;
using Torritix.Obviria.Update.Operations.DTO;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.RALTARIO.CLI.Log;
using Torritix.RALTARIO.CLI.Operations;

namespace Torritix.RALTARIO.CLI
{
    public static partial class Program
    {
        /// <summary>
        /// Runs /applyUpdates with the catalog and filter of /scan, the download location, BIOS
        /// password, BitLocker choice and proxy from its options or the stored settings.
        /// </summary>
        private static void RunApplyUpdates(CommandInfo command)
        {
            string encryptedPassword = GetOptionValue(command, Arguments.OPTION_ENCRYPTEDPASSWORD);
            string encryptedPasswordFile = GetOptionValue(command, Arguments.OPTION_ENCRYPTEDPASSWORDFILE);
            string key = GetOptionValue(command, Arguments.OPTION_ENCRYPTIONKEY);
            // The key must come with exactly one encrypted source. Both sources together fail the
            // check. A key with no source gives true != false and fails. A source with no key
            // gives false != true and fails. Neither one with no key gives true != true, which
            // passes, and the stored password is kept.
            if ((encryptedPassword != null && encryptedPasswordFile != null) || ((encryptedPassword ?? encryptedPasswordFile) == null) != (key == null))
            {
                CliLog.LogInfo("Invalid combination of switches provided: '-encryptionKey' goes with one of '-encryptedPassword' or '-encryptedPasswordFile'.", true, true);
                ReturnCode = ReturnCodes.ParseInvalidOptionCombinationError;
                return;
            }

            // The stored password is the fallback, used when no key is given.
            string biosPassword = Settings.General.BiosPassword;
            if (key != null)
            {
                try
                {
                    // The check above ensures exactly one source is present. The file is read only
                    // when -encryptedPassword is absent, so an IOException or
                    // UnauthorizedAccessException can only come from that file.
                    biosPassword = BlobHelper.Decrypt(encryptedPassword ?? File.ReadAllText(encryptedPasswordFile), key);
                }
                catch (Exception ex) when (ex is CryptographicException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    CliLog.LogDebug(ex.Message, ex);
                    // Any exception other than CryptographicException here comes from reading the
                    // file, so the file message names encryptedPasswordFile.
                    CliLog.LogInfo(ex is CryptographicException ? "The encrypted password could not be decrypted with the encryption key."
                                                                : string.Format("Unable to read the encrypted password file '{0}'.", encryptedPasswordFile), true, true);
                    ReturnCode = ReturnCodes.ApplyUpdatesEncryptedPasswordError;
                    return;
                }
            }

            string autoSuspendBitLocker = GetOptionValue(command, Arguments.OPTION_AUTOSUSPENDBITLOCKER);
            // Empty stored values become null. When -autoSuspendBitLocker is absent, the stored
            // choice is used. When it is given, only ENABLE in any case gives true, so "disable"
            // or a misspelt value gives false.
            ApplyOptions options = new ApplyOptions
            {
                DownloadFolder = string.IsNullOrEmpty(Settings.General.DownloadLocation) ? null : (string)Settings.General.DownloadLocation,
                BiosPassword = string.IsNullOrEmpty(biosPassword) ? null : biosPassword,
                AutoSuspendBitLocker = autoSuspendBitLocker == null ? Settings.General.AutoSuspendBitLocker : string.Equals(autoSuspendBitLocker, Arguments.ENABLE, StringComparison.OrdinalIgnoreCase)
            };

            // Reboot consent is true only when -reboot equals ENABLE, ignoring case. A missing
            // option gives false.
            ApplyUpdatesConsole apply = new ApplyUpdatesConsole(
                UpdateCliModel.CreateFilter(
                    GetOptionValue(command, Arguments.OPTION_UPDATE_TYPE),
                    GetOptionValue(command, Arguments.OPTION_UPDATE_SEVERITY),
                    GetOptionValue(command, Arguments.OPTION_UPDATE_DEVICE_CATEGORY)),
                GetCatalogPath(command),
                string.Equals(GetOptionValue(command, Arguments.OPTION_REBOOT), Arguments.ENABLE, StringComparison.OrdinalIgnoreCase),
                options,
                GetCustomProxy());
            apply.Run();
        }

        /// <summary>
        /// The stored custom proxy, with its credential when authentication is on; null when the
        /// default proxy is used.
        /// </summary>
        private static ProxyInfo GetCustomProxy()
        {
            Uri address;
            // MakeProxyUri is not called when the default proxy is on. If the address cannot be
            // built, the error is logged at debug level only and the default proxy is used.
            if (Settings.General.CustomProxySettings.UseDefaultProxy ||
                ProxyUriUtility.MakeProxyUri(Settings.General.CustomProxySettings.Server, Settings.General.CustomProxySettings.Port,
                                             ex => CliLog.LogDebug(ex.Message, ex), out address) != ProxyUriUtility.ReturnCodes.Successful)
            {
                return null;
            }

            return new ProxyInfo
            {
                Address = address,
                Credential = Settings.General.CustomProxySettings.UseAuthentication
                    ? new NetworkCredential(Settings.General.CustomProxySettings.ProxyAuthentication.UserName, Settings.General.CustomProxySettings.ProxyAuthentication.Password)
                    : null
            };
        }
    }
}
