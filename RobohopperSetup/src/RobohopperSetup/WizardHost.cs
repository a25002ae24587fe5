/*
 * Shows one borderless Windows Forms window that hosts an embedded HTML onboarding page inside a
 * browser control. The control comes from a factory delegate that is read from an AppDomain data
 * slot. If the factory is already there, the form is built, the browser attached and the window
 * shown in one pass. Otherwise a placeholder label is shown at once and a thread-pool worker runs
 * Yak to install the provider package. The worker then hands back to the UI thread, which loads
 * the plug-in, reads the slot again and swaps the placeholder for the browser. A static form
 * reference keeps a single window open, and Current exposes the live host that OnUi, Push,
 * NativeDrag and CloseForm act on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Rhino;

namespace RobohopperSetup
{
    /// <summary>
    /// Onboarding borderless di Robohopper: pagina HTML embeddata ospitata in una Form nativa tramite il browser
    /// fornito dalla suite (factory letta via AppDomain). Se il provider manca, shell di attesa e installazione
    /// del pacchetto in background.
    /// </summary>
    public class WizardHost
    {
        /// <summary>
        /// Names of AppDomain data slots. A delegate of exactly the expected type must be stored
        /// under each name, otherwise the `as` casts yield null and the provider counts as absent.
        /// </summary>
        const string Factory2Slot = "Veldetix.Suite.CefBrowserFactory2";
        const string ExecuteSlot = "Veldetix.Suite.CefExecuteScript";

        Form _form;
        /// <summary>
        /// Null until AttachBrowser succeeds, and Push does nothing while it is null.
        /// </summary>
        Control _browser;
        Label _placeholder;                  // shell di attesa mentre il browser engine si procura
        /// <summary>
        /// Read again on every attach and may stay null, in which case script pushes are dropped.
        /// </summary>
        Action<Control, string> _execute;

        public static WizardHost Current { get; private set; }
        /// <summary>
        /// Cleared by the FormClosed handler, but only while it still refers to the form that is
        /// closing.
        /// </summary>
        static Form _openForm;               // UNICA istanza: se già aperta si riporta in primo piano (no doppioni)

        /// <summary>Apre il wizard (UI shell subito; niente rete sull'UI thread).</summary>
        public static void Show()
        {
            try
            {
                // A second command call re-activates the existing window instead of building
                // another host.
                if (_openForm != null && !_openForm.IsDisposed) { try { _openForm.Activate(); } catch { } SuiteInstaller.Log("wizard: gia' aperto -> riattivo (no doppione)."); return; }
                new WizardHost().ShowInternal();
            }
            catch (Exception ex) { SuiteInstaller.Log("WizardHost.Show EX: " + ex); }
        }

        void ShowInternal()
        {
            // UI subito: se il provider è già presente lo ospitiamo; altrimenti shell di attesa + procurement in
            // background (yak install/load) così il comando non annega la UI né chiama una GUI-op sotto hidden-loader.
            Func<string, object, string, IDictionary<string, object>, Control> f2 = ReadFactory2();
            if (f2 != null)
            {
                CreateForm();
                // The form here was never shown, so disposing it does not raise FormClosed.
                // _openForm keeps pointing at it, but the IsDisposed check in Show lets the next
                // call start afresh.
                if (!AttachBrowser(f2)) { _form.Dispose(); return; }
                ShowForm();
                return;
            }

            SuiteInstaller.Log("wizard: factory2 assente -> shell subito, procurement in background.");
            CreateForm();
            _placeholder = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Preparing Robohopper...\n\nFirst run only: fetching the UI engine.",
                ForeColor = Color.FromArgb(201, 201, 201),
                BackColor = Color.FromArgb(35, 35, 35),
                Font = new Font("Segoe UI", 11f),
            };
            _form.Controls.Add(_placeholder);
            ShowForm();

            // Only the package install runs on the worker thread. Every form and plug-in operation
            // is sent back through BeginInvoke.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    EnsureCefHostPackage();                       // yak install se il .rhp non c'è (niente GUI-op)
                    // If the window was closed and its handle destroyed during the install,
                    // BeginInvoke throws and the outer catch only logs it.
                    _form.BeginInvoke(new Action(() =>           // LoadPlugIn + innesto fin dall'UI thread
                    {
                        try
                        {
                            // The user may have closed the shell while Yak was running.
                            if (_form == null || _form.IsDisposed) return;
                            Func<string, object, string, IDictionary<string, object>, Control> f2n = LoadCefHostAndReadFactory2();
                            // The shell stays open with this message, and the placeholder is kept
                            // so the text is visible.
                            if (f2n == null) { FailShell("UI engine not available.\nCheck your connection, then run the Robohopper command."); return; }
                            if (AttachBrowser(f2n))
                            {
                                // The placeholder is removed only after the browser is attached.
                                // When the attach fails, FailShell has already replaced its text.
                                try { _form.Controls.Remove(_placeholder); _placeholder.Dispose(); } catch { }
                                _placeholder = null;
                            }
                        }
                        catch (Exception ex) { SuiteInstaller.Log("wizard attach EX: " + ex); FailShell("UI engine error."); }
                    }));
                }
                catch (Exception ex) { SuiteInstaller.Log("wizard procurement EX: " + ex); }
            });
        }

        void CreateForm()
        {
            // With no border there is no caption bar, so moving the window relies on NativeDrag.
            _form = new Form
            {
                Text = "Robohopper",
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            };
            _form.ClientSize = new Size(760, 620);
            // The singleton and Current are registered before the window is shown, so a re-entrant
            // Show call sees this form.
            _openForm = _form; Current = this;
            _form.FormClosed += (s, e) =>
            {
                try { _browser?.Dispose(); } catch { }
                // ReferenceEquals stops a closing old form from clearing the reference to a newer
                // host's form.
                if (ReferenceEquals(_openForm, _form)) _openForm = null;
                if (ReferenceEquals(Current, this)) Current = null;
            };
        }

        void ShowForm()
        {
            // CenterParent con owner = Rhino: il wizard si centra sulla finestra di Rhino.
            // Niente TopMost: il wizard NON deve stare sopra Rhino (coprirebbe l'applicazione).
            IWin32Window owner = RhinoOwner();
            SuiteInstaller.Log("wizard: mostro finestra (frameless, owner=Rhino=" + (owner != null) + ").");
            // When no Rhino handle is available, the window is shown unowned and CenterParent has
            // nothing to centre on.
            if (owner != null) _form.Show(owner); else _form.Show();
        }

        bool AttachBrowser(Func<string, object, string, IDictionary<string, object>, Control> factory2)
        {
            _execute = AppDomain.CurrentDomain.GetData(ExecuteSlot) as Action<Control, string>;
            string url = "file:///" + ExtractWizardHtml().Replace("\\", "/");
            string defCwd = DefaultCwd();
            // The bridge is handed to the page under the name "rcuiHost", and the dictionary
            // supplies its starting values. cwd and defaultCwd both start as the suite working
            // directory.
            var bridge = new RcuiHost(this, defCwd);
            var objects = new Dictionary<string, object>
            {
                ["claudeFound"] = ClaudeFound(),
                ["cwd"] = defCwd,
                ["defaultCwd"] = defCwd,
                ["productName"] = "Robohopper",
                ["commandName"] = "Robohopper",
            };
            // A throwing factory is handled the same way as one that returns null.
            try { _browser = factory2(url, bridge, "rcuiHost", objects); }
            catch (Exception ex) { SuiteInstaller.Log("wizard: factory2 EX (provider guasto): " + ex.Message); _browser = null; }
            if (_browser == null)
            {
                SuiteInstaller.Log("wizard: factory2 nulla/guasta. Fallback nativo.");
                try { RhinoApp.WriteLine("Robohopper: motore UI non utilizzabile in questa sessione."); } catch { }
                // FailShell only changes the placeholder text. On the direct path no placeholder
                // exists: ShowInternal disposes the unshown form, so the next command starts afresh.
                FailShell("UI engine not usable in this session.\nRun the Robohopper command to retry.");
                return false;
            }
            _browser.Dock = DockStyle.Fill;
            _form.Controls.Add(_browser);
            SuiteInstaller.Log("wizard: browser innestato. url=" + url);
            return true;
        }

        void FailShell(string text)
        {
            // Does nothing on the direct path, where no placeholder exists, or once the
            // placeholder has been disposed.
            try { if (_placeholder != null && !_placeholder.IsDisposed) _placeholder.Text = text; } catch { }
        }

        // ------------------------------------------------------------ helpers

        static IWin32Window RhinoOwner()
        {
            try
            {
                IntPtr h = RhinoApp.MainWindowHandle();
                // A zero handle means there is no usable Rhino main window, so the form gets no
                // owner.
                return h == IntPtr.Zero ? null : new Win32Owner(h);
            }
            catch { return null; }
        }

        /// <summary>Esegue l'azione sull'UI thread del wizard.</summary>
        public T OnUi<T>(Func<T> f) => (_form != null && _form.InvokeRequired) ? (T)_form.Invoke(f) : f();
        public void OnUi(Action a) { if (_form != null && _form.InvokeRequired) _form.Invoke(a); else a(); }

        public void CloseForm() => OnUi(() => { try { _form?.Close(); } catch { } });

        // --- Finestra senza bordi: spostamento via WM_NCLBUTTONDOWN + HTCAPTION (Windows gestisce il drag nativamente,
        //     niente CSS -webkit-app-region necessario).
        const int WM_NCLBUTTONDOWN = 0x00A1;
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the press as a click on the
        /// title bar and start its own move loop.
        /// </summary>
        const int HTCAPTION = 2;

        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public void NativeDrag()
        {
            OnUi(() =>
            {
                try
                {
                    if (_form == null || _form.IsDisposed) return;
                    // Releases the mouse capture held while the button is down, so the system move
                    // loop can take over the drag.
                    ReleaseCapture();
                    SendMessage(_form.Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
                }
                catch (Exception ex) { SuiteInstaller.Log("nativeDrag EX: " + ex.Message); }
            });
        }

        public void Push(string js)
        {
            // The delegate runs on the calling thread, and failures are only logged, so a bad
            // script never reaches the caller.
            try { if (_execute != null && _browser != null) _execute(_browser, js); }
            catch (Exception ex) { SuiteInstaller.Log("wizard push EX: " + ex.Message); }
        }

        static string DefaultCwd() => SuiteInstaller.ReadSuiteCwd();

        static bool ClaudeFound() => FindClaudePath() != null;

        /// <summary>Percorsi noti dove cercare claude.exe, poi il PATH.</summary>
        public static string FindClaudePath()
        {
            try
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // These fixed locations are checked in order before any PATH entry is searched.
                string[] known = new[]
                {
                    Path.Combine(home, ".local", "bin", "claude.exe"),
                    Path.Combine(local, "Programs", "claude", "claude.exe"),
                    Path.Combine(roaming, "npm", "claude.cmd"),
                };
                foreach (string c in known) { if (File.Exists(c)) return c; }
                // A missing PATH gives a single empty entry, which is skipped. The try around each
                // entry skips directories whose names make Path.Combine throw.
                foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                {
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    try
                    {
                        string a = Path.Combine(dir, "claude.exe"); if (File.Exists(a)) return a;
                        string b = Path.Combine(dir, "claude.cmd"); if (File.Exists(b)) return b;
                    }
                    catch { }
                }
            }
            catch { }
            // Null covers both "not found" and any failure while probing.
            return null;
        }

        static Func<string, object, string, IDictionary<string, object>, Control> ReadFactory2()
            => AppDomain.CurrentDomain.GetData(Factory2Slot) as Func<string, object, string, IDictionary<string, object>, Control>;

        /// <summary>
        /// For example %AppData%\McNeel\Rhinoceros\packages\8.0\veldetix-cefhost, the folder where
        /// ResolveCefHostRhp looks for version subfolders.
        /// </summary>
        static string CefHostPkgRoot()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "McNeel", "Rhinoceros", "packages", "8.0", "veldetix-cefhost");

        /// <summary>Garantisce il pacchetto veldetix-cefhost PRIMA di caricarne il .rhp (niente DLL mancante in LoadPlugIn).</summary>
        static void EnsureCefHostPackage()
        {
            // Runs on the worker thread. Yak is skipped when any resolvable .rhp already exists.
            if (ResolveCefHostRhp(CefHostPkgRoot()) != null) return;                    // già installato
            SuiteInstaller.Log("cefhost non installato -> yak install veldetix-cefhost (background)");
            RunYakInstall("veldetix-cefhost");
        }

        /// <summary>Carica il .rhp del provider e ritorna la factory2. Presuppone EnsureCefHostPackage già fatto.</summary>
        static Func<string, object, string, IDictionary<string, object>, Control> LoadCefHostAndReadFactory2()
        {
            try
            {
                string rhp = ResolveCefHostRhp(CefHostPkgRoot());
                if (rhp == null) { SuiteInstaller.Log("cefhost: .rhp non risolto dopo install."); return null; }
                // The LoadPlugIn return code is only logged. Success is judged by whether the
                // factory slot is filled afterwards.
                Guid gid; var rc = Rhino.PlugIns.PlugIn.LoadPlugIn(rhp, out gid);
                SuiteInstaller.Log("cefhost LoadPlugIn rc=" + rc + " gid=" + gid + " rhp=" + rhp);
                return ReadFactory2();
            }
            catch (Exception ex) { SuiteInstaller.Log("cefhost load EX: " + ex); return null; }
        }

        /// <summary>rhp nella cartella di versione più recente, altrimenti root legacy se esiste.</summary>
        static string ResolveCefHostRhp(string pkgRoot)
        {
            if (!Directory.Exists(pkgRoot)) return null;
            string[] dirs = Directory.GetDirectories(pkgRoot);
            // Highest version folder first.
            Array.Sort(dirs, (a, b) => SuiteInstaller.FolderVersion(b).CompareTo(SuiteInstaller.FolderVersion(a)));
            foreach (string d in dirs)
            {
                string r = Path.Combine(d, "VeldetixCefHost.rhp");
                if (File.Exists(r)) return r;
            }
            // Fallback for an .rhp that sits directly in the package root with no version folder.
            string root = Path.Combine(pkgRoot, "VeldetixCefHost.rhp");
            return File.Exists(root) ? root : null;
        }

        /// <summary>'yak install &lt;pkg&gt;' (attende al massimo 2 minuti). Usato solo al primo avvio se il provider manca.</summary>
        static void RunYakInstall(string pkg)
        {
            try
            {
                string yak = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                          "Rhino 8", "System", "Yak.exe");
                if (!File.Exists(yak)) { SuiteInstaller.Log("Yak.exe non trovato: " + yak); return; }
                var si = new ProcessStartInfo(yak, "install " + pkg) { UseShellExecute = false, CreateNoWindow = true };
                // Waits up to 120000 ms, which is two minutes. After that, execution continues
                // while the Yak process keeps running, and the .rhp lookup that follows may still
                // find nothing.
                using (var p = Process.Start(si)) p.WaitForExit(120000);
            }
            catch (Exception ex) { SuiteInstaller.Log("yak install EX: " + ex.Message); }
        }

        /// <summary>Estrae la pagina embeddata in un file temp (carico principale del browser, da `file:///`).</summary>
        static string ExtractWizardHtml()
        {
            string dir = Path.Combine(Path.GetTempPath(), "robohopper-wizard");
            Directory.CreateDirectory(dir);
            // FileMode.Create truncates any earlier copy, so the page on disk is refreshed from
            // the assembly's resource on every attach.
            string path = Path.Combine(dir, "robohopper-onboarding.html");
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RobohopperSetup.embedded.robohopper-onboarding.html"))
            {
                // On the direct path this exception reaches the catch in Show. On the background
                // path the attach catch logs it and shows "UI engine error." in the shell.
                if (s == null) throw new InvalidOperationException("risorsa wizard HTML embeddata mancante");
                using (FileStream f = new FileStream(path, FileMode.Create, FileAccess.Write)) s.CopyTo(f);
            }
            return path;
        }

        /// <summary>
        /// Wraps the raw Rhino window handle so it can be passed as the form owner.
        /// </summary>
        private class Win32Owner : IWin32Window
        {
            public Win32Owner(IntPtr h) { Handle = h; }
            public IntPtr Handle { get; }
        }
    }
}
