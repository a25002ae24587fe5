/*
 * Plays the setup wizard inside this test process. The provider and setup plug-ins are loaded once
 * on the UI thread, RobohopperWelcome opens a form titled Robohopper, and the RcuiHost bridge is
 * read by reflection from the form's browser control. Tests call the bridge methods directly:
 * suite list and install, workspace, finish, later and Claude install. They then check the package
 * store, the wizard-suppress markers, the sandbox onboarded flag, the setup log, and script text
 * the bridge sent to the browser. Tests that open the wizard close it in finally, because every
 * test in the process shares the same forms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.PlugIns;
using RobohopperSetup;
using Xunit;

namespace Robohopper.Tests
{
    // Jobs 4-10: the wizard hosted by the provider stand-in, played through the RcuiHost it was handed.
    public class WizardTests
    {
        /// <summary>
        /// Loaded once per process, provider first; both loads must report success before any
        /// wizard opens.
        /// </summary>
        static readonly Lazy<bool> _loaded = new Lazy<bool>(() => Ui.Run(() =>
            PlugIn.LoadPlugIn(Repo.Build("VeldetixCefHost/VeldetixCefHost.rhp"), out _) == LoadPlugInResult.Success
            && PlugIn.LoadPlugIn(typeof(SetupPlugin).Assembly.Location, out _) == LoadPlugInResult.Success));

        /// <summary>
        /// The visible form titled Robohopper, or null; SingleOrDefault throws if two are visible.
        /// </summary>
        static Form WizardForm() => Application.OpenForms.Cast<Form>().SingleOrDefault(f => f.Text == "Robohopper" && f.Visible);

        /// <summary>
        /// Found by type name and read on the UI thread; null when no wizard is open.
        /// </summary>
        static Control Browser => Ui.Run(() => WizardForm()?.Controls.Cast<Control>().Single(c => c.GetType().Name == "StandInBrowser"));

        static RcuiHost Open()
        {
            Assert.True(_loaded.Value);
            Assert.True(Ui.Run(() => RhinoApp.RunScript("RobohopperWelcome", false)));
            var browser = Browser;
            // The browser's Bridge property holds the RcuiHost given to the page; only its type
            // name is known here, so reflection reads it.
            return (RcuiHost)browser.GetType().GetProperty("Bridge").GetValue(browser);
        }

        static void Close() => Ui.Run(() => WizardForm()?.Close());

        /// <summary>
        /// The setup log sits in this process's temp folder.
        /// </summary>
        static string Log => File.ReadAllText(Path.Combine(Path.GetTempPath(), "robohopper-setup.log"));
        static string Sandbox => Environment.GetEnvironmentVariable("ROBOHOPPER_SETUP_SANDBOX");
        /// <summary>
        /// Package store layout: McNeel/Rhinoceros/packages/8.0/&lt;package&gt;/&lt;version&gt;/...
        /// under roaming application data.
        /// </summary>
        static string Store(params string[] rel) => Gh.AppData("McNeel", "Rhinoceros", "packages", "8.0", Path.Combine(rel));
        /// <summary>
        /// One marker per app id under local application data, in Veldetix/wizard-suppress.
        /// </summary>
        static string SuppressDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Veldetix", "wizard-suppress");
        static string Suppress(string name) => Path.Combine(SuppressDir, name);

        [Fact]
        public void Welcome_OpensOneWizardWithThePageAttached()
        {
            try
            {
                // A provider that yields no control opens nothing, and the next command starts afresh.
                Assert.True(_loaded.Value);
                // The provider's factory lives in this AppDomain slot; it is swapped for one
                // returning null and restored in finally, so later opens get the real provider.
                const string slot = "Veldetix.Suite.CefBrowserFactory2";
                var factory = AppDomain.CurrentDomain.GetData(slot);
                AppDomain.CurrentDomain.SetData(slot, new Func<string, object, string, IDictionary<string, object>, Control>((u, b, n, o) => null));
                try { Assert.True(Ui.Run(() => RhinoApp.RunScript("RobohopperWelcome", false))); }
                finally { AppDomain.CurrentDomain.SetData(slot, factory); }
                // With no control from the provider, no wizard form stays open.
                Assert.Null(Ui.Run(() => WizardForm()));

                var bridge = Open();
                var browser = Browser;
                Assert.NotNull(bridge);
                var page = ((string)browser.GetType().GetProperty("Url").GetValue(browser)).Substring("file:///".Length);
                Assert.Contains("window.rcuiHost", File.ReadAllText(page));
                // The browser's Text collects the script sent to it; the init call must be there.
                Assert.Contains("window.rcuiInit = {claudeFound: ", browser.Text);

                // The underscore form of the command must reach the same wizard: still one visible
                // form, same browser.
                Assert.True(Ui.Run(() => RhinoApp.RunScript("_RobohopperWelcome", false)));
                Assert.Equal(1, Ui.Run(() => Application.OpenForms.Cast<Form>().Count(f => f.Text == "Robohopper" && f.Visible)));
                Assert.Same(browser, Browser);
            }
            finally { Close(); }
        }

        [Fact]
        public void WithoutProvider_ThePlaceholderGetsTheOneInThePackageStore()
        {
            var home = Repo.NewHome();
            // The child's roaming data folder is HOME/.config, so this is its package store.
            string store = Path.Combine(home, ".config", "McNeel", "Rhinoceros", "packages", "8.0", "veldetix-cefhost");
            // 9.0.0 holds an invalid file and 10.0.0 the real provider; the log must name 10.0.0,
            // so versions compare as numbers, not as text, where "9" sorts after "10".
            Repo.Write(Path.Combine(store, "9.0.0", "VeldetixCefHost.rhp"), "not a plug-in");
            Directory.CreateDirectory(Path.Combine(store, "10.0.0"));
            File.Copy(Repo.Build("VeldetixCefHost/VeldetixCefHost.rhp"), Path.Combine(store, "10.0.0", "VeldetixCefHost.rhp"));

            var host = new RhinoProcess(home, Path.Combine(home, "sandbox"), false, Repo.Build("RobohopperSetup/RobohopperSetup.dll"));
            bool attached = Repo.WaitFor(() => host.Log.Contains("wizard: browser innestato"));
            host.Exit();

            Assert.True(attached, host.Log + string.Join("\n", host.Output));
            Assert.Contains("factory2 assente -> shell subito", host.Log);
            Assert.Contains("rc=Success", host.Log);
            Assert.Contains("rhp=" + Path.Combine(store, "10.0.0", "VeldetixCefHost.rhp"), host.Log);
        }

        [Fact]
        public void SuiteList_ReportsPackageStoreState()
        {
            try
            {
                var bridge = Open();
                // No package folder means state none; an .rhp in a version folder makes Robochat
                // full, while the Robino entry stays none.
                Assert.Contains("\"id\":\"ccui\",\"name\":\"Chat UI (Robochat)\",\"state\":\"none\"", bridge.SuiteList());
                Repo.Write(Store("robochat", "1.0.0", "Robochat.rhp"), "");
                Assert.Contains("\"id\":\"ccui\",\"name\":\"Chat UI (Robochat)\",\"state\":\"full\"", bridge.SuiteList());
                Assert.Contains("\"id\":\"robota\",\"name\":\"Rhino control (Robino)\",\"state\":\"none\"", bridge.SuiteList());
            }
            finally { Directory.Delete(Store("robochat"), true); Close(); }
        }

        [Fact]
        public void SuiteInstall_UsesTheChosenWorkspace()
        {
            var cwd = Path.Combine(Repo.NewHome(), "chosen");
            try
            {
                var bridge = Open();
                // The workspace is set first, since SuiteInstall places skill files under it.
                bridge.SetWorkspace(cwd);
                bridge.SuiteInstall("robohopper");
                Assert.True(File.Exists(Path.Combine(cwd, ".claude", "skills", "robohopper-edit", "SKILL.md")));

                // Robino: the highest version folder is loaded, and its marker holds the workspace.
                Repo.Write(Store("robino", "9.0.0", "Robino.rhp"), "");
                Repo.Write(Store("robino", "10.0.0", "Robino.rhp"), "");
                // The robota marker holds just the workspace path, and the Robino plug-in loads
                // from 10.0.0 rather than 9.0.0.
                bridge.SuiteInstall("robota");
                Assert.Equal(cwd, File.ReadAllText(Suppress("robota")));
                Assert.Contains("rhp=" + Store("robino", "10.0.0", "Robino.rhp"), Log);

                var before = Directory.GetFileSystemEntries(SuppressDir).Length;
                // An unknown id is logged and skipped; an unchanged marker count shows nothing was
                // written.
                bridge.SuiteInstall("nope");
                Assert.Contains("suiteInstall: id sconosciuto 'nope' -> skip", Log);
                Assert.Equal(before, Directory.GetFileSystemEntries(SuppressDir).Length);
            }
            finally { Directory.Delete(Store("robino"), true); Close(); }
        }

        [Fact]
        public void Finish_WritesTheChatMarkerMarksOnboardedAndCloses()
        {
            // The flag is deleted first, so its presence afterwards proves FinishOnboarding wrote
            // it.
            string flag = Path.Combine(Sandbox, "Robohopper-local", "onboarded.json");
            File.Delete(flag);
            var cwd = Path.Combine(Repo.NewHome(), "ws");
            var bridge = Open();
            bridge.SetWorkspace(cwd);
            bridge.SuiteInstall("ccui");
            // Choosing the chat app writes no marker yet; FinishOnboarding later writes the
            // workspace and a dock line, each ending in Environment.NewLine.
            Assert.False(File.Exists(Suppress("robochat")));

            bridge.FinishOnboarding("{\"dock\":\"integrated\"}");

            Assert.Equal(cwd + Environment.NewLine + "dock=integrated" + Environment.NewLine, File.ReadAllText(Suppress("robochat")));
            Assert.True(File.Exists(flag));
            Assert.True(File.Exists(Path.Combine(cwd, ".claude", "skills", "robohopper", "SKILL.md")));
            // The form closes asynchronously, so its disappearance is polled.
            Assert.True(Repo.WaitFor(() => Ui.Run(() => WizardForm() == null)));
        }

        [Fact]
        public void Later_ClosesWithoutOnboarding()
        {
            string flag = Path.Combine(Sandbox, "Robohopper-local", "onboarded.json");
            File.Delete(flag);
            // Later closes the wizard but records no onboarding.
            Open().CloseOnboarding();
            Assert.True(Repo.WaitFor(() => Ui.Run(() => WizardForm() == null)));
            Assert.False(File.Exists(flag));
        }

        [Fact]
        public void InstallClaude_PushesProgressThenDoneOrFail()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // Where a finished install is expected to leave claude.exe; finally deletes it so
            // every run starts without one.
            string claude = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "claude.exe");
            try
            {
                var bridge = Open();
                // Only this process's PATH changes, with stubs/bin first; progress comes back as
                // window.__claudeInstall calls, 'line' first, then 'done' with the path.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo.Root, "stubs", "bin") + ":" + path);
                bridge.InstallClaude();
                Assert.True(Repo.WaitFor(() => Browser.Text.Contains("window.__claudeInstall('done','" + claude + "')")), Browser.Text);
                Assert.Contains("window.__claudeInstall('line','Setting up Claude Code...')", Browser.Text);

                // With the executable gone and the stub off PATH, the same call must end in
                // 'fail'.
                File.Delete(claude);
                Environment.SetEnvironmentVariable("PATH", path);
                bridge.InstallClaude();
                Assert.True(Repo.WaitFor(() => Browser.Text.Contains("window.__claudeInstall('fail'")), Browser.Text);
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); File.Delete(claude); Close(); }
        }
    }
}
