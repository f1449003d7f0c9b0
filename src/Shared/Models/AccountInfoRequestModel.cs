/*
 * Carries an account code, a mode and a token as one request payload.
 */
namespace Fennotra.WebserverSetup.Shared.Models
{
    public class AccountInfoRequestModel
    {
        public string AccountCode { get; set; }

        public string Mode { get; set; }

        public string Token { get; set; }
    }
}
