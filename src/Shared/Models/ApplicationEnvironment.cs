using System.Collections.Generic;

namespace Fennotra.WebserverSetup.Shared.Models
{
    /// <summary>
    /// The server's certificate status and installed modules, plus an integer action type.
    /// </summary>
    public class ApplicationEnvironment
    {
        public CertificateInfo CertificateStatus { get; set; }
        public List<AppModule> ServerApps { get; set; }
        public int ActionType { get; set; }
    }
}
