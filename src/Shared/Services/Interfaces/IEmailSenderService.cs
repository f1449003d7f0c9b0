/*
 * Two send forms: a short one with recipient, subject and body returning a bool, and a full one
 * taking sender, SMTP host, port and credentials, with enableSsl defaulting to true.
 */
namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IEmailSenderService
    {
        bool SendEmail(string sendTo, string subject, string messageBody);
        void SendEmail(string mailsender, string sendTo, string subject, string mailbody, string senderHost, int senderPort, string username, string password, bool enableSsl = true);
    }
}
