/*
 * Carries a user name, a service name and a security key together.
 */
namespace Fennotra.WebserverSetup.Shared.Models
{
    public class WindowsAccountMessage
    {
        public string UserName { get; set; }
        public string ServiceName { get; set; }
        public string SecurityKey { get; set; }
    }
}
