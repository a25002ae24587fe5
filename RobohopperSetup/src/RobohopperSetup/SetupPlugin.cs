/*
 * Rhino plugin loaded at startup that runs SuiteInstaller.RunOnLoad once and never lets its
 * failure block loading.
 */
using System;
using Rhino;
using Rhino.PlugIns;

namespace RobohopperSetup
{
    // Plugin caricato all'avvio. OnLoad esegue l'installazione in modo difensivo:
    // QUALUNQUE errore viene loggato e ignorato -- il plugin si carica comunque.
    public class SetupPlugin : PlugIn
    {
        /// <summary>
        /// Instance is set in the constructor, so it is available as soon as Rhino creates the
        /// plugin.
        /// </summary>
        public SetupPlugin() { Instance = this; }

        public static SetupPlugin Instance { get; private set; }

        public override PlugInLoadTime LoadTime { get { return PlugInLoadTime.AtStartup; } }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                SuiteInstaller.RunOnLoad();
            }
            catch (Exception e)
            {
                // Each report has its own try, so a failing command-line write cannot skip the log
                // entry, and neither can escape OnLoad.
                try { RhinoApp.WriteLine("Robohopper setup: " + e.Message); } catch { }
                try { SuiteInstaller.Log("OnLoad EXCEPTION: " + e?.ToString()); } catch { }
            }
            return LoadReturnCode.Success;
        }
    }
}
