/*
 * Contract for two server operations that each take untyped Hashtable data and a progress
 * callback.
 */
using System;
using System.Collections;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IWebServerConfigurator
    {
        void Configure(Hashtable SrvData, Action progressCallback);
        void DeleteUrlAcl(Hashtable SrvData, Action progressCallback);
    }
}
