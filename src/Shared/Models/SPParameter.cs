/*
 * Name and string value of one command parameter, added by the repository through AddWithValue.
 */
namespace Fennotra.WebserverSetup.Shared.Models
{
    public class SPParameter
    {
        public string ParamName { get; set; }
        public string Value { get; set; }
    }
}
