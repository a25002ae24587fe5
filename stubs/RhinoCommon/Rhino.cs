// STAND-IN for RhinoCommon (Rhino is not served by any registry): only the members the
// Robohopper plug-ins call. RunScript runs the loaded commands, LoadPlugIn loads a plug-in
// assembly for real; the host program (stubs/Rhino) raises Idle and owns the main window.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Rhino
{
    public static class RhinoApp
    {
        static IntPtr _mainWindow;

        public static event EventHandler Idle;

        public static void WriteLine(string message) => Console.WriteLine(message);

        public static IntPtr MainWindowHandle() => _mainWindow;

        // Host side: the window whose handle MainWindowHandle returns.
        public static void SetMainWindowHandle(IntPtr handle) { _mainWindow = handle; }

        // Host side: called from the message loop when it runs out of messages.
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>
        /// Runs a command line: leading '_' and '-' are stripped, the first word names a loaded
        /// command. True when the command ran and returned Success.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            var name = (script ?? "").Trim().TrimStart('_', '-').Split(' ')[0];
            if (echo) WriteLine("Command: " + name);
            var cmd = Commands.Command.Find(name);
            if (cmd == null)
            {
                WriteLine("Unknown command: " + name);
                return false;
            }
            return cmd.Execute(RhinoDoc.ActiveDoc) == Commands.Result.Success;
        }
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        static readonly List<Command> _loaded = new List<Command>();

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Execute(RhinoDoc doc) => RunCommand(doc, RunMode.Scripted);

        internal static void Register(Command cmd) { lock (_loaded) _loaded.Add(cmd); }

        internal static Command Find(string name)
        {
            lock (_loaded)
                return _loaded.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public enum LoadPlugInResult { Success, SuccessAlreadyLoaded, ErrorUnknown }

    public abstract class PlugIn
    {
        static readonly Dictionary<Assembly, PlugIn> _loaded = new Dictionary<Assembly, PlugIn>();

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>
        /// Loads the assembly at path, creates its PlugIn, registers its commands and calls
        /// OnLoad. The id is the assembly's Guid attribute.
        /// </summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid id)
        {
            id = Guid.Empty;
            try
            {
                var asm = Assembly.LoadFrom(path);
                var attr = asm.GetCustomAttribute<GuidAttribute>();
                id = attr != null ? new Guid(attr.Value) : Guid.Empty;
                lock (_loaded)
                {
                    if (_loaded.ContainsKey(asm)) return LoadPlugInResult.SuccessAlreadyLoaded;
                    _loaded[asm] = null;
                }
                var types = asm.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
                var plugInType = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t));
                if (plugInType == null) return LoadPlugInResult.ErrorUnknown;
                var plugIn = (PlugIn)Activator.CreateInstance(plugInType);
                lock (_loaded) _loaded[asm] = plugIn;
                foreach (var t in types.Where(t => typeof(Commands.Command).IsAssignableFrom(t)))
                    Commands.Command.Register((Commands.Command)Activator.CreateInstance(t));
                string error = null;
                var rc = plugIn.OnLoad(ref error);
                if (rc != LoadReturnCode.Success)
                {
                    RhinoApp.WriteLine("Plug-in " + path + " failed to load: " + error);
                    return LoadPlugInResult.ErrorUnknown;
                }
                return LoadPlugInResult.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Plug-in " + path + " failed to load: " + ex.Message);
                return LoadPlugInResult.ErrorUnknown;
            }
        }
    }
}
