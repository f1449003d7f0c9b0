/*
 * Maps "true", "1" or "yes" in any letter case to true and every other string to false; a null
 * argument throws at ToUpper.
 */
namespace Fennotra.WebserverSetup.Shared.Helper
{
    public class Converter
    {
        public static bool StringToBoolean(string value)
        {
            bool boolValue = false;
            string v = value.ToUpper();
            if (v == "TRUE" || v == "1" || v == "YES") boolValue = true;
            return boolValue;
        }
    }
}
