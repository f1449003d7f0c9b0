/*
 * Holds a named command with its parameter list and defines value equality on it: the names must
 * match, and both lists must be null or hold the same items in the same order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Fennotra.WebserverSetup.Shared.Models
{
    public class ActionCommand
    {
        public string Name { get; set; }
        public List<string> Params { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is ActionCommand actionCommand)) return false;
            return string.Equals(Name, actionCommand.Name)
                && ((Params != null && actionCommand.Params != null && Params.SequenceEqual(actionCommand.Params))
                    || (Params == null && actionCommand.Params == null));
        }
    }
}
