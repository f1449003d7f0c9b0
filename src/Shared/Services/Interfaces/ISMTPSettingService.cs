/*
 * Contract with a single parameterless call that supplies an SMTPSetting model.
 */
using Fennotra.WebserverSetup.Shared.Models;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface ISMTPSettingService
    {
        SMTPSetting GetSMTPSetting();
    }
}
