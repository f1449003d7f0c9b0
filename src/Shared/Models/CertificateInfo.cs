namespace Fennotra.WebserverSetup.Shared.Models
{
    /// <summary>
    /// The expiry is kept as text; any parsing is left to the reader.
    /// </summary>
    public class CertificateInfo
    {
        public string Name { get; set; }
        public string ExpDateTime { get; set; }
    }
}
