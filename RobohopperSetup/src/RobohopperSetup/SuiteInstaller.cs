using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Rhino;
using Rhino.PlugIns;

namespace RobohopperSetup
{
    /// <summary>
    /// Onboarding unificato: un solo punto di ingresso al load del plug-in.
    /// Marker one-shot presente -> install headless, flag onboarded, marker consumato;
    /// altrimenti se gia' onboarded (flag onboarded.json) -> version-gate del deposito +
    /// sonda skill-in-cwd; altrimenti wizard al primo RhinoApp.Idle.
    /// </summary>
    public static class SuiteInstaller
    {
        /// <summary>
        /// Set by the first RunOnLoad call; being static, it resets only when the process restarts,
        /// so later calls in the same session return at once.
        /// </summary>
        static bool _ranThisProcess;
        /// <summary>
        /// Used as the folder name under wizard-suppress, context-plugins and the Yak packages
        /// folder, as the skill folder read by ReadDepositedVersion, and as the "app" value stamped
        /// into payload.json and searched for by IsForeignPayload.
        /// </summary>
        const string App = "robohopper";
        /// <summary>
        /// Each name is a subfolder of the staging skills folder; a name missing from the extracted
        /// package is skipped by every loop rather than causing a failure.
        /// </summary>
        static readonly string[] SkillNames =
        { "robohopper", "robohopper-edit", "robohopper-catalog" };
        /// <summary>
        /// Kept in a field so the lambda can remove the very same delegate instance from
        /// RhinoApp.Idle.
        /// </summary>
        static EventHandler _idleHandler;

        public static void RunOnLoad()
        {
            if (_ranThisProcess) return; // load-once: mai doppio run
            _ranThisProcess = true;

            var marker = MarkerPath();
            Log("=== RunOnLoad === sandbox=" + (SandboxRoot() ?? "(none)") + " marker=" + marker);

            // The marker outranks the onboarded flag: even on an already onboarded machine, a
            // present marker forces the full install again.
            if (File.Exists(marker))
            {
                string cwd = ReadCwdFromMarker(marker);
                Log("marker PRESENT -> CONSUMO one-shot. cwd='" + cwd + "'");
                // The marker is the only path that runs the full headless install, including the
                // cwd skill mirror and the Yak .gha dedup. A failure is logged and the marker is still
                // consumed; the version gate redeposits at the next start.
                try { RunHeadlessInstall(cwd); } catch (Exception ex) { Log("install headless EX (soft): " + ex.Message); }
                // Written even when the install threw, so the next start takes the version-gate
                // branch instead of showing the wizard.
                MarkOnboarded("marker");
                // one-shot: consumato SEMPRE e comunque. Headless resta idempotente-safe se
                // ricompare (rideposita i payload — nessun danno).
                try { File.Delete(marker); Log("marker consumato -> DELETE ok"); }
                catch (Exception ex) { Log("marker DELETE soft-fail: " + ex.Message); }
            }
            else
            {
                // Flag "gia' cliccato once" -> niente wizard, solo version-gate e sonda skill.
                if (IsOnboarded())
                {
                    Log("marker ABSENT + onboarded -> niente wizard. Deposit version-gate + sonda skill-in-cwd.");
                    // Runs before the probe so that the probe copies from context-plugin skills
                    // that match the current assembly version.
                    EnsureDepositCurrent();
                    ProbeSkillsInLiveCwd();
                    return;
                }
                Log("marker ABSENT -> wizard mode. Attendo un provider CEF (RhinoApp.Idle).");
                // Only subscribes here; no onboarded flag is written on this path, so the wizard
                // comes back at every start until something calls MarkOnboarded.
                ScheduleWizard();
            }
        }

        // ============================================================ wizard

        // Mostra il wizard una sola volta, al primo RhinoApp.Idle.
        static void ScheduleWizard()
        {
            _idleHandler = (s, e) =>
            {
                // Unsubscribing before Show means idle events raised while the wizard is open
                // cannot open it a second time.
                RhinoApp.Idle -= _idleHandler;
                Log("marker ABSENT -> show wizard (primo idle).");
                WizardHost.Show();
            };
            RhinoApp.Idle += _idleHandler;
        }

        // ============================================================ headless

        public static void InstallHeadless(string cwd) { RunHeadlessInstall(cwd); }

        // ============================================================ companion install (Component Catalog)

        // Setup premade package: resolve the companion .rhp from the McNeel package store,
        // installing it via Yak when missing, drop the suppress marker under wizard-suppress
        // and load the .rhp if it was resolved.
        public static void InstallCompanion(string yakPackage, string rhpFileName, string markerName, string cwd)
        {
            try
            {
                Log("companion install: pkg=" + yakPackage + " marker=" + markerName + " cwd=" + cwd);
                // The package folder is computed once; the second lookup after Yak reuses it, so a
                // Yak run that times out or fails leaves rhp null.
                string pkgRoot = McNeelPackagesDir(yakPackage);
                string rhp = ResolveRhp(pkgRoot, rhpFileName);
                if (rhp == null)
                {
                    Log(yakPackage + " non installato -> yak install " + yakPackage);
                    RunYakInstall(yakPackage);
                    rhp = ResolveRhp(pkgRoot, rhpFileName); // after yak install
                }
                // suppress marker v2: path = cwd, oppure null/blank = capability install.
                string dir = Path.Combine(VeldetixRoot(), "wizard-suppress");
                Directory.CreateDirectory(dir);
                string marker = Path.Combine(dir, markerName);
                // A null cwd writes an empty file, which the marker format reads as a capability
                // install.
                File.WriteAllText(marker, cwd ?? "");
                Log("companion marker -> " + marker);
                if (rhp != null)
                {
                    Guid gid;
                    // The load result is only logged; a failed load still leaves the marker
                    // written and the method returning normally.
                    LoadPlugInResult res = PlugIn.LoadPlugIn(rhp, out gid);
                    Log("companion LoadPlugIn rc=" + res + " gid=" + gid + " rhp=" + rhp);
                }
                else
                {
                    Log("companion " + yakPackage + ": .rhp non risolto (rete/Yak?) - marker scritto, load al prossimo avvio.");
                }
            }
            catch (Exception ex) { Log("companion install EX (" + yakPackage + "): " + ex.Message); }
        }

        // Is the companion .rhp resolvable via the standard McNeel package store, else
        // registered in Rhino's plug-in registry (covers bundled-shipped versions)?
        public static bool CompanionPresent(string yakPackage, string rhpFileName, string guidFragment)
        {
            // The package-store lookup comes first; any exception there is swallowed so the
            // registry probe still runs.
            try { if (ResolveRhp(McNeelPackagesDir(yakPackage), rhpFileName) != null) return true; }
            catch { }
            try
            {
                const string key = @"Software\McNeel\Rhinoceros\8.0\Plug-Ins";
                using (var plugins = Registry.CurrentUser.OpenSubKey(key))
                {
                    if (plugins != null)
                    {
                        foreach (var name in plugins.GetSubKeyNames())
                        {
                            // Subkey names are matched by case-insensitive substring; the first
                            // match whose FileName value points at an existing file returns true,
                            // while matches with a missing file are skipped and the loop goes on.
                            if (name.IndexOf(guidFragment, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            using (var pk = plugins.OpenSubKey(name))
                            {
                                var fn = pk?.GetValue("FileName") as string;
                                if (!string.IsNullOrWhiteSpace(fn) && File.Exists(fn)) return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Log("companion probe registry soft-fail (" + yakPackage + "): " + ex.Message); }
            return false;
        }

        // Stage a companion package via yak install unless its package folder already exists.
        public static void StageCompanionPackage(string yakPackage)
        {
            try
            {
                // Only the folder's existence is tested, so an empty or partial package folder
                // counts as already staged and Yak is not run.
                if (Directory.Exists(McNeelPackagesDir(yakPackage)))
                {
                    Log("stage " + yakPackage + ": gia' presente.");
                    return;
                }
                Log("stage " + yakPackage + ": yak install");
                RunYakInstall(yakPackage);
            }
            catch (Exception ex) { Log("stage EX (" + yakPackage + "): " + ex.Message); }
        }

        // ============================================================ Robochat (Install & Open)

        // Robochat dialog "Install & Open": resolve/install Robochat.rhp, write the suppress
        // marker (cwd + dock), load the plug-in and open it via RunScript.
        public static void CompleteChatInstall(string cwd, string dock)
        {
            try
            {
                Log("chat install: cwd=" + cwd + " dock=" + dock);
                // Yak package name = "robochat", file = Robochat.rhp.
                string pkgRoot = McNeelPackagesDir("robochat");
                string rhp = ResolveRhp(pkgRoot, "Robochat.rhp");
                // Same resolve-then-install pattern as InstallCompanion, with the package name and
                // file name fixed.
                if (rhp == null) { RunYakInstall("robochat"); rhp = ResolveRhp(pkgRoot, "Robochat.rhp"); }
                // Marker metadata:
                // line1 = cwd  (empty = capability install);
                // line2 = "dock=A|B" (target panel: A = Rhino panel, B = Grasshopper panel).
                string dir = Path.Combine(VeldetixRoot(), "wizard-suppress");
                Directory.CreateDirectory(dir);
                // With cwd "D:\work" and dock "A" the file holds two lines, D:\work and dock=A; a
                // null cwd yields an empty first line.
                File.WriteAllText(Path.Combine(dir, "robochat"), cwd + System.Environment.NewLine + "dock=" + dock + System.Environment.NewLine);
                Log("chat marker v2 -> " + Path.Combine(dir, "robochat"));
                // Returning here skips both the load and the script, leaving the written marker
                // for the next start.
                if (rhp == null) { Log("chat: Robochat.rhp non risolto (rete/Yak?) - marker scritto, load al prossimo avvio."); return; }
                Guid gid;
                // The plug-in is loaded in the same call, before RunScript asks for the command
                // that opens the panel.
                LoadPlugInResult res = PlugIn.LoadPlugIn(rhp, out gid);
                Log("chat LoadPlugIn rc=" + res + " gid=" + gid);

                // Anche il primo run apre il pannello.
                bool open = RhinoApp.RunScript("_Robochat", false);
                Log("chat RunScript _Robochat -> " + open);
            }
            catch (Exception ex) { Log("chat install EX: " + ex.Message); }
        }
        // Open the Robochat UI on an already-present install: load the .rhp if resolvable,
        // then run _Robochat. The requested dock is only logged.
        public static void OpenChatUi(string dockRequested)
        {
            try
            {
                // When the .rhp is not resolvable, the script below is still attempted, relying on
                // whatever is already loaded.
                string rhp = ResolveRhp(McNeelPackagesDir("robochat"), "Robochat.rhp");
                if (rhp != null)
                {
                    Guid gid; LoadPlugInResult res = PlugIn.LoadPlugIn(rhp, out gid);
                    Log("chat OPEN (gia' presente): LoadPlugIn rc=" + res);
                }
                bool open = RhinoApp.RunScript("_Robochat", false);
                Log("chat OPEN RunScript _Robochat -> " + open + " (dock richiesto '" + dockRequested + "' = Settings loro per install esistenti)");
            }
            catch (Exception ex) { Log("chat OPEN EX: " + ex.Message); }
        }

        // Resolve a package's .rhp: prefer the version subfolders under the package root
        // (highest first) over the legacy flat package layout.
        static string ResolveRhp(string pkgRoot, string rhpFileName)
        {
            if (!Directory.Exists(pkgRoot)) return null;
            var subs = Directory.GetDirectories(pkgRoot);
            // Sorting descending by parsed folder name: folders 1.2.0, 1.10.0 and beta are tried
            // as 1.10.0, 1.2.0, then beta (counted as 0.0), so numeric order wins over text order.
            Array.Sort(subs, (a, b) => FolderVersion(b).CompareTo(FolderVersion(a))); // highest version folder first
            foreach (var s in subs)
            {
                var cand = Path.Combine(s, rhpFileName);
                if (File.Exists(cand)) return cand;
            }
            // Reached only when no version subfolder contains the file; a file sitting directly in
            // the package root is the last candidate.
            var legacy = Path.Combine(pkgRoot, rhpFileName);
            return File.Exists(legacy) ? legacy : null;
        }

        // Nome della cartella di versione -> Version; un nome non numerico conta come 0.0.
        internal static Version FolderVersion(string dir)
            => Version.TryParse(Path.GetFileName(dir), out var v) ? v : new Version(0, 0);

        static void RunYakInstall(string pkg)
        {
            try
            {
                // The location is built from Program Files only; if Yak.exe is not there, the
                // method logs and returns with nothing installed.
                string yak = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Rhino 8", "System", "Yak.exe");
                if (!File.Exists(yak)) { Log("Yak.exe non trovato: " + yak); return; }
                var psi = new ProcessStartInfo(yak, "install " + pkg) { UseShellExecute = false, CreateNoWindow = true };
                // Waits at most 120000 ms, two minutes; the exit code is not read, and on timeout
                // the method returns while Yak may still be running.
                using (var p = Process.Start(psi)) p.WaitForExit(120000);
            }
            catch (Exception ex) { Log("yak install EX: " + ex.Message); }
        }


        // Install headless: deposito del payload, mirror delle skill nel cwd (le skill di
        // altre app restano intatte), dedup dei .gha legacy nel pacchetto Yak.
        static void RunHeadlessInstall(string cwd)
        {
            // Not wrapped in a try: if depositing throws, steps 3 and 4 do not run and the
            // exception reaches the caller, which in RunOnLoad only logs it.
            string payload = DepositPayload();

            // 3. cwd: mirror delle 3 skill dallo staging in cwd\.claude\skills
            if (!string.IsNullOrWhiteSpace(cwd))
            {
                try
                {
                    var dest = Path.Combine(cwd, ".claude", "skills");
                    Directory.CreateDirectory(dest);
                    var skills = Path.Combine(payload, "skills");
                    int n = 0;
                    foreach (var sk in SkillNames)
                    {
                        var s = Path.Combine(skills, sk);
                        if (!Directory.Exists(s)) continue;
                        var target = Path.Combine(dest, sk);
                        // Only a payload.json flagged as foreign protects an existing skill; one
                        // without payload.json, or carrying this app's stamp, is replaced by
                        // MirrorTree, which also deletes any extra files in it.
                        if (Directory.Exists(target) && IsForeignPayload(Path.Combine(target, "payload.json")))
                        { Log("3. SKIP '" + sk + "': payload.json di altra app in cwd (non si tocca)."); continue; }
                        MirrorTree(s, target); n++;
                    }
                    Log($"3. {n}/{SkillNames.Length} skill -> {dest}");
                }
                catch (Exception ex) { Log("3. SKIP skill-in-cwd (soft): " + ex.Message); }
            }
            else
                Log("3. cwd vuota -> skill-in-cwd saltato (solo deposito pacchetto).");

            // 4. dedup Yak: disabilita i .gha legacy nel pacchetto Yak robohopper
            try
            {
                var ydir = YakRobohopperDir();
                int n = 0;
                if (Directory.Exists(ydir))
                {
                    // Searches every subfolder, so .gha files in all version folders of the
                    // package are renamed.
                    foreach (var g in Directory.GetFiles(ydir, "*.gha", SearchOption.AllDirectories))
                    {
                        var disabled = g + ".disabled";
                        // Removing an older .disabled copy first keeps File.Move from throwing on
                        // an existing target; Robohopper.gha becomes Robohopper.gha.disabled.
                        if (File.Exists(disabled)) File.Delete(disabled);
                        File.Move(g, disabled); n++;
                    }
                }
                Log("4. dedup Yak: " + n + " .gha legacy neutralizzati in " + ydir);
            }
            catch (Exception ex) { Log("4. dedup SKIP (soft): " + ex.Message); }

            // 5. GH NO auto-apri (design). Install headless COMPLETO.
            Log("5. GH non auto-aperto (design). Install headless COMPLETO.");
            // Any exception from writing to the Rhino command line is ignored, since the install
            // has already finished.
            try { RhinoApp.WriteLine("Robohopper installato (headless). Apri Grasshopper per attivare il bridge."); } catch { }
        }

        // Deposito: .gha + Newtonsoft.Json in Libraries, pacchetto embedded estratto in
        // staging, payload.json stampato sulle skill, mirror in context-plugins e in
        // Libraries\skills. Ritorna la cartella di staging.
        static string DepositPayload()
        {
            var libs = LibrariesDir();
            Directory.CreateDirectory(libs);

            // 1. .gha + Newtonsoft.Json in Libraries
            WriteResourceToFile("RobohopperSetup.embedded.Robohopper.gha", Path.Combine(libs, "Robohopper.gha"));
            WriteResourceToFile("RobohopperSetup.embedded.Newtonsoft.Json.dll", Path.Combine(libs, "Newtonsoft.Json.dll"));
            Log("1. .gha+Newtonsoft -> " + libs);

            // 2. pacchetto embedded -> staging
            var payload = Path.Combine(Path.GetTempPath(), "robohopper-setup-staging");
            // Emptying staging first keeps files from an earlier extraction out of the mirrors; if
            // the delete soft-fails, overwrite:true in extraction still refreshes the files the
            // zip contains.
            DeleteTree(payload);
            Directory.CreateDirectory(payload);
            ExtractZipResource("RobohopperSetup.embedded.robohopper-package.zip", payload);
            Log("   pacchetto estratto in staging -> " + payload);

            // Marcatore {"app","version","generated"} sulle skill: distingue le skill proprie
            // da quelle di altre app in cwd (IsForeignPayload). Soft-fail.
            try
            {
                string ver = System.Reflection.Assembly.GetExecutingAssembly().GetName()
                    .Version.ToString(3);
                // Produces one line such as
                // {"app":"robohopper","version":"2.1.0","generated":"..."} with the current UTC
                // time in invariant culture.
                string stamp = $"{{\"app\":\"{App}\",\"version\":\"{ver}\",\"generated\":\"{DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)}\"}}";
                int n = 0;
                foreach (var sk in SkillNames)
                {
                    string sd = Path.Combine(payload, "skills", sk);
                    if (Directory.Exists(sd)) { File.WriteAllText(Path.Combine(sd, "payload.json"), stamp); n++; }
                }
                Log("   payload.json v" + ver + " stampato su " + n + " skill.");
            }
            catch (Exception ex) { Log("   payload.json soft-fail: " + ex.Message); }

            string contextDir = ContextPluginDir();
            // Stamping happens before this mirror so the copied skills carry payload.json; the
            // mirror deletes the whole context-plugin folder and replaces it with staging.
            MirrorTree(payload, contextDir);
            Log("2. pacchetto -> " + contextDir);

            // Skill anche in Libraries\skills (letto dal version-gate, ReadDepositedVersion).
            try
            {
                string libSkills = Path.Combine(libs, "skills");
                // This copy's robohopper\payload.json is the file ReadDepositedVersion reads; if
                // this step fails, the gate sees an old or missing version and deposits again at
                // the next start.
                MirrorTree(Path.Combine(payload, "skills"), libSkills);
                Log("1b. skill -> " + libSkills + " (updating-location /paths, ricevuta deposito)");
            }
            catch (Exception ex) { Log("1b. skill-in-libs SKIP (soft): " + ex.Message); }
            return payload;
        }

        // Version-gate del deposito, serializzato da un mutex di sessione: se la versione
        // depositata differisce da quella dell'assembly -> rideposito, altrimenti no-op.
        static void EnsureDepositCurrent()
        {
            bool held = false; Mutex mutex = null;
            try
            {
                // The Local\ prefix scopes the named mutex to the current session, so it is shared
                // by every Rhino instance of this user session.
                mutex = new Mutex(false, @"Local\Robohopper.Deposit");
                // A zero timeout never blocks: WaitOne returns false at once when another instance
                // holds the mutex.
                try { held = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { held = true; } // l'altra istanza e' terminata durante il deposito
                if (!held) { Log("deposit version-gate: altra istanza sta depositando -> skip (riverifica al prossimo avvio)."); return; }

                string current = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName().Version.ToString(3);
                string deposited = ReadDepositedVersion();
                // Plain string equality; a missing payload.json yields null, which never equals
                // the current version, so a first deposit always happens.
                if (deposited == current) { Log("deposit version-gate: v" + deposited + " gia' corrente -> nessun rideposito."); return; }
                Log("deposit version-gate: depositato v" + (deposited ?? "(assente)") + " != rhp v" + current + " -> RIDEPOSITO (update).");
                DepositPayload();
                Log("deposit version-gate: rideposito COMPLETO -> v" + current);
            }
            catch (Exception ex) { Log("deposit version-gate soft-fail (riprova al prossimo avvio): " + ex.Message); }
            finally
            {
                // Released only when acquired, since ReleaseMutex on a mutex not owned by this
                // thread throws; any such exception is ignored before disposal.
                if (held) { try { mutex.ReleaseMutex(); } catch { } }
                mutex?.Dispose();
            }
        }

        // Versione depositata: Libraries\skills\robohopper\payload.json -> "version".
        static string ReadDepositedVersion()
        {
            try
            {
                string p = Path.Combine(LibrariesDir(), "skills", App, "payload.json");
                if (!File.Exists(p)) return null;
                // Takes the first "version" string value, so
                // {"app":"robohopper","version":"2.1.0"} returns 2.1.0; unreadable or unmatched
                // content returns null, which forces a redeposit.
                Match m = Regex.Match(File.ReadAllText(p), "\"version\"\\s*:\\s*\"([^\"]+)\"");
                return m.Success ? m.Groups[1].Value : null;
            }
            catch { return null; }
        }

        // ============================================================ PATHS (sandbox = produzione)

        static string SandboxRoot()
        {
            // Any non-blank value redirects every path helper below it to folders under that root.
            var env = Environment.GetEnvironmentVariable("ROBOHOPPER_SETUP_SANDBOX");
            if (!string.IsNullOrWhiteSpace(env)) return env;
            return null;
        }

        static string MarkerPath()
        {
            string sb = SandboxRoot();
            if (sb != null) return Path.Combine(sb, "wizard-suppress", App);
            return Path.Combine(VeldetixRoot(), "wizard-suppress", App);
        }

        static string LibrariesDir()
        {
            string sb = SandboxRoot();
            if (sb != null) return Path.Combine(sb, "Grasshopper-Libraries");
            return Path.Combine(Roaming(), "Grasshopper", "Libraries");
        }

        static string ContextPluginDir()
        {
            string sb = SandboxRoot();
            if (sb != null) return Path.Combine(sb, "context-plugins", App);
            return Path.Combine(Local(), "Robochat", "context-plugins", App);
        }

        static string YakRobohopperDir()
        {
            string sb = SandboxRoot();
            if (sb != null) return Path.Combine(sb, "yak", App);
            return McNeelPackagesDir(App);
        }

        static string McNeelPackagesDir(string pkg)
            => Path.Combine(Roaming(), "McNeel", "Rhinoceros", "packages", "8.0", pkg);

        static string VeldetixRoot() => Path.Combine(Local(), "Veldetix");
        static string Roaming() => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        static string Local() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // ============================================================ cwd

        static string ReadCwdFromMarker(string marker)
        {
            // Prima riga non vuota del marker (senza virgolette); file illeggibile/vuoto -> null.
            try
            {
                foreach (var line in File.ReadAllLines(marker))
                {
                    // Surrounding whitespace and quotes are stripped, so a first line of "
                    // \"D:\\work\"  " returns D:\work; blank lines are skipped.
                    var t = (line ?? "").Trim().Trim('"');
                    if (t.Length > 0) return t;
                }
            }
            catch (Exception ex) { Log("marker read soft-fail: " + ex.Message); }
            return null;
        }

        // Flag "gia' cliccato once": onboarded.json nel pacchetto Yak robohopper se esiste,
        // altrimenti in LocalRobohopperDir. Una volta scritto: niente wizard automatico.
        public static void MarkOnboarded(string by)
        {
            string flag = "{\"onboarded\":true,\"by\":\"" + by + "\",\"at\":\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\"}";
            try
            {
                string pkg = YakRobohopperDir();
                // The flag goes into the Yak package folder only if that folder already exists;
                // IsOnboarded checks both possible locations for this reason.
                string dir = Directory.Exists(pkg) ? pkg : LocalRobohopperDir();
                Directory.CreateDirectory(dir);
                string f = Path.Combine(dir, "onboarded.json");
                File.WriteAllText(f, flag);
                Log("onboarded flag (" + by + ") -> " + f);
            }
            catch (Exception ex) { Log("onboarded flag soft-fail: " + ex.Message); }
        }

        static bool IsOnboarded()
        {
            // Either location counts; the flag's contents are never read, only its presence.
            return File.Exists(Path.Combine(YakRobohopperDir(), "onboarded.json"))
                || File.Exists(Path.Combine(LocalRobohopperDir(), "onboarded.json"));
        }

        static string LocalRobohopperDir()
        {
            string sb = SandboxRoot();
            if (sb != null) return Path.Combine(sb, "Robohopper-local");
            return Path.Combine(Local(), "Robohopper");
        }

        // Suite cwd del wizard = live cwd (se esiste), poi anchor Robochat,
        // poi %LOCALAPPDATA%\Robochat\default.
        public static string ReadSuiteCwd()
        {
            string live = ReadLiveCwd();
            // The live cwd must exist as a folder; otherwise the anchor is tried, and the default
            // path is returned even if it does not exist, leaving that check to callers.
            if (!string.IsNullOrWhiteSpace(live) && Directory.Exists(live)) return live;
            string a = ReadRobochatAnchor();
            if (a != null) return a;
            return Path.Combine(Local(), "Robochat", "default");
        }

        static string ReadRobochatAnchor()
        {
            try
            {
                string sb = SandboxRoot();
                string root = sb != null
                    ? Path.Combine(sb, "robochat-plugin-settings")
                    : Path.Combine(Roaming(), "McNeel", "Rhinoceros", "8.0", "Plug-ins");
                // Only subfolders whose name contains the fixed fragment below are examined.
                if (!Directory.Exists(root)) return null;
                foreach (var d in Directory.GetDirectories(root))
                {
                    if (d.IndexOf("9f2c7a48", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var w = Path.Combine(d, "settings", "rcui-workspace.json");
                    // The first matching folder that has a workspace file decides the result;
                    // later folders are not tried after it.
                    if (!File.Exists(w)) continue;
                    var txt = File.ReadAllText(w);
                    // schema v2: esplicito solo con explicit=true
                    if (!Regex.IsMatch(txt, "\"explicit\"\\s*:\\s*true")) return null;
                    var m = Regex.Match(txt, "\"cwd\"\\s*:\\s*\"(.*?)\"");
                    if (!m.Success) return null;
                    // JSON doubles backslashes, so a stored value D:\\work becomes D:\work; the
                    // folder must exist or null is returned.
                    var cwd = m.Groups[1].Value.Replace("\\\\", "\\");
                    return Directory.Exists(cwd) ? cwd : null;
                }
            }
            catch (Exception ex) { Log("anchor robochat read soft-fail: " + ex.Message); }
            return null;
        }

        // Live cwd: prima riga non vuota di cwd\robochat.
        public static string ReadLiveCwd()
        {
            try
            {
                string p = LiveCwdPath();
                if (File.Exists(p))
                {
                    foreach (var line in File.ReadAllLines(p))
                    {
                        // Same trimming rule as ReadCwdFromMarker: the first non-blank line
                        // without quotes is the live cwd.
                        var t = (line ?? "").Trim().Trim('"');
                        if (t.Length > 0) return t;
                    }
                }
            }
            catch (Exception ex) { Log("live cwd read soft-fail: " + ex.Message); }
            return null;
        }

        static string LiveCwdPath()
        {
            string sb = SandboxRoot();
            if (sb != null) return Path.Combine(sb, "cwd", "robochat");
            return Path.Combine(VeldetixRoot(), "cwd", "robochat");
        }

        // Sonda skill-in-cwd: copia dal payload context-plugin in
        // <suite cwd>\.claude\skills le skill che mancano (mai sovrascrivere).
        static void ProbeSkillsInLiveCwd()
        {
            try
            {
                string cwd = ReadSuiteCwd();
                // ReadSuiteCwd can return a default path that does not exist, which is why the
                // existence check is repeated here.
                if (string.IsNullOrWhiteSpace(cwd) || !Directory.Exists(cwd))
                { Log("sonda: cwd di suite assente -> skip."); return; }
                // Copies from the context-plugin folder that DepositPayload mirrors, not from the
                // temp staging folder.
                string payload = Path.Combine(ContextPluginDir(), "skills");
                if (!Directory.Exists(payload))
                { Log("sonda: payload context-plugin assente -> skip."); return; }
                string host = Path.Combine(cwd, ".claude", "skills");
                int n = 0;
                foreach (var sk in SkillNames)
                {
                    string src = Path.Combine(payload, sk);
                    string dst = Path.Combine(host, sk);
                    if (!Directory.Exists(src)) continue;
                    // Unlike the headless install, which mirrors and replaces, the probe never
                    // touches an existing skill folder, even an outdated one.
                    if (Directory.Exists(dst)) continue; // skill gia' presente: non si tocca
                    CopyTree(src, dst); n++;
                }
                Log("sonda skill-in-cwd (" + cwd + "): " + n + " installate perche' mancanti.");
            }
            catch (Exception ex) { Log("sonda skill EX (soft): " + ex.Message); }
        }

        // ============================================================ helpers

        static void WriteResourceToFile(string resName, string destPath)
        {
            using (var src = Res(resName))
            using (var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write))
                src.CopyTo(fs);
        }

        static void ExtractZipResource(string resName, string destDir)
        {
            using (var src = Res(resName))
            using (var zip = new System.IO.Compression.ZipArchive(src, System.IO.Compression.ZipArchiveMode.Read))
            {
                foreach (var e in zip.Entries)
                {
                    // Zip entry names use '/' as separator; it is converted so nested entries land
                    // in matching subfolders.
                    var pth = Path.Combine(destDir, e.FullName.Replace('/', Path.DirectorySeparatorChar));
                    // An entry with an empty Name is a directory entry, so only its folder is
                    // created.
                    if (string.IsNullOrEmpty(e.Name))
                    {
                        Directory.CreateDirectory(pth);
                    }
                    else
                    {
                        // Parent folders are created first because ExtractToFile does not create
                        // them.
                        Directory.CreateDirectory(Path.GetDirectoryName(pth));
                        e.ExtractToFile(pth, overwrite: true);
                    }
                }
            }
        }

        static System.IO.Stream Res(string resName)
        {
            var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resName);
            // A missing resource throws instead of returning null, so the deposit stops at that
            // step and the caller's catch logs it.
            if (s == null) throw new InvalidOperationException("risorsa embeddata mancante: " + resName);
            return s;
        }

        static bool IsForeignPayload(string payloadPath)
        {
            try
            {
                // A skill without payload.json is not treated as foreign, so the headless install
                // replaces it.
                if (!File.Exists(payloadPath)) return false;        // user-authored, non autorevole
                var txt = File.ReadAllText(payloadPath);
                // Foreign means the file mentions an "app" key but this app's name appears nowhere
                // in it: {"app":"other"} is foreign, while this plug-in's own stamp is not.
                return txt.IndexOf("\"app\"", StringComparison.OrdinalIgnoreCase) >= 0
                    && txt.IndexOf(App, StringComparison.OrdinalIgnoreCase) < 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deleting first makes the target an exact copy of the source, so files present only in
        /// the target are lost.
        /// </summary>
        static void MirrorTree(string src, string dst) { DeleteTree(dst); CopyTree(src, dst); }

        static void CopyTree(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (var d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(d.Replace(src, dst));
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                File.Copy(f, f.Replace(src, dst), true);
        }

        static void DeleteTree(string dir)
        {
            // Failures are only logged; callers go on and copy over whatever was left behind.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch (Exception ex) { Log("DeleteTree soft-fail " + dir + ": " + ex.Message); }
        }


        // ============================================================ LOG

        public static void Log(string msg)
        {
            try
            {
                var p = Path.Combine(Path.GetTempPath(), "robohopper-setup.log");
                // Each call appends one line stamped with local time to a fixed file in the temp
                // folder; any failure is swallowed so logging can never throw.
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + msg + Environment.NewLine);
            }
            catch { }
        }

    }
}
