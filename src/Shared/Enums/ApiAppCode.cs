/*
 * Application codes; without explicit values they number 0 to 6 in declared order.
 */
namespace Fennotra.WebserverSetup.Shared.Enums
{
    public enum ApiAppCode
    {
        JA_WS,
        JA_EBI,
        JA_FT,
        JA_JD,
        HA,
        JCAM,
        TRU
    }
}
