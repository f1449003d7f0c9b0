/*
 * Contract turning class-typed objects into strings and back; the class constraint excludes value
 * types.
 */
namespace Fennotra.WebserverSetup.Shared.Utilities {
    public interface ISerializer {
        string Serialize<T>(T input) where T : class;
        T Deserialize<T>(string jsonstring) where T : class;
    }
}
