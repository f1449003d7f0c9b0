using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using X509Store = System.Security.Cryptography.X509Certificates.X509Store;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class WebServerConfigurator : IWebServerConfigurator
    {
        private readonly IHostCmdExecuter _hostCmdExecuter;
        private readonly ILog _log;

        public WebServerConfigurator(IHostCmdExecuter hostCmdExecuter, ILog log)
        {
            _hostCmdExecuter = hostCmdExecuter;
            _log = log;
        }

        /// <summary>
        /// Empty or null counts as safe so a missing port still yields a portless URL; anything
        /// else must be one or more ASCII-free digits only, e.g. "8080" passes and "80;x" fails.
        /// </summary>
        private static bool IsSafePort(string port)
        {
            return string.IsNullOrEmpty(port) || Regex.IsMatch(port, @"^\d+$");
        }

        public void DeleteUrlAcl(Hashtable SrvData, Action progressCallback)
        {
            List<string> listOfCommands = new List<string>();
            string Http_Port = (string)SrvData["HttpPort"];
            string Https_Port = (string)SrvData["HTTPSPort"];
            bool httpPortValid = IsSafePort(Http_Port);
            bool httpsPortValid = IsSafePort(Https_Port);
            Https_Port = string.IsNullOrEmpty(Https_Port) ? string.Empty : ":" + Https_Port;
            Http_Port = string.IsNullOrEmpty(Http_Port) ? string.Empty : ":" + Http_Port;

            string urlHTTP = string.Format(@"http del urlacl url=""http://+{0}/""", Http_Port);
            string urlHTTPS = string.Format(@"http del urlacl url=""https://+{0}/""", Https_Port);
            if (httpPortValid)
                listOfCommands.Add(urlHTTP);
            if (httpsPortValid)
                listOfCommands.Add(urlHTTPS);
            foreach (var command in listOfCommands)
            {
                // Commands run one at a time in list order; an exception from one stops the rest
                // and reaches the caller.
                _hostCmdExecuter.Execute("netsh.exe", command, null, progressCallback, progressCallback, true);
            }
        }

        public void Configure(Hashtable SrvData, Action progressCallback)
        {
            string Http_Port = string.Empty;
            // A blank or non-numeric HTTP port leaves Http_Port empty, so no HTTP reservation is
            // deleted.
            if (!string.IsNullOrWhiteSpace((string)SrvData["HttpPort"]) && IsSafePort((string)SrvData["HttpPort"]))
            {
                Http_Port = ":" + (string)SrvData["HttpPort"];
            }
            // Null is matched as empty, which fails "^\d+$", so a missing HTTPS port disables
            // every HTTPS step below.
            Regex rgx = new Regex(@"^\d+$");
            string Port_HTTPS = rgx.Match((string)SrvData["HTTPSPort"] ?? string.Empty).Success ?
                ":" + SrvData["HTTPSPort"]?.ToString() :
                string.Empty;
            var CertificateName = (string)SrvData["Certificate"];
            var domainUserName = (string)SrvData["DomainUserName"];
            var exitCode = 0;
            List<string> listOfCommands = new List<string>();
            // The old binding and reservation are queued before the add command so the add runs
            // against a freed ipport. The HTTPS reservation is only deleted here, never re-added.
            if (!string.IsNullOrWhiteSpace(Port_HTTPS) && !string.IsNullOrWhiteSpace(CertificateName))
            {
                var deleteIPPort = string.Format(@"http del sslcert ipport=""0.0.0.0{0}""", Port_HTTPS);
                listOfCommands.Add(deleteIPPort);
                string ResHTTPS = string.Format(@"http del urlacl url=""https://+{0}/""", Port_HTTPS);
                listOfCommands.Add(ResHTTPS);
            }
            if ((!string.IsNullOrWhiteSpace(Http_Port)))
            {
                string ResHTTP = string.Format(@"http del urlacl url=""http://+{0}/""", Http_Port);
                listOfCommands.Add(ResHTTP);
            }

            // set SSL Certificate
            if (exitCode == 0 && !string.IsNullOrWhiteSpace(Port_HTTPS) && !string.IsNullOrWhiteSpace(CertificateName))
            {
                // Opened outside the try, so a missing store or access error propagates to the
                // caller before any command runs.
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                // Subject-name search matches substrings and validOnly is false, so expired
                // certificates count; only the first match is used.
                X509Certificate2Collection certCollection = store.Certificates.Find(
                    X509FindType.FindBySubjectName,
                    CertificateName.Trim(), false);

                // With no match the delete commands still run, leaving the HTTPS port without a
                // certificate binding.
                if (certCollection != null && certCollection.Count > 0)
                {
                    var addSslcert = string.Format(@"http add sslcert ipport=""0.0.0.0{0}"" certhash=""{1}"" appid=""{2}""",
                        Port_HTTPS, certCollection[0].Thumbprint, "{" + Guid.NewGuid() + "}");
                    listOfCommands.Add(addSslcert);
                }
                store.Close();
            }
            // Failures are logged together with the full command list and not rethrown, so the
            // caller cannot tell whether any command ran.
            try
            {
                _log.Write("Register Https: " + string.Join(", ", listOfCommands));
                foreach (var command in listOfCommands)
                {
                    _hostCmdExecuter.Execute("netsh.exe", command, null, progressCallback, progressCallback, true);
                }
            }
            catch(Exception ex)
            {
                _log.Write(ex.Message);
                _log.Write("Register Https: " + string.Join(", ", listOfCommands));
            }
        }
    }
}
