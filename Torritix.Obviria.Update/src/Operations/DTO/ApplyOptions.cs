using System;

namespace Torritix.Obviria.Update.Operations.DTO
{
    /// <summary>
    /// What the caller decides for an apply: where packages are downloaded, the BIOS password and
    /// whether BitLocker may be suspended for a BIOS update.
    /// </summary>
    public class ApplyOptions
    {
        /// <summary>
        /// The folder the packages are downloaded into; null gives RALTARIO/Downloads in the
        /// temporary folder. Downloaded packages are kept.
        /// </summary>
        public string DownloadFolder { get; set; }

        /// <summary>
        /// The BIOS password in plain text (decrypted by the caller), handed to BIOS packages as
        /// /p=&lt;password&gt;; null or empty when the computer has none.
        /// </summary>
        public string BiosPassword { get; set; }

        /// <summary>
        /// True: with BitLocker on, it is suspended before a BIOS update runs. False: the BIOS
        /// update is skipped.
        /// </summary>
        public bool AutoSuspendBitLocker { get; set; }
    }
}
