/*
 * Runs a background HTTP listener on a fixed loopback prefix, so that an outside agent can read
 * and edit the active Grasshopper document by sending JSON commands. Serve takes one request at a
 * time on its own thread and parses the body. It then hands Dispatch to the canvas thread through
 * OnUi, and every path answers with a JObject carrying success plus data or an error. Graph
 * snapshots nodes and wires and stores them as the CoEditGuard baseline. Apply later compares the
 * live canvas against that baseline, so edits expect an earlier Graph call. Apply checks every op
 * before it changes anything and then runs the collected steps inside one UndoScope, while Bracket
 * opens and closes the shared UndoBracket state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using Newtonsoft.Json.Linq;

namespace GH_CSharpBridge
{
    /// <summary>
    /// Bridge locale: un agente legge e modifica il canvas di Grasshopper via HTTP.
    /// Ogni richiesta e' un POST con corpo JSON ({"cmd":"graph"|"apply"|"bracket"}) e riceve
    /// una risposta JSON; il lavoro gira sull'UI thread del canvas.
    /// </summary>
    public class CSharpBridgeComponent
    {
        /// <summary>
        /// HttpListener accepts only this exact host and port. If another program already holds the
        /// port, Start throws, and StartStandalone logs that failure and swallows it.
        /// </summary>
        public const string Prefix = "http://127.0.0.1:5200/";
        /// <summary>
        /// Serializes StartStandalone, so that two concurrent callers cannot both see a null
        /// _listener and start two listeners.
        /// </summary>
        private static readonly object _gate = new object();
        /// <summary>
        /// Static, so there is one listener per process whichever instance starts it. It is
        /// assigned only after Start succeeds, so a failed start leaves it null and a later call
        /// can try again.
        /// </summary>
        private static HttpListener _listener;

        /// <summary>
        /// Recomputed on every access, under the user's roaming application data folder.
        /// </summary>
        private static string LogPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "Robohopper", "bridge.log");

        /// <summary>
        /// Best effort: it recreates the folder on each call and appends one line stamped with the
        /// time of day only, down to milliseconds. Any IO failure is swallowed, so logging can
        /// never break a request or the plug-in load.
        /// </summary>
        internal static void Log(string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + "\n");
            }
            catch { }
        }

        /// <summary>
        /// Un solo listener per processo: una seconda chiamata non fa nulla. Un errore viene
        /// loggato e il plugin resta caricato (fail-soft).
        /// </summary>
        public void StartStandalone()
        {
            lock (_gate)
            {
                if (_listener != null) return;
                try
                {
                    var listener = new HttpListener();
                    listener.Prefixes.Add(Prefix);
                    listener.Start();
                    _listener = listener;
                    // Serve blocks in GetContext and so needs its own thread. IsBackground lets
                    // the host process exit without waiting for that thread.
                    new Thread(Serve) { IsBackground = true, Name = "Robohopper bridge" }.Start();
                    Log("bridge in ascolto su " + Prefix);
                }
                catch (Exception ex) { Log("bridge start EX: " + ex.Message); }
            }
        }

        /// <summary>
        /// Requests are handled strictly one after another: the next GetContext waits until the
        /// current reply is written, so a slow command delays every other client. The loop ends
        /// only when GetContext throws, for instance once the listener is stopped or closed.
        /// </summary>
        private static void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception ex) { Log("bridge stop: " + ex.Message); return; }
                JObject reply;
                try
                {
                    string body;
                    // The body is always decoded as UTF-8, whatever charset the request declares.
                    // An empty or non-JSON body makes JObject.Parse throw, and the client gets a
                    // Fail reply carrying the parser message.
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                    var req = JObject.Parse(body);
                    // Only the command itself runs on the canvas thread; reading the body and
                    // writing the reply stay on the listener thread. An exception thrown inside
                    // Dispatch ends up in the catch below and becomes a Fail reply.
                    reply = OnUi(() => Dispatch(req));
                }
                catch (Exception ex) { Log("bridge request EX: " + ex.Message); reply = Fail(ex.Message); }
                // Writing the reply has its own try, so a client that has gone away costs only a
                // log line and the loop keeps serving.
                try
                {
                    // ContentLength64 comes from the UTF-8 byte count, not the string length. That
                    // keeps the framing right when names or scripts contain non-ASCII text.
                    var bytes = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch (Exception ex) { Log("bridge reply EX: " + ex.Message); }
            }
        }

        // Sull'UI thread del canvas, come WizardHost.OnUi.
        private static T OnUi<T>(Func<T> f)
        {
            // With no active canvas, or when the caller is already on the canvas thread, f runs
            // inline; with no canvas, Dispatch then reports the missing document itself. Invoke
            // blocks the listener thread until the canvas thread has run f.
            var canvas = Instances.ActiveCanvas;
            return canvas != null && canvas.InvokeRequired ? (T)canvas.Invoke(f) : f();
        }

        /// <summary>
        /// Every error reply has this shape: success is false and error holds the message.
        /// </summary>
        private static JObject Fail(string error) => new JObject { ["success"] = false, ["error"] = error };

        private static JObject Dispatch(JObject req)
        {
            // The canvas is looked up on every request, so each command acts on whichever document
            // is shown at that moment.
            var doc = Instances.ActiveCanvas?.Document;
            if (doc == null) return Fail("no active Grasshopper document");
            // A missing cmd casts to null and ends up in default, whose message echoes the raw
            // token.
            switch ((string)req["cmd"])
            {
                case "graph": return Graph(doc);
                case "apply": return Apply(doc, req);
                case "bracket": return Bracket(doc, req);
                default: return Fail("unknown cmd '" + req["cmd"] + "' (graph, apply, bracket)");
            }
        }

        // ---------------- lettura ----------------

        /// <summary>Componente: i suoi input/output. Param flottante: se stesso su entrambi i lati.</summary>
        private static IEnumerable<IGH_Param> Ports(IGH_DocumentObject o, bool input)
        {
            // A floating parameter serves as both its own input and its own output port. That is
            // what lets FindPort resolve a bare guid address. Any other kind of object has no
            // ports and contributes no wires.
            if (o is IGH_Component c) return input ? c.Params.Input : c.Params.Output;
            return o is IGH_Param p ? new[] { p } : new IGH_Param[0];
        }

        private static IGH_DocumentObject Top(IGH_Param p) => (IGH_DocumentObject)p.Owner ?? p;

        /// <summary>
        /// Produces the same 'guid:Name' or bare 'guid' form that FindPort parses, so addresses
        /// from Graph can be sent back in connect and disconnect ops. Example: input A of component
        /// G becomes 'G:A'.
        /// </summary>
        private static string Address(IGH_Param p) =>
            p.Owner != null ? p.Owner.InstanceGuid + ":" + p.Name : p.InstanceGuid.ToString();

        /// <summary>
        /// Built from the two top-level objects only, not the port names. Every wire between the
        /// same pair of objects therefore shares one key. Example: a floating number N feeding
        /// input A of component G gives 'N|G'.
        /// </summary>
        private static string EdgeKey(IGH_Param src, IGH_Param tgt) => Top(src).InstanceGuid + "|" + Top(tgt).InstanceGuid;

        // Corpo di un componente script (ScriptSource), letto per reflection; null per gli altri.
        private static string ScriptSource(IGH_DocumentObject o) =>
            o.GetType().GetProperty("ScriptSource")?.GetValue(o) as string;

        /// <summary>
        /// Builds the JSON that Graph returns and that Apply stores as the props baseline; the nick
        /// conflict check later reads its nick field back. A non-component gets empty inputs and
        /// outputs arrays, and only objects with a script body get a script.source entry.
        /// </summary>
        private static JObject Node(IGH_DocumentObject o)
        {
            var comp = o as IGH_Component;
            var n = new JObject
            {
                ["guid"] = o.InstanceGuid.ToString(), ["name"] = o.Name, ["nick"] = o.NickName,
                ["category"] = o.Category,
                ["inputs"] = new JArray(comp?.Params.Input.Select(p => p.Name) ?? new string[0]),
                ["outputs"] = new JArray(comp?.Params.Output.Select(p => p.Name) ?? new string[0]),
            };
            var src = ScriptSource(o);
            if (src != null) n["script"] = new JObject { ["source"] = src };
            return n;
        }

        /// <summary>
        /// Collects wires from the receiving side, pairing each entry in an input port's Sources
        /// with that port. Floating parameters count as inputs here, so wires into them are
        /// included.
        /// </summary>
        private static IEnumerable<(IGH_Param src, IGH_Param tgt)> Wires(GH_Document doc) =>
            doc.Objects.SelectMany(o => Ports(o, true)).SelectMany(t => t.Sources.Select(s => (s, t)));

        /// <summary>
        /// Rescans the whole document on every call. It returns true if any wire joins the two
        /// top-level objects, whichever ports it uses.
        /// </summary>
        private static bool EdgeLive(GH_Document doc, string key) => Wires(doc).Any(w => EdgeKey(w.src, w.tgt) == key);

        /// <summary>Legge il canvas e registra la baseline del co-edit guard.</summary>
        private static JObject Graph(GH_Document doc)
        {
            var nodes = new JArray();
            foreach (var o in doc.Objects)
            {
                var n = Node(o);
                nodes.Add(n);
                // Every object read becomes its new props baseline and overwrites the earlier one.
                // Hand edits made before this call are therefore no longer seen as conflicts.
                CoEditGuard.SetPropsBase(o.InstanceGuid.ToString(), n);
            }
            var wires = new JArray();
            foreach (var (src, tgt) in Wires(doc))
            {
                wires.Add(new JObject { ["from"] = Address(src), ["to"] = Address(tgt) });
                // Marks each live edge key as present in the baseline; Save then runs once after
                // all entries are recorded.
                CoEditGuard.EdgeApplied(EdgeKey(src, tgt), true);
            }
            CoEditGuard.Save();
            return new JObject { ["success"] = true, ["nodes"] = nodes, ["wires"] = wires };
        }

        // ---------------- modifica ----------------

        private static IGH_DocumentObject Find(GH_Document doc, string guid) =>
            Guid.TryParse(guid, out var g) ? doc.Objects.FirstOrDefault(o => o.InstanceGuid == g) : null;

        // "G:Param" oppure "G" per un param flottante.
        private static IGH_Param FindPort(GH_Document doc, string address, bool input)
        {
            // Splits at most once, so only the first ':' separates the guid from the port name. A
            // null address becomes empty, and Find then fails Guid.TryParse and returns null.
            var parts = (address ?? "").Split(new[] { ':' }, 2);
            var o = Find(doc, parts[0]);
            if (o == null) return null;
            // A bare guid resolves only when the object is itself a parameter; a component
            // addressed without a port gives null.
            if (parts.Length == 1) return o as IGH_Param;
            // Matches either the full name or the nickname, and the first match on the requested
            // side wins.
            return Ports(o, input).FirstOrDefault(p => p.Name == parts[1] || p.NickName == parts[1]);
        }

        // Per nome, Name@Category o guid del proxy.
        private static IGH_ObjectProxy FindProxy(string spec, out string error)
        {
            error = null;
            // Obsolete proxies and proxies without a description are never candidates.
            var proxies = Instances.ComponentServer.ObjectProxies.Where(p => p?.Desc != null && !p.Obsolete).ToList();
            List<IGH_ObjectProxy> hits;
            // A guid spec matches the component type guid of a proxy, not the instance guid of an
            // object on the canvas.
            if (Guid.TryParse(spec, out var g)) hits = proxies.Where(p => p.Guid == g).ToList();
            else
            {
                // Both comparisons ignore case, and any text after a second '@' is ignored.
                // Example: 'addition@maths' matches a proxy named Addition in category Maths.
                var parts = (spec ?? "").Split('@');
                hits = proxies.Where(p => string.Equals(p.Desc.Name, parts[0], StringComparison.OrdinalIgnoreCase)
                    && (parts.Length < 2 || string.Equals(p.Desc.Category, parts[1], StringComparison.OrdinalIgnoreCase))).ToList();
            }
            // Exactly one hit is required. Zero or several hits give null with error set, and the
            // ambiguous message lists each Name@Category so the caller can retry with one of them.
            if (hits.Count == 1) return hits[0];
            error = hits.Count == 0
                ? "unknown component '" + spec + "'"
                : "ambiguous component '" + spec + "': use Name@Category (" +
                  string.Join(", ", hits.Select(p => p.Desc.Name + "@" + p.Desc.Category)) + ")";
            return null;
        }

        /// <summary>
        /// An ack counts only when its value equals the expected one exactly: the live sha for
        /// props and sources, or the literal 'ok' for wires. A missing key reads as null.
        /// </summary>
        private static bool Acked(JObject ack, string key, string value) => (string)ack[key] == value;

        /// <summary>
        /// Controlla TUTTE le op prima di toccare il canvas; poi le applica in un solo UndoScope
        /// (un ^Z ripristina l'intera chiamata) e aggiorna le baseline di cio' che e' cambiato.
        /// </summary>
        private static JObject Apply(GH_Document doc, JObject req)
        {
            // The request must carry a non-empty ops array, otherwise it fails before any lookup.
            if (!(req["ops"] is JArray ops) || ops.Count == 0) return Fail("apply: ops missing");
            var ack = req["coedit_ack"] as JObject ?? new JObject();
            // Setting force, or having a disabled guard, skips every conflict check, but
            // validation of the ops still runs.
            bool guard = !((bool?)req["force"] ?? false) && !CoEditGuard.Disabled;
            bool dryRun = (bool?)req["dry_run"] ?? false;
            var conflicts = new JArray();
            // Each op becomes a deferred closure, and nothing touches the canvas until the loop
            // has checked every op. A failure in a late op therefore returns with no change, even
            // when earlier ops were valid.
            var steps = new List<Func<UndoScope, JObject>>();

            foreach (var token in ops)
            {
                // A non-object entry gives a null kind and ends in default. The guid is looked up
                // for every kind, so add and wire ops simply get a null obj.
                var op = token as JObject;
                string kind = (string)op?["op"];
                string guid = (string)op?["guid"];
                var obj = Find(doc, guid);
                switch (kind)
                {
                    case "add":
                    {
                        var proxy = FindProxy((string)op["component"], out var error);
                        if (proxy == null) return Fail(error);
                        string nick = (string)op["nick"];
                        steps.Add(scope =>
                        {
                            // The instance is created only when the step runs, so a dry run or a
                            // failed check never creates it.
                            var o = proxy.CreateInstance();
                            if (nick != null) o.NickName = nick;
                            doc.AddObject(o);
                            scope.Add(new GH_AddObjectAction(o));
                            // A new object gets a baseline at once, so later nick or source edits
                            // on it are compared against what was created.
                            CoEditGuard.SetPropsBase(o.InstanceGuid.ToString(), Node(o));
                            return new JObject { ["op"] = "add", ["guid"] = o.InstanceGuid.ToString(), ["name"] = o.Name };
                        });
                        break;
                    }
                    case "source":
                    {
                        if (obj == null) return Fail("source: no object " + guid);
                        var live = ScriptSource(obj);
                        if (live == null) return Fail("source: " + guid + " is not a script component");
                        // Only checks that the token is a JSON value; the cast below takes its
                        // string form.
                        if (!(op["source"] is JValue)) return Fail("source: 'source' missing");
                        string text = (string)op["source"];
                        // Line endings are normalized before comparing, so a body that differs
                        // only in CRLF versus LF is not a conflict. The sha is taken over the
                        // normalized text: the tests' live 'base\r\nuser\r\n' hashes as
                        // 'base\nuser\n'.
                        string liveNorm = live.Replace("\r\n", "\n");
                        bool hasBase = CoEditGuard.TryGetSourceBase(guid, out var baseText);
                        string sha = CoEditGuard.Sha(liveNorm);
                        // A conflict arises when the guard is on, the source baseline is missing
                        // or differs from the live body, and the caller has not acked this guid
                        // with that sha. A missing baseline alone is therefore enough for a
                        // conflict.
                        if (guard && (!hasBase || baseText.Replace("\r\n", "\n") != liveNorm) && !Acked(ack, guid, sha))
                            conflicts.Add(CoEditGuard.SourceConflict(obj.NickName, guid, hasBase ? baseText : null, live, sha));
                        steps.Add(scope =>
                        {
                            // The object's state is recorded before the write, so undo restores
                            // the previous nickname and body.
                            scope.Add(new GH_ObjectStateAction(obj));
                            obj.GetType().GetProperty("ScriptSource").SetValue(obj, text);
                            // The applied body becomes the new baseline, so the next edit of this
                            // object passes the guard.
                            CoEditGuard.SetPropsBase(guid, Node(obj));
                            return new JObject { ["op"] = "source", ["guid"] = guid };
                        });
                        break;
                    }
                    case "nick":
                    {
                        if (obj == null) return Fail("nick: no object " + guid);
                        string value = (string)op["value"];
                        // Unlike source, a missing props baseline raises no nick conflict.
                        string baseNick = (string)CoEditGuard.GetPropsBase(guid)?["nick"];
                        string sha = CoEditGuard.Sha(obj.NickName);
                        // The ack key is the guid plus ':nick', which keeps a nick ack and a
                        // source ack for the same object apart.
                        if (guard && baseNick != null && baseNick != obj.NickName && !Acked(ack, guid + ":nick", sha))
                            conflicts.Add(CoEditGuard.PropConflict(obj.NickName, guid, sha, "nick", obj.NickName, value, guid + ":nick"));
                        steps.Add(scope =>
                        {
                            scope.Add(new GH_ObjectStateAction(obj));
                            obj.NickName = value;
                            CoEditGuard.SetPropsBase(guid, Node(obj));
                            return new JObject { ["op"] = "nick", ["guid"] = guid };
                        });
                        break;
                    }
                    case "connect":
                    case "disconnect":
                    {
                        // 'from' is looked up among output ports and 'to' among input ports. A
                        // floating parameter resolves on either side.
                        var src = FindPort(doc, (string)op["from"], false);
                        var tgt = FindPort(doc, (string)op["to"], true);
                        if (src == null || tgt == null) return Fail(kind + ": no port " + (src == null ? op["from"] : op["to"]));
                        bool connect = kind == "connect";
                        // Compares the exact source port held in Sources. A connect that already
                        // exists, or a disconnect of a missing wire, fails the whole request.
                        if (tgt.Sources.Contains(src) == connect)
                            return Fail(kind + ": " + op["from"] + " -> " + op["to"] + (connect ? " is already connected" : " is not connected"));
                        // Because the key covers only the two objects, any other live wire between
                        // the same pair makes EdgeLive true and no conflict is raised. Disconnects
                        // are never checked by the guard.
                        string key = EdgeKey(src, tgt);
                        // Arco nella baseline ma non piu' vivo: l'ha tolto l'utente.
                        if (guard && connect && CoEditGuard.EdgeInBase(key) && !EdgeLive(doc, key) && !Acked(ack, key, "ok"))
                            conflicts.Add(CoEditGuard.WireConflict(op["from"] + " -> " + op["to"], key));
                        steps.Add(scope =>
                        {
                            // The target's whole source list is recorded before the change, and
                            // undo restores that list.
                            scope.Add(new GH_WireAction(tgt));
                            if (connect) tgt.Sources.Add(src); else tgt.Sources.Remove(src);
                            // The baseline entry follows what is live after the change. A
                            // disconnect that leaves another wire between the same pair keeps the
                            // edge marked as present.
                            CoEditGuard.EdgeApplied(key, EdgeLive(doc, key));
                            return new JObject { ["op"] = kind, ["from"] = Address(src), ["to"] = Address(tgt) };
                        });
                        break;
                    }
                    default:
                        return Fail("unknown op '" + kind + "' (add, source, nick, connect, disconnect)");
                }
            }

            // Any conflict ends the call before a single step runs. Conflicts from all ops are
            // returned together, so one ack round can cover them all.
            if (conflicts.Count > 0) return CoEditGuard.ConflictResponse(conflicts, dryRun);
            // A dry run that found no conflict reports success, yet applies nothing and adds no
            // undo record.
            if (dryRun) return new JObject { ["success"] = true, ["dry_run"] = true, ["note"] = "nessuna mutazione applicata." };
            var results = new JArray();
            // Steps run in request order, so each result sits at the same index as its op; the
            // name defaults when the request has none.
            using (var scope = new UndoScope(doc, (string)req["name"] ?? "Robohopper apply", true))
                foreach (var step in steps) results.Add(step(scope));
            CoEditGuard.Save();
            return new JObject { ["success"] = true, ["results"] = results };
        }

        /// <summary>Apre o chiude il bracket "^Z unico" attraverso piu' chiamate apply.</summary>
        private static JObject Bracket(GH_Document doc, JObject req)
        {
            // A missing open counts as false, so any bracket request without open:true closes the
            // bracket.
            if ((bool?)req["open"] ?? false)
            {
                // Un bracket ancora aperto viene chiuso prima: le sue azioni restano annullabili.
                UndoBracket.CloseAndPush();
                string name = (string)req["name"] ?? "Robohopper";
                // A fresh record and zeroed counters replace the previous state, and Doc keeps the
                // document the bracket was opened on.
                UndoBracket.Open = new GH_UndoRecord(name);
                UndoBracket.Doc = doc;
                UndoBracket.Name = name;
                UndoBracket.Actions = 0;
                UndoBracket.OpenedAt = DateTime.Now;
                return new JObject { ["success"] = true, ["open"] = true, ["name"] = name };
            }
            // The tests show that pushed holds the bracket name when something was recorded and
            // null for an empty bracket.
            return new JObject { ["success"] = true, ["open"] = false, ["pushed"] = UndoBracket.CloseAndPush() };
        }
    }
}
