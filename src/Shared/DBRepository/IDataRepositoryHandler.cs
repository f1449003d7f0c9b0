/*
 * Extends the repository contract with a reader query whose results come back as plain strings
 * instead of mapped objects.
 */
using Fennotra.WebserverSetup.Shared.Models;
using System.Collections.Generic;
using System.Data;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    public interface IDataRepositoryHandler : IWSDBRepositoryHandler
    {
        List<string> GetItemsByDataReader(string sql, CommandType type, params SPParameter[] spparameters);
    }
}
