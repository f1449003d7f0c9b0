/*
 * Internal .NET release levels with NOTFOUND as 0, then ordered from oldest to newest.
 */
namespace Fennotra.WebserverSetup.Shared.Services
{
    enum DotNetRelease
    {
        NOTFOUND,
        NET45,
        NET451,
        NET452,
        NET46,
        NET461,
        NET462,
        NET47,
        NET471,
        NET472,
        NET48,
        NET6
    }
}
