/*
 * Runs a command with arguments in a working directory, optionally between before and after
 * callbacks, and runs a PowerShell script with named string parameters.
 */
using System.Collections.Generic;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHostCmdExecuter
    {
        /// <summary>
        /// isLog is a nullable bool that defaults to true.
        /// </summary>
        void Execute(string cmd, string args, string workingDir, bool? isLog = true);

        void Execute(string cmd, string args, string workingDir, System.Action beforeCallback, System.Action afterCallback, bool? isLog = true);

        bool ExecutePowerShell(string script, Dictionary<string, string> parameters);
    }
}
