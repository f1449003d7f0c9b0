using System;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public abstract class HostServiceBase
    {
        protected HostServiceBase(string variableName)
        {
            AppEnv = Environment.GetEnvironmentVariable(variableName);
        }

        public string AppEnv { get; }
    }
}
