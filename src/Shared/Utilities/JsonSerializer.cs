/*
 * Wraps JavaScriptSerializer behind ISerializer, with a factory that always returns the JSON
 * implementation. Also holds static helpers for email validation and MD5 hex hashing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Fennotra.WebserverSetup.Shared.Utilities
{
    public class JsonSerializer : ISerializer
    {
        public T Deserialize<T>(string jsonstring) where T : class
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Deserialize<T>(jsonstring);
        }

        public string Serialize<T>(T input) where T : class
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(input);
        }
    }

    public class SerializerFactory
    {
        public static ISerializer Create()
        {
            return new JsonSerializer();
        }
    }

    public class Utilities
    {
        public static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                // Input with a display name or surrounding text can still parse, but its Address
                // differs from the input, so the method returns false. Null, empty or malformed
                // input throws and also returns false.
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }
        public static string Md5GenerateHash(string message)
        {
            using (var md5 = MD5.Create())
            {
                // Hashes the UTF-8 bytes. Each of the 16 hash bytes becomes two lowercase hex
                // digits, giving a 32-character string.
                var data = md5.ComputeHash(Encoding.UTF8.GetBytes(message));
                var sBuilder = new StringBuilder();
                for (var i = 0; i < data.Length; i++)
                {
                    sBuilder.Append(data[i].ToString("x2"));
                }
                return sBuilder.ToString();
            }
        }
    }
}
