/*
 * Carries an application, a mode and a token as a request payload.
 */
namespace Fennotra.WebserverSetup.Shared.Models
{
    public class ApplicationRequestModel
    {
        public string app { get; set; }

        public string mode { get; set; }

        public string token { get; set; }
    }
}
