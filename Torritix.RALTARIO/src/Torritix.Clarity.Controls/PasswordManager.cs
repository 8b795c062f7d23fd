using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Torritix.Clarity.Controls
{
    /// <summary>
    /// Moves passwords between plain strings (the settings) and SecureString (the password boxes).
    /// </summary>
    public static class PasswordManager
    {
        /// <summary>
        /// Null gives an empty SecureString.
        /// </summary>
        public static SecureString ConvertStringToSecureString(string password)
        {
            SecureString secure = new SecureString();
            foreach (char c in password ?? string.Empty)
            {
                secure.AppendChar(c);
            }

            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Null gives an empty string.
        /// </summary>
        public static string ConvertSecureStringToString(SecureString password)
        {
            if (password == null)
            {
                return string.Empty;
            }

            IntPtr buffer = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(buffer);
            }
        }
    }
}
