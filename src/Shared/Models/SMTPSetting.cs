/*
 * Holds SMTP connection settings and maps one reader row into a new instance, so
 * GetItemsByDataReader<SMTPSetting> can load them.
 */
using Fennotra.WebserverSetup.Shared.DBRepository;
using System.Data.SqlClient;

namespace Fennotra.WebserverSetup.Shared.Models
{
    public class SMTPSetting : IWSDataReaderMapper<SMTPSetting>
    {
        public string Host { get; set; }
        public string Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool EnableSsl { get; set; }
        public string SendFrom { get; set; }

        /// <summary>
        /// Reads the columns EnableSsl, host, port, login_name, login_pwd and SendFrom. A NULL cell
        /// leaves false or null, and a missing column throws. Returns null rather than an empty
        /// object when the reader or the utility is null.
        /// </summary>
        public SMTPSetting GetDataReaderMappedObject(IWSDataReaderHandlerUtility datautility, SqlDataReader reader)
        {
            SMTPSetting smtpdata = null;

            if(reader != null && datautility != null)
            {
                // A fresh object per row keeps list entries distinct even though one mapper
                // instance serves every row.
                smtpdata = new SMTPSetting();
                smtpdata.EnableSsl = datautility.GetDataFromReader<bool>(reader, "EnableSsl");
                smtpdata.Host = datautility.GetDataFromReader<string>(reader, "host");
                smtpdata.Port = datautility.GetDataFromReader<string>(reader, "port");
                smtpdata.UserName = datautility.GetDataFromReader<string>(reader, "login_name");
                smtpdata.Password = datautility.GetDataFromReader<string>(reader, "login_pwd");
                smtpdata.SendFrom = datautility.GetDataFromReader<string>(reader, "SendFrom");
            }

            return smtpdata;
        }
    }
}
