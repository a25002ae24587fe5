/*
 * Registers the RobohopperWelcome Rhino command, which reopens the setup wizard through
 * WizardHost.Show and always reports success.
 */
using Rhino;
using Rhino.Commands;

namespace RobohopperSetup
{
    // Comando RobohopperWelcome: riapre manualmente il wizard di setup.
    public class RobohopperWelcomeCommand : Command
    {
        public override string EnglishName => "RobohopperWelcome";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            WizardHost.Show();
            return Result.Success;
        }
    }
}
