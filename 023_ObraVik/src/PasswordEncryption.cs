using System.Security.Cryptography;
using System.Text;

namespace ObraVik
{
    /// <summary>
    /// Saved passwords (SSHConnectionSettings.EncryptedSavedPassword): protected for the current user by the system's
    /// data protection, with the purpose they were saved for, so that only that user and purpose read them back.
    /// </summary>
    public static class PasswordEncryption
    {
        public static byte[] Encrypt(string password, string purpose)
        {
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// The password saved for the purpose; null when none is saved. Throws when the data was saved by another user
        /// or for another purpose.
        /// </summary>
        public static string Decrypt(byte[] encryptedPassword, string purpose)
        {
            if (encryptedPassword == null)
                return null;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(encryptedPassword, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser));
        }
    }
}
