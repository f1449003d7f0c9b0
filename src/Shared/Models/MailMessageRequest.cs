/*
 * Carries a client id, a list of recipients and a subject for a mail request.
 */
using System.Collections.Generic;

namespace Fennotra.WebserverSetup.Shared.Models
{
    public class MailMessageRequest
    {
        public string ClientId { get; set; }
        public IEnumerable<string> SendToList { get; set; }

        public string Subject { get; set; }
               
    }
}
