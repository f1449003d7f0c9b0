/*
 * Runs Python's aiosmtpd as a child process on a port the OS picked as free, and does not return
 * until the server accepts connections. Delivered messages are read back from the maildir's new
 * folder. Dispose kills the process if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    /// <summary>Debian's aiosmtpd on a free port of 127.0.0.1, keeping what it receives in a maildir.</summary>
    public sealed class SmtpServer : IDisposable
    {
        private readonly Process _process;
        private readonly string _maildir = Path.Combine(StubProcess.NewFolder(), "mail");

        public SmtpServer()
        {
            // Binding to port 0 lets the OS choose a free port, which is read and then released
            // for aiosmtpd to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"-m aiosmtpd -n -l 127.0.0.1:{Port} -c aiosmtpd.handlers.Mailbox \"{_maildir}\"") { UseShellExecute = false });
            // Tries up to 100 connections, 100 ms apart, about ten seconds in all, and returns on
            // the first that succeeds.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("aiosmtpd did not start");
        }

        public int Port { get; }

        /// <summary>
        /// Returns an empty array while the maildir has no new folder.
        /// </summary>
        public string[] Messages => Directory.Exists(Path.Combine(_maildir, "new"))
            ? Directory.GetFiles(Path.Combine(_maildir, "new")).Select(File.ReadAllText).ToArray()
            : new string[0];

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.Dispose();
        }
    }
}
