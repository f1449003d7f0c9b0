/*
 * Sends mail over SMTP in two ways. The three-argument SendEmail uses settings loaded once in the
 * constructor, reports success as a bool and logs instead of throwing. The longer overload takes
 * every server detail as an argument and lets exceptions reach the caller. CreateEmailMessage
 * builds an HTML message for the first path, taking recipients from ParseSendTo, which splits on
 * commas, semicolons and line breaks and keeps only parts that IsValidEmail accepts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class EmailSendlerService : IEmailSenderService
    {


        private readonly SMTPSetting _setting;

        private readonly ILog _log;


        public EmailSendlerService(ISMTPSettingService settingService, ILog log)
        {
            // A null settings service leaves _setting null, and SendEmail then returns false
            // without trying to send.
            if (settingService != null)
            {
                _setting = settingService.GetSMTPSetting();
            }

            _log = log;
        }


        public bool SendEmail(string sendTo, string subject, string messageBody)
        {
            bool isSent = false;

            try
            {
                SmtpClient smtpClient = null;
                if (_setting != null)
                {
                    // An empty Port falls back to 25; a non-numeric value makes int.Parse throw,
                    // which the catch below logs and turns into false.
                    int port = string.IsNullOrEmpty(_setting.Port) ? 25 : int.Parse(_setting.Port);
                    smtpClient = new SmtpClient();
                    smtpClient.Host = _setting.Host;
                    smtpClient.Port = port;
                    smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    smtpClient.UseDefaultCredentials = false;
                    smtpClient.EnableSsl = _setting.EnableSsl;
                    smtpClient.Credentials = new NetworkCredential(_setting.UserName, _setting.Password);
                }

                if (smtpClient != null)
                {
                    // Without a configured sender, the From address is "noreplay@" followed by the
                    // SMTP host.
                    var sendFrom = string.IsNullOrEmpty(_setting.SendFrom) ? "noreplay@" + _setting.Host : _setting.SendFrom;
                    // client and smtpClient are the same object; this declaration only disposes it
                    // when the block ends.
                    using var client = smtpClient;
                    // If no recipient passes validation, the message has no To address and Send
                    // throws, which is logged and returns false.
                    using var message = CreateEmailMessage(sendFrom, sendTo, subject, messageBody, true);

                    // The log line records host, port, user name and SSL flag, but not the
                    // password.
                    _log.Write($"Sending email: Host = {smtpClient.Host}, port:{smtpClient.Port}, UserName: {_setting.UserName}, EnableSsl: {smtpClient.EnableSsl}");
                    smtpClient.Send(message);

                    // True only means Send returned without an exception.
                    isSent = true;

                }
                
            }
            catch (Exception e)
            {
                _log.Write("exception 1 : " + e.Message);
            }

            return isSent;
        }

        public void SendEmail(string mailsender, string sendTo, string subject, string mailbody, string senderHost, int senderPort, string username, string password, bool enableSsl = true)
        {
            using var msg = new MailMessage(mailsender,sendTo);

            using var smtpClient = new SmtpClient();
            smtpClient.Port = senderPort;
            smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

            // Credentials and SSL are set only when both username and password are non-empty;
            // otherwise the mail goes unauthenticated and EnableSsl keeps its default of false,
            // whatever enableSsl says.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                smtpClient.EnableSsl = enableSsl;
                smtpClient.UseDefaultCredentials = false;
                smtpClient.Credentials = new NetworkCredential(username, password);
            }

            smtpClient.Host = senderHost;
            msg.Subject = subject;
            msg.Body = mailbody;

            // The body goes as plain text because IsBodyHtml is not set here.
            smtpClient.Send(msg);
        }

        private MailMessage CreateEmailMessage(string emailFrom, string sendTo, string subject, string msgBody, bool isBodyHtml)
        {
            var msg = new MailMessage();
            // For example, "one, two;three" splits into three trimmed parts, and each is added
            // only if MailAddress accepts it.
            foreach (var email in ParseSendTo(sendTo, ',', ';', '\n', '\r'))
            {
                msg.To.Add(email);
            }

            msg.From = new MailAddress(emailFrom);
            msg.Subject = subject;
            msg.Body = msgBody;
            msg.IsBodyHtml = isBodyHtml;

            return msg;
        }

        public IEnumerable<string> ParseSendTo(string sendTo, params char[] separators)
        {
            // This iterator runs only when enumerated; null or whitespace input yields nothing.
            // Adjacent separators such as "\r\n" produce empty parts, and each of those fails
            // validation and writes a log line.
            if (!string.IsNullOrWhiteSpace(sendTo))
            {
                var r = sendTo.Trim().Split(separators);
                foreach (var addr in r)
                {
                    var s = addr.Trim();
                    if (IsValidEmail(s))
                    {
                        yield return s;
                    }
                }
            }
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                // Validity means whatever MailAddress parsing accepts; the parsed object is
                // discarded.
                var addr = new MailAddress(email);
            }
            catch (Exception) 
            {
                _log.Write("Email address:" + email + " is not valid.");
                return false;
            }
            
            return true;
        }
    }


}
