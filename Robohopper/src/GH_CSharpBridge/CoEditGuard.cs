/*
 * Keeps a per-GUID baseline of the last source text and serialized props, plus a set of edge keys.
 * It is loaded lazily from a JSON sidecar in the catalog folder and written back by Save. Callers
 * read a baseline to compare it with the live canvas, and record what was applied through the
 * setters, which mark the state dirty. Conflicts are packaged as JObjects that carry a
 * 12-character hash and a line diff, and ConflictResponse wraps them with acknowledgement
 * instructions. If the sidecar cannot be parsed, the guard disables itself: every read reports no
 * baseline and every write is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GH_CSharpBridge
{
    /// <summary>
    /// Co-edit guard. An agent must never silently overwrite a manual Grasshopper edit.
    /// Per-node baselines are persisted as one small sidecar (coedit-base.json in the catalog folder),
    /// keyed by GUID, not by the graph.
    /// </summary>
    internal static class CoEditGuard
    {
        private sealed class Entry
        {
            public string SourceText;            // last body/source known to both sides
            public JObject Props;                // last serialized props known to both sides
        }

        public const string HowTo =
            "User edited these manually. Rebase YOUR change on the live state in each conflict " +
            "(keep the user's lines/values), then resend the SAME call adding " +
            "coedit_ack:{\"<ack_key>\":\"<live_sha>\"} for every conflict listed (wire conflicts: value \"ok\"). " +
            "Use force:true ONLY if the task explicitly requires discarding the user's edits.";

        /// <summary>
        /// Guards _byGuid, _edgeBase and _dirty; each public method loads first and then takes this
        /// lock around its reads and writes.
        /// </summary>
        private static readonly object _lock = new();
        private static Dictionary<string, Entry> _byGuid;
        private static HashSet<string> _edgeBase;
        /// <summary>
        /// Set when the sidecar cannot be parsed and never cleared afterwards, so loading is not
        /// retried for the rest of the session.
        /// </summary>
        private static bool _disabled;
        /// <summary>
        /// True once a setter has changed the baseline since the last successful Save; a failed
        /// write leaves it set, so the next Save tries again.
        /// </summary>
        private static bool _dirty;

        private static string SidecarPath() =>
            Path.Combine(Robohopper.CatalogService.CatalogDir, "coedit-base.json");

        public static bool Disabled { get { EnsureLoaded(); return _disabled; } }

        /// <summary>
        /// The body runs only once, because _byGuid is assigned before the file is read and later
        /// calls see it non-null. A missing sidecar leaves both collections empty, so every lookup
        /// reports no baseline.
        /// </summary>
        private static void EnsureLoaded()
        {
            lock (_lock)
            {
                if (_byGuid != null || _disabled) return;
                _byGuid = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                _edgeBase = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var p = SidecarPath();
                    if (!File.Exists(p)) return;                       // empty baseline = conservative only
                    var j = JObject.Parse(File.ReadAllText(p));
                    foreach (var kv in (j["nodes"] as JObject) ?? new JObject())
                        if (kv.Value is JObject n)
                            _byGuid[kv.Key] = new Entry
                            {
                                SourceText = n["source"]?.ToString(),
                                Props = n["props"] as JObject,
                            };
                    foreach (var e in (j["edges"] as JArray) ?? new JArray())
                    {
                        var s = e.ToString();                          // src_guid|src_param|tgt_guid|tgt_param
                        // Two-segment entries are kept verbatim, while entries with four or more
                        // segments are reduced to source GUID and target GUID, e.g. "A|out|B|in"
                        // becomes "A|B". Entries with any other segment count are dropped.
                        var seg = s.Split('|');
                        if (seg.Length == 2) _edgeBase.Add(s);                 // simple u->v edge
                        else if (seg.Length >= 4) _edgeBase.Add(seg[0] + "|" + seg[2]);   // component connection
                    }
                }
                catch (Exception)
                {
                    _disabled = true;                                  // sidecar corrupt: stop blocking, fail-open
                }
            }
        }

        public static void Save()
        {
            lock (_lock)
            {
                // Nothing is written before the first load, while disabled, or when nothing
                // changed since the last write.
                if (_byGuid == null || _disabled || !_dirty) return;
                try
                {
                    // Trimming runs before serializing, so the file holds at most 2000 nodes and
                    // 8000 edges.
                    Prune();
                    var nodes = new JObject();
                    foreach (var kv in _byGuid)
                        nodes[kv.Key] = new JObject { ["source"] = kv.Value.SourceText, ["props"] = kv.Value.Props };
                    var root = new JObject { ["nodes"] = nodes, ["edges"] = new JArray(_edgeBase.Cast<object>().ToArray()) };
                    var p = SidecarPath();
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    File.WriteAllText(p, root.ToString(Newtonsoft.Json.Formatting.None));
                    _dirty = false;
                }
                catch
                {
                    // persistence is best-effort; the in-memory baseline still protects this session
                }
            }
        }

        /// <summary>
        /// Drops the first node keys in dictionary enumeration order until 2000 remain. Then it
        /// drops edge keys that are not two segments or whose two GUIDs both lack a node entry, and
        /// caps edges at 8000 the same way. It is called only from Save, which already holds the
        /// lock.
        /// </summary>
        private static void Prune()
        {
            if (_byGuid.Count > 2000)
                foreach (var k in _byGuid.Keys.Take(_byGuid.Count - 2000).ToList()) _byGuid.Remove(k);
            // canvas-level edges referencing a gone GUID are stale
            _edgeBase.RemoveWhere(k =>
            {
                var seg = k.Split('|');
                return seg.Length != 2 ||
                       (!_byGuid.ContainsKey(seg[0]) && !_byGuid.ContainsKey(seg[1]));
            });
            if (_edgeBase.Count > 8000)
                foreach (var k in _edgeBase.Take(_edgeBase.Count - 8000).ToList()) _edgeBase.Remove(k);
        }

        // ---------------- public baseline surface ----------------
        public static bool TryGetSourceBase(string guid, out string text)
        {
            EnsureLoaded();
            text = null;
            // Succeeds only when an entry exists and holds source text; an entry with props only
            // returns false.
            if (_disabled) return false;
            lock (_lock) { if (_byGuid.TryGetValue(guid, out var e) && e.SourceText != null) { text = e.SourceText; return true; } }
            return false;
        }

        public static JObject GetPropsBase(string guid)
        {
            EnsureLoaded();
            if (_disabled) return null;
            // Returns the stored JObject itself, not a copy, so changes made by the caller alter
            // the baseline.
            lock (_lock) { return _byGuid.TryGetValue(guid, out var e) ? e.Props : null; }
        }

        public static void SetSourceBase(string guid, string text)
        {
            EnsureLoaded();
            if (_disabled) return;
            lock (_lock)
            {
                // The entry is created on first use, so setting only the source leaves Props null.
                if (!_byGuid.TryGetValue(guid, out var e)) _byGuid[guid] = e = new Entry();
                e.SourceText = text;
                _dirty = true;
            }
        }

        public static void SetPropsBase(string guid, JObject serializedNode)
        {
            EnsureLoaded();
            if (_disabled) return;
            lock (_lock)
            {
                if (!_byGuid.TryGetValue(guid, out var e)) _byGuid[guid] = e = new Entry();
                e.Props = serializedNode;
                _dirty = true;
                // body-capable components: keep the source baseline in step
                var srcTok = serializedNode?["script"]?["source"]?.ToString();
                if (srcTok != null) e.SourceText = srcTok;
            }
        }

        /// <summary>
        /// The lookup is a case-insensitive match on the exact key string; the load step stores
        /// only two-segment keys.
        /// </summary>
        public static bool EdgeInBase(string key) { EnsureLoaded(); if (_disabled) return false; lock (_lock) return _edgeBase.Contains(key); }

        public static void EdgeApplied(string key, bool present)
        {
            EnsureLoaded();
            if (_disabled) return;
            lock (_lock)
            {
                // Adding records an edge as applied and removing forgets it; both mark the state
                // for the next Save.
                if (present) _edgeBase.Add(key); else _edgeBase.Remove(key);
                _dirty = true;
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-1 and keeps the first 6 bytes as 12 lowercase hex
        /// characters; null hashes like the empty string.
        /// </summary>
        public static string Sha(string normalized)
        {
            using var sha = SHA1.Create();
            var h = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized ?? ""));
            var sb = new StringBuilder();
            for (int i = 0; i < 6; i++) sb.Append(h[i].ToString("x2"));     // 12 hex: collision irrelevant here
            return sb.ToString();
        }

        /// <summary>Compact line diff for the agent.</summary>
        public static string UnifiedDiff(string baseText, string liveText)
        {
            // CRLF is turned into LF before splitting, and an empty text still yields one empty
            // line. Two empty texts therefore give a single unchanged op and an empty result.
            var a = (baseText ?? "").Replace("\r\n", "\n").Split('\n');
            var b = (liveText ?? "").Replace("\r\n", "\n").Split('\n');
            // Caps the LCS table at four million cells; two 2001-line texts already exceed it
            // (4,004,001).
            if ((long)a.Length * b.Length > 4000000L) return "(diff too large - use live_source)";
            int n = a.Length, m = b.Length;
            // lcs[i,j] holds the longest common subsequence length of a[i..] and b[j..], filled
            // from the end backwards.
            var lcs = new int[n + 1, m + 1];
            for (int i = n - 1; i >= 0; i--)
                for (int j = m - 1; j >= 0; j--)
                    lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            var ops = new List<(char op, int ai, int bi)>();
            {
                int i = 0, j = 0;
                while (i < n && j < m)
                {
                    if (a[i] == b[j]) { ops.Add((' ', i, j)); i++; j++; }
                    else if (lcs[i + 1, j] >= lcs[i, j + 1]) { ops.Add(('-', i, j)); i++; }
                    else { ops.Add(('+', i, j)); j++; }
                }
                while (i < n) { ops.Add(('-', i, j)); i++; }
                while (j < m) { ops.Add(('+', i, j)); j++; }
            }
            // emit hunks with 2 lines of context, split on >4 unchanged runs
            var sb = new StringBuilder();
            int k0 = 0;
            while (k0 < ops.Count)
            {
                if (ops[k0].op == ' ') { k0++; continue; }
                // For a = x,y and b = x,z the ops are ' ' x, '-' y and '+' z. The hunk starts one
                // op back at the unchanged x and is emitted as "@@ -1,2 +1,2 @@" followed by " x",
                // "-y" and "+z".
                int start = Math.Max(0, k0 - 2);
                // extend hunk until a run of >4 unchanged lines
                int end = k0, lastChange = k0;
                // The scan stops once five unchanged ops follow the last change. end is then cut
                // to two ops of trailing context, and the next hunk's search starts from there.
                for (; end < ops.Count && end - lastChange <= 4; end++)
                    if (ops[end].op != ' ') lastChange = end;
                end = Math.Min(ops.Count, lastChange + 2 + 1);
                // Start positions are 1-based line numbers, taken from the first op of the hunk.
                int aStart = ops[start].ai + 1, bStart = ops[start].bi + 1, aLen = 0, bLen = 0;
                var body = new StringBuilder();
                for (int t = start; t < end; t++)
                {
                    var (op, ai, bi) = ops[t];
                    if (op == ' ') { body.Append(' ').Append(a[ai]).Append('\n'); aLen++; bLen++; }
                    else if (op == '-') { body.Append('-').Append(a[ai]).Append('\n'); aLen++; }
                    else { body.Append('+').Append(b[bi]).Append('\n'); bLen++; }
                }
                sb.Append($"@@ -{aStart},{aLen} +{bStart},{bLen} @@\n").Append(body);
                k0 = end;
            }
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// The guid doubles as the ack key. Without a base the diff is replaced by a placeholder,
        /// while live_source always carries the full live text.
        /// </summary>
        public static JObject SourceConflict(string nick, string guid, string baseText, string liveText, string liveSha, string langKind = "csharp") =>
            new JObject
            {
                ["kind"] = langKind, ["nick"] = nick, ["guid"] = guid, ["ack_key"] = guid,
                ["live_sha"] = liveSha,
                ["manual_changes"] = baseText != null ? UnifiedDiff(baseText, liveText) : "(no base - first guarded write)",
                ["live_source"] = liveText,
            };

        public static JObject PropConflict(string nick, string guid, string liveSha, string prop, JToken userSet, JToken yours, string ackKey) =>
            new JObject
            {
                ["kind"] = "prop", ["nick"] = nick, ["guid"] = guid, ["ack_key"] = ackKey,
                ["live_sha"] = liveSha, ["prop"] = prop, ["user_set"] = userSet, ["yours"] = yours,
            };

        public static JObject WireConflict(string edgeText, string ackKey) =>
            new JObject
            {
                ["kind"] = "wire", ["edge"] = edgeText, ["removed_by_user"] = true, ["ack_key"] = ackKey,
            };

        /// <summary>
        /// Wraps the conflicts in an object with success false, phase "coedit" and the HowTo text;
        /// dry_run is added only when it is requested.
        /// </summary>
        public static JObject ConflictResponse(JArray conflicts, bool dryRun = false)
        {
            var r = new JObject
            {
                ["success"] = false, ["phase"] = "coedit",
                ["conflicts"] = conflicts, ["how_to_proceed"] = HowTo,
                ["note"] = "Canvas INTATTO: nessuna mutazione applicata.",
            };
            if (dryRun) r["dry_run"] = true;
            return r;
        }
    }
}
