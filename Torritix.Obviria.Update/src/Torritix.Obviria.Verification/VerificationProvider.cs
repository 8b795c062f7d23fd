using System;
using System.IO;
using System.Security.Cryptography;

namespace Torritix.Obviria.Verification
{
    /// <summary>
    /// Checks files against expected hashes.
    /// </summary>
    public static class VerificationProvider
    {
        /// <summary>
        /// True when the file's hash equals the expected hexadecimal hash (case ignored). A missing
        /// file or an empty expected hash gives false.
        /// </summary>
        public static bool VerifyHash(string filePath, string expectedHash, HashType hashType)
        {
            if (string.IsNullOrWhiteSpace(expectedHash) || !File.Exists(filePath))
            {
                return false;
            }

            byte[] hash;
            using (FileStream stream = File.OpenRead(filePath))
            {
                hash = hashType == HashType.Md5 ? MD5.HashData(stream) : SHA256.HashData(stream);
            }
            return string.Equals(Convert.ToHexString(hash), expectedHash.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
