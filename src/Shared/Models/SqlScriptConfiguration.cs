/*
 * Describes one SQL script by version number, file name, target schema and custom and init flags,
 * and is marked [Serializable] for runtime serialization.
 */
using System;

namespace Fennotra.WebserverSetup.Shared.Models
{
    [Serializable]
    public class SqlScriptConfiguration
    {
        public float VersionNumber { get; set; }
        public string FileName { get; set; }
        public string TargetSchema { get; set; }

        public bool IsCustom { get; set; }
        public bool IsInit { get; set; }
    }
}
