/*
 * Wraps one action command with per-step flags, and defines value equality over the flags and the
 * command.
 */
namespace Fennotra.WebserverSetup.Shared.Models
{
    public class ActionStep
    {
        public bool Silent { get; set; }
        public bool Log { get; set; }
        public bool IsMoveFolder { get; set; }
        public ActionCommand ActionCommand { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is ActionStep actionStep)) return false;
            // Compares Silent, Log and the command through ActionCommand.Equals; IsMoveFolder is
            // not compared, so steps that differ only there are equal.
            return Silent == actionStep.Silent
                && Log == actionStep.Log             
                && Equals(ActionCommand, actionStep.ActionCommand);
        }
    }
}
