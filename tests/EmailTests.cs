/*
 * Tests that SMTP settings are read from the account profile stored through the SqlServer helper,
 * or from an ADM_EMailParameters table when one exists, and that EmailSendlerService sends through
 * them to a local SmtpServer. Each test builds its own SqlServer and SmtpServer in using blocks,
 * so nothing carries over between tests. The settings repository reads from sql.Handler, and the
 * sender logs to sql.Log, which the asserts then read back as sql.LogText.
 */
using System.Collections.Generic;
using Fennotra.WebserverSetup.Shared.Services;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    public class EmailTests
    {
        /// <summary>
        /// Stores SMTP keys in the profile under the same database name that the repository's
        /// handler reads. The port is taken as a parameter so a test can point mail at its own
        /// SmtpServer.
        /// </summary>
        private static void WriteSmtpProfile(SqlServer sql, int port)
        {
            sql.Service("FennotraData").UpdateZzProfile(new SortedDictionary<string, string>
            {
                ["SMTPServer"] = "127.0.0.1",
                ["SMTPPort"] = port.ToString(),
                ["SMTPUser"] = "mailer",
                ["SMTPPwd"] = "",
                ["SendFrom"] = "server@acme.example",
                ["EnableSsl"] = "false"
            }, "8080");
        }

        [Fact]
        public void MailGoesThroughTheProfileSmtpSettingsToEachValidAddress()
        {
            using (var sql = new SqlServer("FennotraData"))
            using (var smtp = new SmtpServer())
            {
                WriteSmtpProfile(sql, smtp.Port);
                // The repository reads the profile written just above, so WriteSmtpProfile has to
                // run first.
                var settingService = new SMTPSettingRepositoryService(sql.Handler("FennotraData"));

                var setting = settingService.GetSMTPSetting();
                // The recipient string holds two addresses split by a semicolon, and the second
                // one is not a valid address.
                var sent = new EmailSendlerService(settingService, sql.Log).SendEmail("admin@acme.example;not an address", "Server restarted", "The web server restarted.");

                Assert.Equal("127.0.0.1", setting.Host);
                Assert.Equal("mailer", setting.UserName);
                Assert.False(setting.EnableSsl);
                // SendEmail still returns true when one address is rejected, as long as a valid
                // one is left to receive the mail.
                Assert.True(sent);
                // Exactly one message arrives, so the invalid address is skipped rather than sent
                // separately.
                var message = Assert.Single(smtp.Messages);
                Assert.Contains("To: admin@acme.example", message);
                Assert.Contains("From: server@acme.example", message);
                Assert.Contains("Subject: Server restarted", message);
                Assert.Contains("The web server restarted.", message);
                Assert.Contains($"Sending email: Host = 127.0.0.1, port:{smtp.Port}", sql.LogText);
                // The skipped address is logged by its raw text in the form "Email address:<text>
                // is not valid."
                Assert.Contains("Email address:not an address is not valid.", sql.LogText);
            }
        }

        [Fact]
        public void EmailParametersTableWinsOverTheProfile()
        {
            using (var sql = new SqlServer("FennotraData"))
            {
                WriteSmtpProfile(sql, 2525);
                // The table has a row with company code 01 and form type DM, and a row with code
                // 00 and form type dm. Only the second row's values come back below.
                Assert.True(sql.Service("FennotraData").ExecuteNonSqlQuery(
                    "CREATE TABLE ADM_EMailParameters (CompanyCode char(2), FormType varchar(4), SMTPServerName varchar(100), OutGoingMailPort varchar(10), " +
                    "ServerPasswordAuthentication char(1), ServerLoginName varchar(100), ServerLoginPassword varchar(100), FromEMailAddress varchar(100), [Encryption] char(1)) " +
                    "INSERT INTO ADM_EMailParameters VALUES ('01', 'DM', 'other.acme.example', '26', 'N', 'x', 'x', 'x@acme.example', 'N'), " +
                    "('00', 'dm', 'mail.acme.example', '587', 'Y', 'dm-user', 'dm-pass', 'dm@acme.example', 'T')", null));

                var setting = new SMTPSettingRepositoryService(sql.Handler("FennotraData")).GetSMTPSetting();

                Assert.Equal("mail.acme.example", setting.Host);
                // Port stays the string from the table, and an Encryption value of T turns on
                // EnableSsl.
                Assert.Equal("587", setting.Port);
                Assert.Equal("dm-user", setting.UserName);
                Assert.Equal("dm-pass", setting.Password);
                Assert.Equal("dm@acme.example", setting.SendFrom);
                Assert.True(setting.EnableSsl);
            }
        }

        [Fact]
        public void WithoutSettingsNothingIsSentAndTheLogTellsWhy()
        {
            using (var sql = new SqlServer("FennotraData"))
            {
                var settingService = new SMTPSettingRepositoryService(sql.Handler("FennotraData"));

                // With no profile and no table, the setting comes back with an empty host rather
                // than null.
                Assert.Equal("", settingService.GetSMTPSetting().Host);
                Assert.False(new EmailSendlerService(settingService, sql.Log).SendEmail("admin@acme.example", "s", "b"));
                // The failed send is reported in the log through the "exception 1 : " entry, not
                // thrown to the caller.
                Assert.Contains("exception 1 : ", sql.LogText);
            }
        }

        [Fact]
        public void ExplicitServerOverloadDeliversToTheNamedServer()
        {
            using (var smtp = new SmtpServer())
            {
                // This overload takes the server, port, credentials and SSL flag directly, so it
                // works with both constructor arguments null.
                new EmailSendlerService(null, null).SendEmail("noreply@acme.example", "ops@acme.example", VariableName.DefaultEmailSubject,
                    VariableName.DefaultEmailBody, "127.0.0.1", smtp.Port, "", "", false);

                var message = Assert.Single(smtp.Messages);
                Assert.Contains("To: ops@acme.example", message);
                Assert.Contains("Subject: " + VariableName.DefaultEmailSubject, message);
            }
        }
    }
}
