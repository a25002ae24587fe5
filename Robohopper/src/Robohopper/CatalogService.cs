/*
 * Keeps a component catalog on disk in step with Grasshopper's component server. EnsureFresh
 * schedules a one-shot 2-second WinForms timer whose tick runs DoRefresh. DoRefresh hashes the
 * count of non-obsolete proxies and their per-category counts into a signature and calls the
 * machine catalog hook. It rebuilds only when the signature differs from signature.txt or a
 * catalog file is missing. Rebuild writes a sorted names listing and a tab-separated port table,
 * each through a temp file, and writes the signature last, so an interrupted rebuild leaves a
 * mismatch and is redone next time.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;

namespace Robohopper
{
    // Catalog del canvas vivo da ComponentServer: discovery (component-names.txt) +
    // port-surface per deterministic-wire-intent (component-ports.tsv), in %APPDATA%\Robohopper\catalog\.
    // Sorgente di verita del Build Catalog; niente scan filesystem/categorie-caso.
    internal static class CatalogService
    {
        /// <summary>
        /// Guards only the _timer reference, which marks a pending refresh.
        /// </summary>
        private static readonly object _gate = new object();
        private static System.Windows.Forms.Timer _timer;

        /// <summary>
        /// The co-edit sidecar is stored in this same folder.
        /// </summary>
        internal static string CatalogDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "Robohopper", "catalog");

        private static string NamesPath => Path.Combine(CatalogDir, "component-names.txt");
        private static string PortsPath => Path.Combine(CatalogDir, "component-ports.tsv");
        private static string SignaturePath => Path.Combine(CatalogDir, "signature.txt");
        internal static string DebugLogPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "Robohopper", "rebuild-debug.log");

        /// <summary>
        /// Appends timestamped lines and swallows any I/O error, so logging never interrupts a
        /// refresh.
        /// </summary>
        private static void Dbg(string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DebugLogPath));
                File.AppendAllText(DebugLogPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + "\n");
            }
            catch { }
        }

        /// <summary>
        /// Al caricamento Grasshopper pianifica un rebuild
        /// se il catalogo manca o la signature e cambiata. Differito ~2s per dare
        /// il tempo ai plugin di registrare i componenti.
        /// </summary>
        internal static void EnsureFresh()
        {
            try
            {
                Dbg("EnsureFresh: scheduling timer");
                lock (_gate)
                {
                    // A pending timer means a refresh is already scheduled, so repeated calls do
                    // not stack.
                    if (_timer != null) return;
                }
                var t = new System.Windows.Forms.Timer { Interval = 2000 };
                t.Tick += (s, e) =>
                {
                    // The tick stops and disposes its own timer so it fires once, then clears
                    // _timer so a later EnsureFresh can schedule again.
                    try { t.Stop(); t.Dispose(); } catch { }
                    lock (_gate) { _timer = null; }
                    Dbg("timer tick -> DoRefresh");
                    try { DoRefresh(); } catch (Exception ex) { Dbg("DoRefresh EX: " + ex.Message); }
                };
                lock (_gate) { _timer = t; }
                t.Start();
            }
            catch (Exception ex) { Dbg("EnsureFresh EX: " + ex.Message); }
        }

        private static void DoRefresh()
        {
            var current = ComputeSignature();
            Dbg("sig current=" + (current ?? "NULL"));
            // Without a populated component server there is nothing to compare, so the files and
            // the machine catalog hook are left untouched.
            if (current == null) return;
            string saved = null;
            try { if (File.Exists(SignaturePath)) saved = File.ReadAllText(SignaturePath).Trim(); }
            catch { saved = null; }
            Dbg("sig saved=" + (saved ?? "NULL"));
            // machine catalog on the SAME boot hook/trigger as component catalog.
            try { GH_CSharpBridge.MachineCatalogService.OnGhLoad(); } catch (Exception ex) { Dbg("MachineCatalog OnGhLoad EX: " + ex.Message); }
            // Skips only when the signature matches and both catalog files exist; an unreadable
            // signature file counts as null and forces a rebuild.
            if (current == saved && File.Exists(NamesPath) && File.Exists(PortsPath))
            {
                Dbg("fresh: skip");
                return;
            }
            Dbg("rebuild start");
            Rebuild(current);
            Dbg("rebuild done");
        }

        /// <summary>
        /// Three proxies, two in Params and one in Maths, give "3|Maths:1;Params:2;|fmt2". This is
        /// hashed with SHA-256 and returned as "3-" plus 64 hex characters, and obsolete or
        /// descriptor-less proxies are not counted.
        /// </summary>
        private static string ComputeSignature()
        {
            var server = Instances.ComponentServer;
            if (server?.ObjectProxies == null) return null;
            int count = 0;
            var cats = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            foreach (var p in server.ObjectProxies)
            {
                if (p?.Desc == null || p.Obsolete) continue;
                count++;
                var cat = p.Desc.Category ?? "Uncategorized";
                cats[cat] = cats.TryGetValue(cat, out var c) ? c + 1 : 1;
            }
            var sb = new StringBuilder();
            sb.Append(count).Append('|');
            foreach (var kv in cats.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append(kv.Key).Append(':').Append(kv.Value).Append(';');
            sb.Append("|fmt2");
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) hex.Append(b.ToString("x2"));
                return count + "-" + hex;
            }
        }

        private static void Rebuild(string signature)
        {
            Directory.CreateDirectory(CatalogDir);

            var server = Instances.ComponentServer;
            if (server?.ObjectProxies == null) return;

            // proxies snapshot (values safe across iterations)
            var proxies = new System.Collections.Generic.List<string[]>();  // cat, sub, name
            foreach (var p in server.ObjectProxies)
            {
                if (p?.Desc == null || p.Obsolete) continue;
                proxies.Add(new[] { p.Desc.Category ?? "Uncategorized",
                                    p.Desc.SubCategory ?? "Unspecified",
                                    p.Desc.Name ?? "?" });
            }
            // An ordinal sort by category, subcategory, then name makes the listing independent of
            // the server's enumeration order.
            proxies.Sort((a, b) =>
            {
                int c = string.CompareOrdinal(a[0], b[0]); if (c != 0) return c;
                c = string.CompareOrdinal(a[1], b[1]); if (c != 0) return c;
                return string.CompareOrdinal(a[2], b[2]);
            });

            // 1) component-names.txt — discovery flat dump
            var names = new StringBuilder();
            names.Append("# DISCOVERY: traduci l'intento IT->EN, poi grep. Riga: Category > SubCategory > Name\n");
            names.Append("# I nomi sono in inglese; una parola-capacita' EN trova match cross-plugin (filtra per intento).\n");
            foreach (var r in proxies)
                names.Append(r[0]).Append(" > ").Append(r[1]).Append(" > ").Append(r[2]).Append('\n');

            // 2) component-ports.tsv — port surface per component
            var ports = new StringBuilder();
            ports.Append("# name\tguid\tcategory\tin\tout\tis_param\tdesc\n");
            // This second pass walks the server directly, unsorted, and instantiates each proxy to
            // read its ports.
            foreach (var proxy in server.ObjectProxies)
            {
                try
                {
                    var d = proxy?.Desc;
                    if (d == null || proxy.Obsolete) continue;

                    IGH_DocumentObject obj;
                    // A proxy that fails to instantiate is left out of the port table but still
                    // appears in the names listing.
                    try { obj = proxy.CreateInstance(); }
                    catch { continue; }

                    string inN, outN, isParam;
                    if (obj is IGH_Component comp)
                    {
                        inN = string.Join(",", comp.Params.Input.Select(x => x.Name));
                        outN = string.Join(",", comp.Params.Output.Select(x => x.Name));
                        isParam = "0";
                    }
                    else
                    {
                        // param component: il proxy stesso e il "porto" (entra ed esce della param stessa)
                        inN = "";
                        // Non-component objects get no inputs, their nickname as the only output,
                        // and is_param 1.
                        outN = d.NickName ?? "";
                        isParam = "1";
                    }
                    var catSub = d.Category + ">" + d.SubCategory;
                    // Tabs and line breaks become spaces so each component stays one seven-column
                    // row.
                    var desc = (d.Description ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
                    ports.Append(d.Name).Append('\t')
                         .Append(proxy.Guid).Append('\t')
                         .Append(catSub).Append('\t')
                         .Append(inN).Append('\t')
                         .Append(outN).Append('\t')
                         .Append(isParam).Append('\t')
                         .Append(desc).Append('\n');
                }
                catch { /* skip malformed proxy, keep buildable */ }
            }

            // 3) signature last, atomic
            AtomicWrite(NamesPath, names.ToString());
            AtomicWrite(PortsPath, ports.ToString());
            if (signature != null) AtomicWrite(SignaturePath, signature);
        }

        /// <summary>
        /// Writes the full content to path.tmp as UTF-8 without a BOM. It then swaps it in with
        /// File.Replace, or moves it when no target exists yet, so the target changes only after
        /// the whole text is written.
        /// </summary>
        private static void AtomicWrite(string path, string content)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }
    }
}
