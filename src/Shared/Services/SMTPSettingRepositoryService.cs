/*
 * Reads the outgoing mail settings from the database through the repository handler and returns
 * the first row as an SMTPSetting. When no row comes back, it returns a setting with empty strings
 * and SSL off. The single SQL batch picks its source table at run time, so callers get the same
 * shape whichever table the database holds.
 */
using System.Data;
using System.Linq;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.DBRepository;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class SMTPSettingRepositoryService : ISMTPSettingService
    {
        private readonly IWSDBRepositoryHandler _dbRepositoryHandler;
        public SMTPSettingRepositoryService(IWSDBRepositoryHandler dbRepositoryHandler)
        {
            _dbRepositoryHandler = dbRepositoryHandler;
        }

        /// <summary>
        /// The batch has two branches, and each ends in one SELECT with the same column aliases, so
        /// one result shape serves both.
        /// </summary>
        public SMTPSetting GetSMTPSetting()
        {
            // If ADM_EMailParameters exists, only its row for company '00' and form type 'DM' is
            // read. Nulls become empty strings, and Encryption 'T' or 'S' gives EnableSsl 1 while
            // any other value gives 0; with no such row, nothing is returned. Otherwise each
            // setting is read by name from zzProfile into a variable and inserted as a single row,
            // so that branch always returns exactly one row even if every name is missing. There,
            // SendFrom falls back to the SMTP user and EnableSsl to 0.
            string sql = @"IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[ADM_EMailParameters]') AND type in (N'U'))
                                BEGIN
                                SELECT  ISNULL(SMTPServerName,'') as host,
                                        ISNULL(OutGoingMailPort,'') as port,
                                        ISNULL(ServerPasswordAuthentication,'') as auth,
                                        ISNULL(ServerLoginName,'') as login_name,
                                        ISNULL(ServerLoginPassword,'') as login_pwd,
                                        ISNULL(FromEMailAddress,'') as SendFrom,
									    CASE  ISNULL([Encryption],'')
									    WHEN 'T' THEN 1
									    WHEN 'S' THEN 1
									    ELSE 0
									    END as EnableSsl
                                FROM dbo.ADM_EMailParameters
                                WHERE CompanyCode = '00' AND UPPER(FormType) = 'DM'
                                END
                                ELSE
                                BEGIN
                                DECLARE @SMTPSettings  Table (SMTPPort VARCHAR(10), SMTPPwd VARCHAR(100), SMTPServer nvarchar(100),SMTPUser nvarchar(100), SendFrom nvarchar(100), EnableSsl bit)
                                DECLARE @SMTPPort nvarchar(10),@SMTPPwd VARCHAR(100), @SMTPServer nvarchar(100),@SMTPUser nvarchar(100), @SendFrom nvarchar(100), @EnableSsl bit
                                SELECT TOP 1 @SMTPPort= 
                                      [Value]
                                  FROM [dbo].[zzProfile] where Name='SMTPPort'
                                  SELECT TOP 1 @SMTPPwd= 
                                      [Value]
                                  FROM [dbo].[zzProfile] where Name='SMTPPwd'
                                  SELECT TOP 1 @SMTPServer= 
                                      [Value]
                                  FROM [dbo].[zzProfile] where Name='SMTPServer'
                                  SELECT TOP 1 @SMTPUser= 
                                      [Value]
                                  FROM [dbo].[zzProfile] where Name='SMTPUser'
                                  SELECT TOP 1 @SendFrom= 
                                      [Value]
                                  FROM [dbo].[zzProfile] where Name='SendFrom'
                                  SELECT TOP 1  @EnableSsl= 
                                      [Value]
                                  FROM [dbo].[zzProfile] where Name='EnableSsl'

                                INSERT INTO @SMTPSettings 
                                VALUES(@SMTPPort,@SMTPPwd,@SMTPServer,@SMTPUser,@sendfrom,@EnableSsl)

                                SELECT SMTPPort as port, SMTPPwd as login_pwd, SMTPServer as host ,SMTPUser as login_name ,isnull(@sendfrom,SMTPUser) as SendFrom, IsNull(EnableSsl,0) as EnableSsl
                                FROM @SMTPSettings
                                END";

            var records = _dbRepositoryHandler.GetItemsByDataReader<SMTPSetting>(sql, CommandType.Text);

            // Only the first row is used if several come back; a null or empty result falls
            // through to the blank default below.
            if (records != null && records.Any())
                return records.FirstOrDefault();

            // Reached, for example, when the parameter table exists but has no '00'/'DM' row;
            // every text field is empty rather than null, and SSL is off.
            return new SMTPSetting
            {
                Host = string.Empty,
                Port = string.Empty,
                UserName = string.Empty,
                Password = string.Empty,
                EnableSsl = false,
                SendFrom = string.Empty
            };
        }
    }
}
