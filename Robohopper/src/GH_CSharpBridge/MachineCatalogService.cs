// MACCHINA-CARATTERIZZAZIONE: specchio GENERATO dei componenti installati
// sulla macchina, esposto come contesto ROBOCHAT. Il bridge enumera i proxy di
// Grasshopper (nativi + plugin terzi), calcola un'impronta ("censimento" leggero
// sempre attivo) e, al primo avvio (catalogo assente), pubblica TSV + skill
// per-plugin con scritture atomiche.
//   - Specchio, MAI Sorgente: Grasshopper resta unica verita'.
//   - NON auto-spawna, fail-soft totale.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Grasshopper;
using Grasshopper.Kernel;

namespace GH_CSharpBridge
{
    /// <summary>
    /// Generazione del catalogo componenti macchina (skill robohopper-catalog
    /// + specchi robohopper-&lt;plugin&gt;) a partire dai proxy vivi di GH.
    /// </summary>
    internal static class MachineCatalogService
    {
        // Radice del contesto: <LOCALAPPDATA>/Robochat/context-plugins/robohopper.
        internal static string CtxRoot =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Robochat", "context-plugins", "robohopper");

        private static string SkillDir =>
            Path.Combine(CtxRoot, "skills", "robohopper-catalog");

        // Skill BUNDLED di Robohopper (robohopper, robohopper-edit, robohopper-catalog):
        // NON sono generate da questo servizio e il cleanup non le cancella mai.
        private static readonly HashSet<string> CoreSkills = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "robohopper", "robohopper-edit", "robohopper-catalog"
        };

        // Diagnostica: il bridge gira in-process in Rhino e inghiotte le eccezioni
        // dietro bare-catch (fail-soft), quindi ogni passo logga qui.
        internal static string LogPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Robohopper", "machine-catalog.log");

        private static void Dbg(string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath,
                    $"{DateTime.Now:HH:mm:ss.fff} {msg}\n");
            }
            catch { /* il log e' best-effort: mai rompere il bridge */ }
        }

        internal sealed class Row
        {
            public string Cat, Sub, Name, Guid, Desc, Lib;
            public bool LibIsCore;       // libreria Grasshopper nativa
            public bool IsUserObject;    // user object (.ghuser)
        }

        /// <summary>Famiglia di provenienza di un user object .ghuser.</summary>
        private static string UserObjectFamily(IGH_ObjectProxy p)
        {
            try
            {
                if (p == null || p.Kind != GH_ObjectType.UserObject) return null;
                string loc = p.GetType().GetProperty("Location")?.GetValue(p) as string;
                if (string.IsNullOrWhiteSpace(loc)) return null;
                string[] parts = loc.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    if (string.Equals(parts[i], "UserObjects", StringComparison.OrdinalIgnoreCase))
                        return (i + 1 < parts.Length - 1 && !string.IsNullOrWhiteSpace(parts[i + 1]))
                            ? parts[i + 1] : null;
                    // Sotto packages/<x>/<famiglia>/... la famiglia e' il terzo segmento.
                    if (string.Equals(parts[i], "packages", StringComparison.OrdinalIgnoreCase)
                        && i + 2 < parts.Length - 1
                        && !string.IsNullOrWhiteSpace(parts[i + 2])) return parts[i + 2];
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Raccoglie le righe dal catalogo vivo. Solo documentati e non obsoleti.
        /// null se il server non e' pronto.
        /// </summary>
        internal static List<Row> HarvestRows()
        {
            var s = Instances.ComponentServer;
            if (s?.ObjectProxies == null) return null;

            // Indice librerie: Guid -> GH_AssemblyInfo, LETTO UNA VOLTA.
            var libs = new Dictionary<Guid, GH_AssemblyInfo>();
            try
            {
                foreach (var li in s.Libraries)
                    if (li != null && !libs.ContainsKey(li.Id)) libs[li.Id] = li;
            }
            catch { }

            var rows = new List<Row>();
            foreach (var p in s.ObjectProxies)
            {
                if (p?.Desc == null || p.Obsolete) continue;
                string lib = "(unknown)";
                bool libCore = false;
                try
                {
                    if (libs.TryGetValue(p.LibraryGuid, out var li))
                    {
                        lib = li.Name ?? "(unknown)";
                        libCore = li.IsCoreLibrary;
                    }
                }
                catch { }
                // Fallback: user object -> famiglia di provenienza.
                if (lib == "(unknown)")
                {
                    string fam = UserObjectFamily(p);
                    if (fam != null) lib = fam;
                }

                rows.Add(new Row
                {
                    Cat        = p.Desc.Category    ?? "Uncategorized",
                    Sub        = p.Desc.SubCategory ?? "Unspecified",
                    Name       = p.Desc.Name        ?? "?",
                    Guid       = p.Guid.ToString(),
                    Desc       = (p.Desc.Description ?? "")
                                   .Replace("\t", " ").Replace("\r", " ")
                                   .Replace("\n", " ").Trim(),
                    Lib        = lib,
                    LibIsCore  = libCore,
                    IsUserObject = p.Kind == GH_ObjectType.UserObject,
                });
            }

            rows.Sort((a, b) =>
            {
                int c = string.CompareOrdinal(a.Cat, b.Cat);
                if (c != 0) return c;
                c = string.CompareOrdinal(a.Sub, b.Sub);
                if (c != 0) return c;
                return string.CompareOrdinal(a.Name, b.Name);
            });
            return rows;
        }

        /// <summary>
        /// SHA-256 deterministico sui GUID ordinati, primi 12 hex. Deliberatamente
        /// NON i nomi: l'impronta descrive cosa e' installato (identita' stabili),
        /// non le label localizzate o le descrizioni ritoccabili.
        /// </summary>
        internal static string Fingerprint(List<Row> rows)
        {
            var order = rows.Select(r => r.Guid).OrderBy(g => g, StringComparer.Ordinal);
            using (var sha = SHA256.Create())
            {
                // Ogni GUID e' chiuso da '\n', anche l'ultimo.
                var sb = new StringBuilder();
                foreach (var g in order) { sb.Append(g); sb.Append('\n'); }
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var hex = new StringBuilder();
                for (int i = 0; i < 6; i++) hex.Append(h[i].ToString("x2"));
                return hex.ToString();
            }
        }

        private static string NowIso() =>
            DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        // Temp accanto al file + File.Move: il file finale non resta mai scritto a meta'.
        private static void AtomicWrite(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>Scrive l'impronta del censimento (gh-census.json).</summary>
        internal static void WriteCensus(string fingerprint)
        {
            AtomicWrite(Path.Combine(CtxRoot, "gh-census.json"),
                "{\"fingerprint\":\"" + fingerprint + "\",\"generated\":\"" + NowIso() + "\"}\n");
        }

        /// <summary>Segnali di catalogo gia' pubblicato (skill + sidecar).</summary>
        internal static bool CatalogPresent() =>
            File.Exists(Path.Combine(SkillDir, "machine-catalog.tsv"))
            && File.Exists(Path.Combine(CtxRoot, "catalog-state.json"));

        /// <summary>
        /// Pubblica l'intero specchio atomicamente e aggiorna TUTTI i sidecar.
        /// Ritorna la fingerprint pubblicata.
        /// </summary>
        internal static string Publish(List<Row> rows)
        {
            string fp = Fingerprint(rows);
            string now = NowIso();

            // TSV macchina.
            var tsv = new StringBuilder();
            tsv.Append("# machine-catalog.tsv - catalogo MACCHINA generato dal bridge (MIRROR dei componenti\n");
            tsv.Append("# GH installati su QUESTA macchina, nativi + plugin terzi). NON editare a mano: si\n");
            tsv.Append("# rigenera da solo al primo avvio e col reprint (bottone Robochat / print_catalog.py).\n");
            tsv.Append("# impronta=" + fp + " componenti=" + rows.Count + " generato=" + now + "\n");
            tsv.Append("category\tsubcategory\tname\tguid\tdescription\n");
            foreach (var r in rows)
                tsv.Append(r.Cat).Append('\t').Append(r.Sub).Append('\t').Append(r.Name)
                   .Append('\t').Append(r.Guid).Append('\t').Append(r.Desc).Append('\n');
            AtomicWrite(Path.Combine(SkillDir, "machine-catalog.tsv"), tsv.ToString());

            // Specchi per-plugin PRIMA del sidecar: generated-files.json elenca
            // le skill effettivamente pubblicate.
            var pluginSkills = PublishPluginSkills(rows, fp, now);

            var json = new StringBuilder();
            json.Append("{\"generator\":\"MachineCatalogService\",\"files\":[\"machine-catalog.tsv\"]");
            json.Append(",\"pluginSkills\":[")
                .Append(string.Join(",", pluginSkills.Select(s => "\"robohopper-" + s + "\"")))
                .Append("]");
            json.Append(",\"generated\":\"" + now + "\"}\n");
            AtomicWrite(Path.Combine(SkillDir, "generated-files.json"), json.ToString());

            AtomicWrite(Path.Combine(SkillDir, "payload.json"),
                "{\"app\":\"robohopper\",\"version\":\"" + fp + "\",\"generated\":\"" + now + "\"}\n");

            // Stato catalogo MACCHINA + censimento.
            AtomicWrite(Path.Combine(CtxRoot, "catalog-state.json"),
                "{\"fingerprint\":\"" + fp + "\",\"generated\":\"" + now + "\"}\n");
            WriteCensus(fp);

            Dbg($"publish: componenti={rows.Count} fp={fp}");
            return fp;
        }

        // Nome libreria -> slug minuscolo: lettere/cifre, ogni altro tratto diventa un solo '-'.
        private static string Slug(string libName)
        {
            var sb = new StringBuilder();
            string s = (libName ?? "").ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            return sb.ToString().Trim('-');
        }

        // --- SPECCHI PER-PLUGIN ---
        // Per OGNI libreria non-nativa (UNKNOWN escluso) -> una skill
        // robohopper-<plugin>/SKILL.md generata. La skill CORE 'robohopper'
        // NON e' prodotta da qui.
        // Ordine DETERMINISTICO: slug per Ordinal.
        // Ritorna gli slug pubblicati (per generated-files.json della skill catalog).
        private static List<string> PublishPluginSkills(List<Row> rows, string fp, string now)
        {
            var groups = new Dictionary<string, (string Lib, List<Row> Rows)>(StringComparer.Ordinal);
            foreach (var r in rows)
            {
                if (r.LibIsCore || r.Lib == "(unknown)") continue;
                string slug = Slug(r.Lib);
                if (slug.Length == 0 || slug == "robohopper") continue;
                if (!groups.TryGetValue(slug, out var g))
                {
                    g = (r.Lib, new List<Row>());
                    groups[slug] = g;
                }
                g.Rows.Add(r);
            }

            string skillsDir = Path.Combine(CtxRoot, "skills");
            foreach (var kv in groups.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                // Display name: Lib RAW, non ricavato dallo slug.
                string lib = kv.Value.Lib;
                var list = kv.Value.Rows;

                var sb = new StringBuilder();
                sb.Append("---\n");
                sb.Append("name: robohopper-").Append(kv.Key).Append('\n');
                sb.Append("description: Use when you need ").Append(lib)
                  .Append(" plugin components (exact names + GUIDs) on the GH canvas while driving Robohopper. ")
                  .Append("PREMISE: the robohopper core skill must be installed. Triggers: ")
                  .Append(lib.ToLowerInvariant()).Append(", ").Append(lib.ToLowerInvariant())
                  .Append(" component, ").Append(kv.Key).Append(" gh.\n");
                sb.Append("---\n\n");
                sb.Append("# ").Append(lib).Append(" - components on THIS machine (generated)\n\n");
                sb.Append("Generated MIRROR of the **").Append(lib).Append("** GH plugin installed here (")
                  .Append(list.Count).Append(" components, machine fingerprint ").Append(fp).Append(").\n");
                sb.Append("Ports are NOT listed here: the DSL resolves them automatically (live introspection\n");
                sb.Append("first, machine ports catalog fallback) - no recon graph needed.\n");
                // User object: avviso sui GUID non stabili tra le sessioni.
                int userN = 0;
                foreach (var rr in list) if (rr.IsUserObject) userN++;
                if (userN > 0)
                    sb.Append("WARNING: ").Append(userN).Append(" of ").Append(list.Count)
                      .Append(" components are SCRIPT-BASED user objects: their GUIDs are SESSION-VOLATILE\n")
                      .Append("(regenerated at every Rhino restart). Address them BY NAME (qualified Name@Category\n")
                      .Append("if the name collides), NEVER by the guid column below - it is identity/grep only.\n");
                sb.Append("Do NOT edit: regenerated by the machine-catalog print (plugin removed = skill removed).\n");
                sb.Append("NB: this sheet covers ONE family only. The COMPLETE machine inventory (every component,\n");
                sb.Append("all families incl. script-based user objects) is machine-catalog.tsv in the\n");
                sb.Append("robohopper-catalog skill: GREP IT before concluding a component is not installed.\n\n");

                sb.Append("| component | subcategory | guid | description |\n");
                sb.Append("|---|---|---|---|\n");
                foreach (var r in list.OrderBy(x => x.Sub, StringComparer.Ordinal)
                                      .ThenBy(x => x.Name, StringComparer.Ordinal))
                    sb.Append("| ").Append(MdEscape(r.Name))
                      .Append(" | ").Append(MdEscape(r.Sub))
                      .Append(" | `").Append(r.Guid).Append("` | ")
                      .Append(MdEscape(r.Desc))
                      .Append(" |\n");
                string dir = Path.Combine(skillsDir, "robohopper-" + kv.Key);
                AtomicWrite(Path.Combine(dir, "SKILL.md"), sb.ToString());
                // Marchio di provenienza, usato dal cleanup qui sotto.
                AtomicWrite(Path.Combine(dir, "payload.json"),
                    "{\"app\":\"robohopper\",\"version\":\"" + fp +
                    "\",\"generated\":\"" + now + "\"}\n");
            }

            // Cleanup degli specchi plugin non piu' prodotti in questo run.
            // Le skill CORE e qualunque cartella senza marchio di provenienza RESTANO.
            try
            {
                foreach (var d in Directory.GetDirectories(skillsDir))
                {
                    string nm = Path.GetFileName(d);
                    if (CoreSkills.Contains(nm)) continue;

                    const string prefix = "robohopper-";
                    if (!nm.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    string slug = nm.Substring(prefix.Length);
                    if (groups.ContainsKey(slug)) continue; // corrente

                    // SOLO con marchio di provenienza sul payload.json:
                    // mai toccare cartelle sconosciute.
                    string pj = Path.Combine(d, "payload.json");
                    if (!File.Exists(pj)) continue;
                    string pjText = File.ReadAllText(pj);
                    if (pjText.IndexOf("\"app\"", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (pjText.IndexOf("robohopper", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    Directory.Delete(d, true);
                    Dbg("mirror: skill stale rimossa dal payload: " + nm);
                }
            }
            catch (Exception ex)
            {
                Dbg("mirror EX (soft): " + ex.Message);
            }

            return groups.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        private static string MdEscape(string s) => (s ?? "").Replace("|", "\\|");

        /// <summary>
        /// Lancio all'avvio del bridge, SENZA auto-spawn: aggiorna sempre il
        /// censimento e pubblica il catalogo in silenzio solo se ancora assente.
        /// </summary>
        internal static void OnGhLoad()
        {
            try
            {
                var rows = HarvestRows();
                if (rows == null)
                {
                    Dbg("OnGhLoad: ComponentServer non pronto -> skip");
                    return; // nulla da pubblicare; il reprint fara' il resto
                }
                string fp = Fingerprint(rows);
                WriteCensus(fp); // censimento leggero e sempre presente

                if (!CatalogPresent())
                {
                    // PRIMO AVVIO: la macchina non ha ancora generato il suo
                    // specchio -> print automatico in silenzio.
                    Dbg("OnGhLoad: catalogo assente -> primo print automatico");
                    Publish(rows);
                }
                else
                {
                    Dbg("OnGhLoad: catalogo presente -> census only (fp=" + fp + ")");
                }
            }
            catch (Exception ex) { Dbg("OnGhLoad EX: " + ex.Message); }
        }
    }
}
