// Test helpers: the stand-in Rhino host as a process, one UI thread for the in-process plug-ins,
// and JSON over HTTP to the bridge.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.PlugIns;

namespace Robohopper.Tests
{
    /// <summary>
    /// Repository paths plus small file and polling helpers shared by every test class.
    /// </summary>
    static class Repo
    {
        /// <summary>
        /// Resolved once, when Repo is first used.
        /// </summary>
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            // Walks up from the test assembly's folder to the first one holding Robohopper.sln;
            // with none, d becomes null at the top and the loop throws NullReferenceException.
            var d = new DirectoryInfo(Path.GetDirectoryName(typeof(Repo).Assembly.Location));
            while (!File.Exists(Path.Combine(d.FullName, "Robohopper.sln"))) d = d.Parent;
            return d.FullName;
        }

        /// <summary>
        /// Build outputs sit under build/ at the root, e.g. Build("Rhino/Rhino.exe").
        /// </summary>
        public static string Build(string rel) => Path.Combine(Root, "build", rel);

        public static string NewHome()
        {
            // A new folder per call in the system temp folder, "rh-" plus the first eight hex
            // digits of a new GUID, with the tmp subfolder RhinoProcess uses as TMPDIR.
            var home = Path.Combine(Path.GetTempPath(), "rh-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(home, "tmp"));
            return home;
        }

        /// <summary>
        /// Polls every 100 ms and returns false once more than ms milliseconds pass with the
        /// condition still false; a condition already true returns at once.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(100); }
            return true;
        }

        /// <summary>
        /// Creates any missing parent folders, then overwrites an existing file.
        /// </summary>
        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }

    /// <summary>The stand-in Rhino host with plug-ins, in a profile of its own.</summary>
    sealed class RhinoProcess
    {
        readonly Process _p;
        public readonly string Home;
        /// <summary>
        /// Every stdout and stderr line in arrival order; the data handlers run on other threads,
        /// so they lock the list when adding.
        /// </summary>
        public readonly List<string> Output = new List<string>();

        public RhinoProcess(string home, string sandbox, bool stubsOnPath, params string[] plugins)
        {
            Home = home;
            // The host runs under mono, with the executable and each plug-in path quoted as
            // separate arguments.
            var psi = new ProcessStartInfo("mono", "\"" + Repo.Build("Rhino/Rhino.exe") + "\" \"" + string.Join("\" \"", plugins) + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // HOME and TMPDIR point into the test's own home, so profile folders and the setup log
            // stay inside it; the XDG variables are removed so they cannot redirect config and
            // data folders.
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(home, "tmp");
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            // Set or explicitly removed, so a sandbox value in the runner's own environment never
            // reaches the child.
            if (sandbox != null) psi.EnvironmentVariables["ROBOHOPPER_SETUP_SANDBOX"] = sandbox;
            else psi.EnvironmentVariables.Remove("ROBOHOPPER_SETUP_SANDBOX");
            // stubs/bin goes first on PATH, with ':' as separator, so programs there win over
            // same-named ones elsewhere.
            if (stubsOnPath) psi.EnvironmentVariables["PATH"] = Path.Combine(Repo.Root, "stubs", "bin") + ":" + psi.EnvironmentVariables["PATH"];
            _p = Process.Start(psi);
            // Null data marks the end of a stream and is skipped; reading starts only after both
            // handlers are attached.
            _p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
            _p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        public string Log
        {
            get
            {
                // The log sits in the home's tmp folder because TMPDIR points there; a missing or
                // locked file gives "", so polling just retries.
                var p = Path.Combine(Home, "tmp", "robohopper-setup.log");
                try { return File.Exists(p) ? File.ReadAllText(p) : ""; } catch (IOException) { return ""; }
            }
        }

        public void Send(string line) { _p.StandardInput.WriteLine(line); _p.StandardInput.Flush(); }

        /// <summary>End of input: the host quits.</summary>
        public void Exit()
        {
            // Closing stdin tells the host to quit; if it has not exited after 30 seconds it is
            // killed.
            try { _p.StandardInput.Close(); } catch { }
            if (!_p.WaitForExit(30000)) _p.Kill();
        }

        public static string Run(string home, string sandbox, params string[] plugins)
        {
            // Input is ended at once, so the host runs its start-up and quits; the log is read
            // after it has exited.
            var host = new RhinoProcess(home, sandbox, false, plugins);
            host.Exit();
            return host.Log;
        }
    }

    /// <summary>One STA thread with a message loop: the plug-ins' UI runs here.</summary>
    static class Ui
    {
        /// <summary>
        /// Built lazily once: a background STA thread makes a control, signals readiness, then runs
        /// a message loop for the life of the process. Invoke on that control marshals work onto
        /// the thread.
        /// </summary>
        static readonly Lazy<Control> _anchor = new Lazy<Control>(() =>
        {
            Control anchor = null;
            var ready = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                anchor = new Control();
                anchor.CreateControl();
                // Reading Handle forces the window to exist before the thread is reported ready,
                // so Invoke from other threads has a target.
                var unused = anchor.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // The first caller blocks until the anchor can accept Invoke.
            ready.Wait();
            return anchor;
        });

        /// <summary>
        /// Invoke blocks until f has run on the UI thread and hands back its result; an exception
        /// thrown by f surfaces in the caller.
        /// </summary>
        public static T Run<T>(Func<T> f) => (T)_anchor.Value.Invoke(f);
        public static void Run(Action a) => _anchor.Value.Invoke(a);
    }

    /// <summary>
    /// Grasshopper in this process: the stand-in plug-in loaded through Rhino, the Robohopper
    /// library and a test library registered, then the Grasshopper command opens the canvas.
    /// </summary>
    static class Gh
    {
        /// <summary>
        /// Runs once, on the UI thread: loads Grasshopper, registers the Robohopper library and
        /// this assembly, runs the Grasshopper command and keeps the active canvas's document. This
        /// assembly's TestToolsInfo and TestToolComponent feed the machine catalog.
        /// </summary>
        static readonly Lazy<GH_Document> _doc = new Lazy<GH_Document>(() => Ui.Run(() =>
        {
            PlugIn.LoadPlugIn(typeof(Instances).Assembly.Location, out _);
            Instances.ComponentServer.LoadLibrary(typeof(RobohopperLoader).Assembly);
            Instances.ComponentServer.LoadLibrary(typeof(Gh).Assembly);
            RhinoApp.RunScript("Grasshopper", false);
            return Instances.ActiveCanvas.Document;
        }));

        public static GH_Document Doc => _doc.Value;

        /// <summary>
        /// Parts are joined under the user's roaming application data folder.
        /// </summary>
        public static string AppData(params string[] rel) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.Combine(rel));

        /// <summary>
        /// The object is built on the caller's thread and added to the shared document on the UI
        /// thread; the nick name changes only when one is given.
        /// </summary>
        public static T Add<T>(string nick = null) where T : IGH_DocumentObject, new()
        {
            var o = new T();
            if (nick != null) o.NickName = nick;
            Ui.Run(() => Doc.AddObject(o));
            return o;
        }

        public static JObject Post(string json)
        {
            // Touching Doc opens the canvas first, which is what starts the bridge.
            var unused = Doc;
            // A plain HTTP/1.0 socket: WebClient leaves idle timers pending, and when the runner
            // unloads the tests Mono can abort its timer thread mid-sort and hang the exit.
            var uri = new Uri(GH_CSharpBridge.CSharpBridgeComponent.Prefix);
            var body = System.Text.Encoding.UTF8.GetBytes(json);
            using (var tcp = new TcpClient(uri.Host, uri.Port))
            using (var s = tcp.GetStream())
            {
                // An HTTP/1.0 request, so the server closes the connection after its reply and
                // ReadToEnd returns.
                var head = System.Text.Encoding.ASCII.GetBytes("POST " + uri.AbsolutePath + " HTTP/1.0\r\nHost: " + uri.Authority + "\r\nContent-Length: " + body.Length + "\r\n\r\n");
                s.Write(head, 0, head.Length);
                s.Write(body, 0, body.Length);
                var reply = new StreamReader(s, System.Text.Encoding.UTF8).ReadToEnd();
                // Headers end at the first blank line; the rest of the reply is parsed as one JSON
                // object.
                return JObject.Parse(reply.Substring(reply.IndexOf("\r\n\r\n") + 4));
            }
        }
    }

    // A third-party library for the machine catalog.
    public class TestToolsInfo : GH_AssemblyInfo
    {
        public override string Name => "Test Tools";
        /// <summary>
        /// Library identity; its name gives the robohopper-test-tools skill folder checked in
        /// GrasshopperTests.
        /// </summary>
        public override Guid Id => new Guid("7e57e57e-0000-4000-8000-000000000001");
    }

    public class TestToolComponent : GH_Component
    {
        /// <summary>
        /// Name, nick name, description, category and subcategory, with one input and one output;
        /// its GUID and description show up in the machine catalog row GrasshopperTests expects.
        /// </summary>
        public TestToolComponent() : base("Tool", "T", "A test tool", "Test", "Tools") { AddInput("In"); AddOutput("Out"); }
        public override Guid ComponentGuid => new Guid("7e57e57e-0000-4000-8000-000000000002");
    }
}
