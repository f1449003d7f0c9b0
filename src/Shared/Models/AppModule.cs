namespace Fennotra.WebserverSetup.Shared.Models
{
    /// <summary>
    /// Name and version of one installed application module.
    /// </summary>
    public class AppModule
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
