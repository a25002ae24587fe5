// STAND-IN for the Rhino host program: loads each plug-in path given on the command line, shows
// a main window, raises RhinoApp.Idle from the message loop and runs each line typed on standard
// input through RhinoApp.RunScript on the UI thread. Quits on "Exit" or at the end of input.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Rhino;
using Rhino.PlugIns;

namespace RhinoHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Plug-ins reference RhinoCommon and each other by name: hand out the loaded copy.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == new System.Reflection.AssemblyName(e.Name).Name);

            var main = new Form { Text = "Rhino", Width = 1024, Height = 768 };
            var output = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = "Rhino stand-in: type commands on standard input." };
            main.Controls.Add(output);
            RhinoApp.SetMainWindowHandle(main.Handle);
            Application.Idle += (s, e) => RhinoApp.RaiseIdle();

            foreach (var path in args)
            {
                var rc = PlugIn.LoadPlugIn(path, out var id);
                RhinoApp.WriteLine("LoadPlugIn " + path + " -> " + rc);
            }

            var input = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    var cmd = line.Trim();
                    if (cmd.Length == 0) continue;
                    if (string.Equals(cmd.TrimStart('_', '-'), "Exit", StringComparison.OrdinalIgnoreCase)) break;
                    main.BeginInvoke(new Action(() => RhinoApp.RunScript(cmd, true)));
                }
                main.BeginInvoke(new Action(Application.Exit));
            }) { IsBackground = true };
            main.Shown += (s, e) => input.Start();
            Application.Run(main);
            return 0;
        }
    }
}
