/*
 * Backs the onboarding page's host object: each call from the page reports state, updates the
 * chosen workspace, or starts install work through SuiteInstaller and WizardHost. The workspace in
 * _cwd is shared by every call, so a folder picked or set earlier decides where later suite
 * installs land. Choosing the chat UI only stages its package and sets _chatPending.
 * FinishOnboarding later completes it with the dock mode, then always installs the core, marks
 * onboarding done and closes the form. InstallClaude runs on a pool thread and reports back to the
 * page by pushing script calls.
 */
using System;
using System.Diagnostics;

namespace RobohopperSetup
{
    // ================================================================ RcuiHost
    //
    // Bridge JS<->.NET esposto all'onboarding RCUI come `window.rcuiHost`.
    // Side-effect reali per ogni scelta del wizard: installazione suite,
    // workspace, dock Chat UI, fine.
    public class RcuiHost
    {
        readonly WizardHost _host;
        readonly string _defaultCwd;
        // Workspace corrente, mutabile: pickFolder o setWorkspace lo aggiornano
        // prima di suiteInstall.
        string _cwd;
        /// <summary>
        /// Set when SuiteInstall has staged the chat package and cleared once FinishOnboarding
        /// completes it; it decides whether finishing installs the chat UI or only opens an
        /// existing one.
        /// </summary>
        bool _chatPending;

        public RcuiHost(WizardHost host, string defaultCwd)
        {
            _host = host;
            _defaultCwd = defaultCwd;
            // The workspace starts at the default and stays there unless SetWorkspace or
            // PickFolder replaces it.
            _cwd = defaultCwd;
        }

        // Avvia l'installazione del Claude Code CLI con l'installer ufficiale
        // Anthropic (claude.ai/install.ps1), per-utente, senza UAC. Solo su
        // richiesta esplicita dell'utente. Async; kind verso la pagina:
        //   line   -> riga di progresso dell'installer;
        //   done   -> Claude Code rilevato (path in `text`);
        //   fail   -> Claude non rilevato / timeout / eccezione.
        public void InstallClaude()
        {
            SuiteInstaller.Log("rcuiHost.installClaude (installer ufficiale Anthropic, async)");
            // Queued to the thread pool so the page call returns at once; every result reaches the
            // page later through PushClaude.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => RunClaudeInstaller());
        }

        void RunClaudeInstaller()
        {
            try
            {
                PushClaude("line", "Downloading the official Anthropic installer (claude.ai)...");
                var psi = new ProcessStartInfo(
                    "powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -Command \"irm https://claude.ai/install.ps1 | iex\"");
                // Redirecting the output streams requires UseShellExecute to be false.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true; // niente finestra PowerShell
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                // Holds whichever line came last from either stream, so a fail message can show
                // the installer's final words.
                string lastLine = "";
                using (var proc = Process.Start(psi))
                {
                    // Only stdout lines are forwarded to the page as progress, and blank lines are
                    // dropped.
                    proc.OutputDataReceived += (s, e) =>
                    {
                        if (!string.IsNullOrWhiteSpace(e.Data)) { lastLine = e.Data.Trim(); PushClaude("line", lastLine); }
                    };
                    // Stderr is never shown live; it only updates lastLine for a possible fail
                    // message.
                    proc.ErrorDataReceived += (s, e) =>
                    {
                        if (!string.IsNullOrWhiteSpace(e.Data)) lastLine = e.Data.Trim();
                    };
                    // Both asynchronous reads start after the handlers are attached and before the
                    // wait, so the events fire while the process runs.
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();
                    // Waits up to 600000 ms, that is 10 minutes. On timeout the process is killed,
                    // a failed kill is ignored, and lastLine becomes the timeout text.
                    if (!proc.WaitForExit(600000)) { try { proc.Kill(); } catch { } lastLine = "timeout (10 min)"; }
                }
                // Rileva l'installazione nuova o già presente e torna il path.
                var path = WizardHost.FindClaudePath();
                // Success is judged only by whether WizardHost.FindClaudePath returns a path, not
                // by the installer's exit code, so an already present copy also reports done.
                if (path != null)
                {
                    SuiteInstaller.Log("installClaude OK -> " + path);
                    PushClaude("done", path);
                }
                else
                {
                    SuiteInstaller.Log("installClaude FAIL: claude non rilevato post-install. last='" + lastLine + "'");
                    // Falls back to a fixed text when neither stream produced a line.
                    PushClaude("fail", lastLine.Length > 0 ? lastLine : "claude not detected after install");
                }
            }
            catch (Exception e)
            {
                SuiteInstaller.Log("installClaude EX: " + e.Message);
                // Any exception, including a failed process start, ends as a fail message instead
                // of escaping the pool thread.
                PushClaude("fail", e.Message);
            }
        }

        void PushClaude(string kind, string text)
        {
            // Calls the page handler only if it is defined, passing kind and the escaped text as
            // single-quoted literals.
            _host.Push("window.__claudeInstall && window.__claudeInstall('" + kind + "','" + JsEscape(text) + "');");
        }

        static string JsEscape(string s)
        {
            // Null becomes empty. Backslashes are doubled before quotes are escaped, so the added
            // escapes are not doubled again. Carriage returns are dropped and newlines become
            // spaces, keeping the literal on one line; for example, it's becomes it\'s.
            return (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", " ");
        }

        // Elenco JSON della scheda Suite con stato reale:
        // ccui -> Chat UI (Robochat), robota -> controllo Rhino (Robino).
        public string SuiteList()
        {
            // State is full when CompanionPresent finds the companion and none otherwise; no
            // partial state is reported.
            var ccui = SuiteInstaller.CompanionPresent("robochat", "Robochat.rhp", "9f2c7a48") ? "full" : "none";
            var robino = SuiteInstaller.CompanionPresent("robino", "Robino.rhp", "5e9b3a7c") ? "full" : "none";
            SuiteInstaller.Log("rcuiHost.suiteList (sonda: ccui=" + ccui + " robino=" + robino + ")");
            // The JSON is built by hand; the only inserted values are the fixed state words, so
            // nothing needs escaping.
            return "[{\"id\":\"ccui\",\"name\":\"Chat UI (Robochat)\"," +
                   "\"state\":\"" + ccui + "\"," +
                   "\"desc\":\"Chat panel to drive the agent - floating window or docked Rhino tab.\"}," +
                   "{\"id\":\"robota\",\"name\":\"Rhino control (Robino)\"," +
                   "\"state\":\"" + robino + "\"," +
                   "\"desc\":\"Control the whole Rhino environment - create, edit and query geometry.\"}]";
        }

        public void StartDrag()
        {
            _host.NativeDrag();
        }

        // Workspace scelto: conserva il valore come cwd.
        // Pura assegnazione: nessuna installazione anticipata.
        public void SetWorkspace(string cwd)
        {
            // Blank or null input keeps the previous workspace, and the log records the value in
            // effect.
            if (!string.IsNullOrWhiteSpace(cwd)) _cwd = cwd;
            SuiteInstaller.Log("rcuiHost.setWorkspace -> " + _cwd);
        }

        // Un'unità della Suite: robohopper -> core, ccui/robochat -> staging
        // (completato in finishOnboarding), robota -> Robino.
        public void SuiteInstall(string id)
        {
            SuiteInstaller.Log("rcuiHost.suiteInstall id=" + id + " cwd=" + _cwd);
            try
            {
                // Ids are matched exactly and case-sensitively; any other id is only logged and
                // skipped.
                if (id == "robohopper")
                {
                    // The lambda reads _cwd when it runs, so the workspace must be chosen before
                    // this call.
                    _host.OnUi(() => SuiteInstaller.InstallHeadless(_cwd));
                }
                else if (id == "ccui" || id == "robochat")
                {
                    // Only staged here, because completing it needs the dock choice, which exists
                    // only in FinishOnboarding; _chatPending carries that over.
                    SuiteInstaller.StageCompanionPackage("robochat");
                    _chatPending = true;
                }
                else if (id == "robota")
                {
                    _host.OnUi(() => SuiteInstaller.InstallCompanion("robino", "Robino.rhp", "robota", _cwd));
                }
                else
                {
                    SuiteInstaller.Log("suiteInstall: id sconosciuto '" + id + "' -> skip");
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, and the page gets no error back.
                SuiteInstaller.Log("suiteInstall EX: " + e.Message);
            }
        }

        public void FinishOnboarding(string json)
        {
            SuiteInstaller.Log("rcuiHost.finishOnboarding " + json);
            // The dock mode comes from a plain case-insensitive search for the quoted word
            // integrated anywhere in the JSON. A payload containing "Integrated" gives integrated,
            // while null, {} or anything else gives floating.
            var dock = (json ?? "").IndexOf("\"integrated\"", StringComparison.OrdinalIgnoreCase) >= 0
                ? "integrated" : "floating";
            // Chat UI scelta nella lista -> completa l'installazione; altrimenti,
            // se già installata, la apre soltanto.
            if (_chatPending)
            {
                try { _host.OnUi(() => SuiteInstaller.CompleteChatInstall(_cwd, dock)); }
                catch (Exception e) { SuiteInstaller.Log("finish chat install EX: " + e.Message); }
                // Cleared even if completion threw, so a later finish does not retry it.
                _chatPending = false;
            }
            else if (SuiteInstaller.CompanionPresent("robochat", "Robochat.rhp", "9f2c7a48"))
            {
                try { _host.OnUi(() => SuiteInstaller.OpenChatUi(dock)); }
                catch (Exception e) { SuiteInstaller.Log("finish chat open EX: " + e.Message); }
            }
            // Core SEMPRE.
            try { _host.OnUi(() => SuiteInstaller.InstallHeadless(_cwd)); }
            catch (Exception e) { SuiteInstaller.Log("finish core install EX: " + e.Message); }
            // Onboarding is marked done and the form closed even when an install above failed,
            // since every failure was caught and logged.
            SuiteInstaller.MarkOnboarded("wizard");
            _host.CloseForm();
        }

        // Selezione della cartella di lavoro, non installazione.
        public string PickFolder()
        {
            // Runs through OnUi because the Windows Forms dialog must run on the UI thread. It
            // returns the chosen path, or null when cancelled or empty.
            return _host.OnUi(() =>
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dlg.Description = "Scegli la cartella di lavoro (workspace) per Robohopper";
                    // Preselects the current workspace; if that path is rejected, the dialog still
                    // opens.
                    try { dlg.SelectedPath = _cwd; } catch { }
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                        !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                    {
                        // Picking a folder also sets the workspace for later installs, so no
                        // separate SetWorkspace call is needed.
                        _cwd = dlg.SelectedPath;
                        SuiteInstaller.Log("rcuiHost.pickFolder -> " + _cwd);
                        return _cwd;
                    }
                    return null;
                }
            });
        }

        public void CloseOnboarding()
        {
            // Unlike FinishOnboarding, nothing is installed and MarkOnboarded is not called, so
            // onboarding is not recorded as done.
            SuiteInstaller.Log("rcuiHost.closeOnboarding (postpone)");
            // Postpone: il wizard semplicemente si chiude.
            _host.CloseForm();
        }
    }
}
