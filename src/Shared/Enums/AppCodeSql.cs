/*
 * SHARED is 1 and JCAM is 2; None takes the next value, 3.
 */
namespace Fennotra.WebserverSetup.Shared.Enums
{
    public enum AppCodeSql
    {
        SHARED = 1,
        JCAM = 2,
        None
    }
}
