/*
 * Checks that a log from LogFactory.Create creates a missing Logs folder and appends one line per
 * Write call, each a date and time stamp, a space, then the message.
 */
using System.IO;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    public class LogTests
    {
        [Fact]
        public void WriteAppendsATimestampedLineAndCreatesTheFolder()
        {
            var path = Path.Combine(StubProcess.NewFolder(), "Logs", "20261211.test.log");
            var log = LogFactory.Create(path);

            log.Write("first");
            log.Write("second");

            var lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} first$", lines[0]);
            Assert.EndsWith(" second", lines[1]);
        }
    }
}
