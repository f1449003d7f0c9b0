/*
 * Carries an install request's application name, requesting app code, mode and token as plain,
 * unvalidated strings.
 */
namespace Fennotra.WebserverSetup.Shared.Models
{
    public class AppInstallerRequest
    {
        public string ApplicationName { get; set; }
        public string RequestingAppCode { get; set; }
        public string Mode { get; set; }
        public string Token { get; set; }
    }
}
