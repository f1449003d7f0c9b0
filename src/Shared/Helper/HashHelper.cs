/*
 * Hashes the UTF-8 bytes of an account code with MD5 and returns the 16-byte digest as 32
 * lowercase hex characters; "abc" gives 900150983cd24fb0d6963f7d28e17f72.
 */
using System.Security.Cryptography;
using System.Text;

namespace Fennotra.WebserverSetup.Shared.Helper
{
    public static class HashHelper
    {
        public static string GetHashedAccount(string accountCode)
        {
            using (var mD5 = MD5.Create())
            {
                var hashedAccount = mD5.ComputeHash(Encoding.UTF8.GetBytes(accountCode));

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashedAccount.Length; i++)
                {
                    // "x2" pads each byte to two digits, so 0x0A becomes "0a".
                    sb.Append(hashedAccount[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }
    }
}
