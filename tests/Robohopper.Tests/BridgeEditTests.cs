/*
 * Drives the bridge through JSON requests, checking both the replies and the document afterwards.
 * It covers apply batches, co-edit conflicts and acks, dry runs and force, the undo bracket,
 * handling of the guard's sidecar file, and the unified diff helper. The helpers build request
 * objects and read undo and object counts through Ui.Run. Most tests call Graph first to set the
 * baseline, change the canvas, and then inspect the result. Tests that change the component server
 * or the sidecar undo those changes in finally blocks, so later tests start from the default
 * state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GH_CSharpBridge;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Robohopper.Tests
{
    // Jobs 17-19: apply through the co-edit guard, one undo per call, the undo bracket.
    public class BridgeEditTests
    {
        static JObject Graph() => Gh.Post("{\"cmd\":\"graph\"}");

        /// <summary>
        /// extra is merged on top of the base request, which is how coedit_ack, dry_run or force
        /// reach the top level of the apply. Every call uses the undo name 'test'.
        /// </summary>
        static JObject Apply(JObject extra, params JObject[] ops)
        {
            var req = new JObject { ["cmd"] = "apply", ["name"] = "test", ["ops"] = new JArray(ops) };
            if (extra != null) req.Merge(extra);
            return Gh.Post(req.ToString());
        }

        /// <summary>
        /// The meaning of a and b depends on op. For add they are the component spec and the nick;
        /// for source and nick they are the guid and the new value; for anything else they are the
        /// from and to addresses.
        /// </summary>
        static JObject Op(string op, object a = null, object b = null, object c = null)
        {
            switch (op)
            {
                case "add": return new JObject { ["op"] = op, ["component"] = (string)a, ["nick"] = (string)b };
                case "source": return new JObject { ["op"] = op, ["guid"] = a.ToString(), ["source"] = (string)b };
                case "nick": return new JObject { ["op"] = op, ["guid"] = a.ToString(), ["value"] = (string)b };
                default: return new JObject { ["op"] = op, ["from"] = a.ToString(), ["to"] = b.ToString() };
            }
        }

        static int Undos => Ui.Run(() => Gh.Doc.UndoServer.UndoCount);
        static int Objects => Ui.Run(() => Gh.Doc.Objects.Count);
        static void Undo() => Ui.Run(() => Gh.Doc.UndoServer.Undo());

        [Fact]
        public void Apply_AddConnectSource_IsOneUndo()
        {
            // Three ops in one call must add exactly one undo record, and a single Undo must
            // revert all three: the object is removed, the wire is gone, and the script body is
            // back to empty.
            var n = Gh.Add<Param_Number>();
            var add = Gh.Add<GH_AdditionComponent>();
            var script = Gh.Add<GH_ScriptComponent>();
            Graph();
            int objects = Objects, undos = Undos;

            var r = Apply(null, Op("add", "Addition@Maths", "sum"), Op("connect", n.InstanceGuid, add.InstanceGuid + ":A"),
                          Op("source", script.InstanceGuid, "a = x;"));

            Assert.True((bool)r["success"], r.ToString());
            // The added object is found through results[0], because results follow op order.
            var added = Ui.Run(() => Gh.Doc.Objects.Single(o => o.InstanceGuid.ToString() == (string)r["results"][0]["guid"]));
            Assert.Equal("sum", added.NickName);
            Assert.Equal(objects + 1, Objects);
            Assert.Contains(n, add.Params.Input[0].Sources);
            Assert.Equal("a = x;", script.ScriptSource);
            Assert.Equal(undos + 1, Undos);

            Undo();
            Assert.Equal(objects, Objects);
            Assert.Empty(add.Params.Input[0].Sources);
            Assert.Equal("", script.ScriptSource);
        }

        [Fact]
        public void Apply_ABadOpChangesNothing()
        {
            // Each call below pairs a valid nick op with a bad one. The nick staying 'before'
            // shows that every op is checked before any step runs.
            var add = Gh.Add<GH_AdditionComponent>("before");
            try
            {
                // A second Addition proxy makes the bare name 'Addition' ambiguous. The finally
                // block removes the last proxy, which is this one.
                Ui.Run(() => Instances.ComponentServer.ObjectProxies.Add(new GH_ObjectProxy { Desc = new GH_AdditionComponent(), Guid = Guid.NewGuid(), Type = typeof(GH_AdditionComponent) }));
                int objects = Objects;
                var r = Apply(null, Op("nick", add.InstanceGuid, "after"), Op("add", "Addition"));
                Assert.False((bool)r["success"]);
                Assert.Contains("Name@Category", (string)r["error"]);
                // There is no port named 'Nope', so FindPort returns null and the call fails.
                r = Apply(null, Op("nick", add.InstanceGuid, "after"), Op("connect", add.InstanceGuid + ":Result", add.InstanceGuid + ":Nope"));
                Assert.False((bool)r["success"]);
                r = Apply(null, Op("nick", add.InstanceGuid, "after"), Op("add", "No Such Thing"));
                Assert.Contains("unknown component", (string)r["error"]);
                Assert.Equal("before", add.NickName);
                Assert.Equal(objects, Objects);
            }
            finally { Ui.Run(() => Instances.ComponentServer.ObjectProxies.RemoveAt(Instances.ComponentServer.ObjectProxies.Count - 1)); }
        }

        [Fact]
        public void Guard_ManualEditsConflictUntilAcked()
        {
            var n = Gh.Add<Param_Number>();
            var add = Gh.Add<GH_AdditionComponent>("agent");
            var script = Gh.Add<GH_ScriptComponent>();
            // This state is what Graph records as the baseline.
            Ui.Run(() => { script.ScriptSource = "base\n"; add.Params.Input[0].Sources.Add(n); });
            Graph();
            // The user edits by hand.
            Ui.Run(() => { add.NickName = "mine"; script.ScriptSource = "base\r\nuser\r\n"; add.Params.Input[0].Sources.Clear(); });
            var ops = new[] { Op("nick", add.InstanceGuid, "agent2"), Op("source", script.InstanceGuid, "agent\n"), Op("connect", n.InstanceGuid, add.InstanceGuid + ":A") };

            var r = Apply(null, ops);

            Assert.False((bool)r["success"]);
            Assert.Equal("coedit", (string)r["phase"]);
            var conflicts = r["conflicts"].Cast<JObject>().ToList();
            // Conflict kinds come back in op order.
            Assert.Equal(new[] { "prop", "csharp", "wire" }, conflicts.Select(c => (string)c["kind"]));
            Assert.Equal(add.InstanceGuid + ":nick", (string)conflicts[0]["ack_key"]);
            // The live sha is taken over the LF-normalized body.
            Assert.Equal(CoEditGuard.Sha("base\nuser\n"), (string)conflicts[1]["live_sha"]);
            // The wire's ack key is the edge key built from the two object guids.
            Assert.Equal(n.InstanceGuid + "|" + add.InstanceGuid, (string)conflicts[2]["ack_key"]);
            Assert.Equal("mine", add.NickName);
            Assert.Empty(add.Params.Input[0].Sources);

            // A partial ack still answers the rest.
            var ack = new JObject { [(string)conflicts[0]["ack_key"]] = conflicts[0]["live_sha"] };
            // Acking only the nick leaves the source and wire conflicts.
            Assert.Equal(2, Apply(new JObject { ["coedit_ack"] = ack }, ops)["conflicts"].Count());
            // Wire acks take the literal 'ok'; the other kinds take their live_sha.
            foreach (var c in conflicts.Skip(1)) ack[(string)c["ack_key"]] = (string)c["kind"] == "wire" ? "ok" : c["live_sha"];

            r = Apply(new JObject { ["coedit_ack"] = ack }, ops);

            Assert.True((bool)r["success"], r.ToString());
            Assert.Equal("agent2", add.NickName);
            Assert.Equal("agent\n", script.ScriptSource);
            Assert.Contains(n, add.Params.Input[0].Sources);
            // The applied values are the new baseline: the next edit passes.
            Assert.True((bool)Apply(null, Op("source", script.InstanceGuid, "agent 2\n"))["success"]);
        }

        [Fact]
        public void Guard_DryRunChangesNothingAndForceOverrides()
        {
            var script = Gh.Add<GH_ScriptComponent>();
            var fresh = Gh.Add<GH_ScriptComponent>();
            Graph();
            Ui.Run(() => script.ScriptSource = "user");
            int undos = Undos;

            // script was edited after Graph, so the dry run reports the conflict with success
            // false and dry_run true.
            var r = Apply(new JObject { ["dry_run"] = true }, Op("source", script.InstanceGuid, "x"));
            Assert.False((bool)r["success"]);
            Assert.True((bool)r["dry_run"]);
            // fresh still matches its baseline, so the dry run succeeds, yet the body stays empty
            // and no undo record is added.
            r = Apply(new JObject { ["dry_run"] = true }, Op("source", fresh.InstanceGuid, "x"));
            Assert.True((bool)r["success"]);
            Assert.Equal("", fresh.ScriptSource);
            Assert.Equal(undos, Undos);

            // force skips the guard, so the same conflicting edit goes through.
            r = Apply(new JObject { ["force"] = true }, Op("source", script.InstanceGuid, "x"));
            Assert.True((bool)r["success"]);
            Assert.Equal("x", script.ScriptSource);
        }

        [Fact]
        public void Bracket_TwoCallsUndoInOneStep()
        {
            int objects = Objects, undos = Undos;
            Assert.True((bool)Gh.Post("{\"cmd\":\"bracket\",\"open\":true,\"name\":\"orchestration\"}")["success"]);
            // While the bracket is open, two applies add no undo record.
            Assert.True((bool)Apply(null, Op("add", "Number"))["success"]);
            Assert.True((bool)Apply(null, Op("add", "C# Script"))["success"]);
            Assert.Equal(undos, Undos);

            // Closing returns the bracket's name and pushes exactly one record, and one Undo then
            // removes both added objects.
            Assert.Equal("orchestration", (string)Gh.Post("{\"cmd\":\"bracket\",\"open\":false}")["pushed"]);
            Assert.Equal(undos + 1, Undos);
            Undo();
            Assert.Equal(objects, Objects);
            // Closing an empty bracket pushes nothing.
            Gh.Post("{\"cmd\":\"bracket\",\"open\":true,\"name\":\"empty\"}");
            Assert.Null((string)Gh.Post("{\"cmd\":\"bracket\",\"open\":false}")["pushed"]);
            Assert.Equal(undos, Undos);
        }

        // Reloads the guard from the given sidecar, as a new process would.
        static void ReloadGuard(string sidecar)
        {
            var path = Gh.AppData("Robohopper", "catalog", "coedit-base.json");
            // A null sidecar deletes the file; otherwise the given text is written to it.
            if (sidecar == null) File.Delete(path); else Repo.Write(path, sidecar);
            // These names must match CoEditGuard's private static fields. After a rename GetField
            // returns null and SetValue throws.
            foreach (var f in new[] { "_byGuid", "_edgeBase" })
                typeof(CoEditGuard).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(CoEditGuard).GetField("_disabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        [Fact]
        public void Sidecar_CorruptFileDisablesTheGuardAndIsKept()
        {
            var script = Gh.Add<GH_ScriptComponent>();
            try
            {
                ReloadGuard("{corrupt");
                // No baseline would be a conflict; a disabled guard lets the edit through.
                Assert.True((bool)Apply(null, Op("source", script.InstanceGuid, "x"))["success"]);
                // Graph saves the guard, yet the corrupt file must keep its content.
                Graph();
                Assert.Equal("{corrupt", File.ReadAllText(Gh.AppData("Robohopper", "catalog", "coedit-base.json")));
            }
            finally { ReloadGuard(null); }
        }

        [Fact]
        public void Sidecar_EdgeKeysKeepTwoSegmentsAndReduceFour()
        {
            try
            {
                // Four-segment keys reduce to their first and third segments, so 'c|out|d|in'
                // becomes 'c|d'. Keys with three segments or one are dropped.
                ReloadGuard("{\"nodes\":{},\"edges\":[\"a|b\",\"c|out|d|in\",\"e|x|f\",\"g\"]}");
                Assert.True(CoEditGuard.EdgeInBase("a|b"));
                Assert.True(CoEditGuard.EdgeInBase("c|d"));
                Assert.False(CoEditGuard.EdgeInBase("c|out|d|in"));
                Assert.False(CoEditGuard.EdgeInBase("e|x|f"));
                Assert.False(CoEditGuard.EdgeInBase("g"));
            }
            finally { ReloadGuard(null); }
        }

        [Fact]
        public void UnifiedDiff_HunksWithTwoLinesOfContext()
        {
            var a = "a\nb\nc\nd\ne\nf\ng\nh\ni\nj";
            Assert.Equal("@@ -1,4 +1,4 @@\n a\n-b\n+B\n c\n d\n@@ -8,3 +8,3 @@\n h\n i\n-j\n+J",
                         CoEditGuard.UnifiedDiff(a, a.Replace("b", "B").Replace("j", "J")));
            // Bodies that differ only in line endings produce an empty diff.
            Assert.Equal("", CoEditGuard.UnifiedDiff("x\r\ny", "x\ny"));
        }
    }
}
