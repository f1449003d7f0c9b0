namespace Fennotra.WebserverSetup.Shared.Services.Log
{
    /// <summary>
    /// Logfactory is used to create a new instance of the log class
    /// </summary>
    public class LogFactory
    {
        /// <summary>
        /// Creates a new Instance of the logile object
        /// </summary>
        /// <returns>
        ///  A new instnace of the ILog object that takes a logfilepath as its parameter
        /// </returns>
        public static ILog Create(string logFilePath)
        {
            // Wires Log to the concrete hosting system and file operation. A blank path yields a
            // log that writes nothing.
            return new Log(new HostingSystem(), new FileOperation(), logFilePath);
        }
    }
}
