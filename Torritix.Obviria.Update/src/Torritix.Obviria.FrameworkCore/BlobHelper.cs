using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.Obviria.FrameworkCore
{
    /// <summary>
    /// Encrypts a password with a key chosen by the user, so that the password can be handed to
    /// the program as text. AES-GCM with a key derived from the user's key by PBKDF2 (SHA-256);
    /// the encrypted text is Base64 of salt, nonce, tag and cipher text.
    /// </summary>
    public static class BlobHelper
    {
        public const int MinKeyLength = 8;
        public const int MaxKeyLength = 64;

        private const int SaltSize = 16;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int AesKeySize = 32;
        private const int Iterations = 100000;

        /// <summary>
        /// Checks that the key is strong enough: MinKeyLength to MaxKeyLength characters, no white
        /// space, at least one upper-case letter, one lower-case letter and one digit.
        /// </summary>
        /// <param name="key">The encryption key.</param>
        /// <param name="errorMessage">The message for the user when the key is refused; null otherwise.</param>
        public static bool ValidateKey(string key, out string errorMessage)
        {
            errorMessage = null;
            if (key == null ||
                key.Length < MinKeyLength ||
                key.Length > MaxKeyLength ||
                key.Any(char.IsWhiteSpace) ||
                !key.Any(char.IsUpper) ||
                !key.Any(char.IsLower) ||
                !key.Any(char.IsDigit))
            {
                errorMessage = string.Format(
                    "The encryption key must be {0} to {1} characters long, contain no white space and contain at least one upper-case letter, one lower-case letter and one digit.",
                    MinKeyLength,
                    MaxKeyLength);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Encrypts the text with the key; each call gives another result (random salt and nonce).
        /// </summary>
        public static string Encrypt(string plainText, string key)
        {
            byte[] plain = Encoding.UTF8.GetBytes(plainText);
            byte[] blob = new byte[SaltSize + NonceSize + TagSize + plain.Length];
            Span<byte> salt = blob.AsSpan(0, SaltSize);
            Span<byte> nonce = blob.AsSpan(SaltSize, NonceSize);
            RandomNumberGenerator.Fill(salt);
            RandomNumberGenerator.Fill(nonce);

            using (AesGcm aes = new AesGcm(DeriveKey(key, salt), TagSize))
            {
                aes.Encrypt(nonce, plain, blob.AsSpan(SaltSize + NonceSize + TagSize), blob.AsSpan(SaltSize + NonceSize, TagSize));
            }

            return Convert.ToBase64String(blob);
        }

        /// <summary>
        /// Decrypts text made by Encrypt.
        /// </summary>
        /// <exception cref="CryptographicException">The text is not an encrypted text or the key is wrong.</exception>
        public static string Decrypt(string encryptedText, string key)
        {
            byte[] blob;
            try
            {
                blob = Convert.FromBase64String(encryptedText.Trim());
            }
            catch (FormatException ex)
            {
                throw new CryptographicException("The encrypted text is not valid.", ex);
            }

            if (blob.Length < SaltSize + NonceSize + TagSize)
            {
                throw new CryptographicException("The encrypted text is not valid.");
            }

            byte[] plain = new byte[blob.Length - SaltSize - NonceSize - TagSize];
            using (AesGcm aes = new AesGcm(DeriveKey(key, blob.AsSpan(0, SaltSize)), TagSize))
            {
                aes.Decrypt(blob.AsSpan(SaltSize, NonceSize), blob.AsSpan(SaltSize + NonceSize + TagSize), blob.AsSpan(SaltSize + NonceSize, TagSize), plain);
            }

            return Encoding.UTF8.GetString(plain);
        }

        private static byte[] DeriveKey(string key, ReadOnlySpan<byte> salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(key), salt, Iterations, HashAlgorithmName.SHA256, AesKeySize);
        }
    }
}
