/*
 * Holds the ordered pre-installer steps and defines equality by those steps.
 */
using System.Collections.Generic;
using System.Linq;

namespace Fennotra.WebserverSetup.Shared.Models
{
    public class PackageSetupConfiguration
    {
        public List<ActionStep> Preinstaller { get; set; }

        /// <summary>
        /// Equal only when both lists are non-null and match element by element in order under
        /// ActionStep's Equals; an instance whose list is null equals nothing, including itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            var inputConfig = obj as PackageSetupConfiguration;

            return inputConfig != null
                    && this.Preinstaller != null
                    && inputConfig.Preinstaller != null
                    && Enumerable.SequenceEqual(this.Preinstaller, inputConfig.Preinstaller);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
