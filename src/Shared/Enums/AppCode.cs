/*
 * Application codes; without explicit values they number 0 to 4 in declared order.
 */
namespace Fennotra.WebserverSetup.Shared.Enums
{
    public enum AppCode
    {
        WS,
        EBI,
        FT,
        JD,
        SHARED
    }
}
