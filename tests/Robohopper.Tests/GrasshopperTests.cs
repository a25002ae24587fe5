/*
 * Drives the Robohopper library inside an in-process Grasshopper opened through Gh, then checks
 * what it leaves behind. That means catalog files under the application data folder, the census
 * and skill folders under MachineCatalogService.CtxRoot, the bridge's JSON answers, and the
 * rebuild and bridge logs. Every test first touches Gh.Doc, directly or through WaitForCatalog or
 * Gh.Add, which opens the canvas once per process. So all tests share one document, one bridge and
 * one set of catalog files. Calls into Grasshopper go through Ui.Run so they execute on the UI
 * thread, and background work is observed by polling files with Repo.WaitFor.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using GH_CSharpBridge;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json.Linq;
using Rhino;
using Xunit;

namespace Robohopper.Tests
{
    // Jobs 12-16: the Robohopper library in the Grasshopper stand-in, started by its canvas.
    public class GrasshopperTests
    {
        /// <summary>
        /// Catalog files live in the roaming application data folder under Robohopper/catalog, e.g.
        /// Catalog("signature.txt").
        /// </summary>
        static string Catalog(string file) => Gh.AppData("Robohopper", "catalog", file);
        /// <summary>
        /// Read anew on every access, so each poll sees the log as it stands at that moment; the
        /// waits in Refresh depend on this.
        /// </summary>
        static string RebuildLog => File.ReadAllText(Gh.AppData("Robohopper", "rebuild-debug.log"));
        /// <summary>
        /// Counts literal, non-overlapping occurrences; Regex.Escape keeps characters in the
        /// searched text from acting as a pattern.
        /// </summary>
        static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;

        /// <summary>
        /// Opens the canvas if needed, then blocks until both the catalog signature and the machine
        /// census exist. The tests take that as the sign that start-up rebuild and publish are
        /// done, and fail after Repo.WaitFor's 20-second default.
        /// </summary>
        static void WaitForCatalog()
        {
            // Reading Gh.Doc loads the plug-in and libraries and opens the canvas on first use;
            // the value itself is not needed.
            var unused = Gh.Doc;
            Assert.True(Repo.WaitFor(() => File.Exists(Catalog("signature.txt")) && File.Exists(Path.Combine(MachineCatalogService.CtxRoot, "gh-census.json"))));
        }

        // Runs EnsureFresh and waits for its timer; true when the catalog was rebuilt.
        static bool Refresh()
        {
            // Ticks are counted before scheduling, so the wait below only accepts a tick written
            // after this call, not an earlier one.
            int before = Count(RebuildLog, "timer tick");
            Ui.Run(() => CatalogService.EnsureFresh());
            // Needs both a new tick and a log ending on one of the two outcome lines; the whole
            // log is the failure message, so a timeout shows what was written.
            Assert.True(Repo.WaitFor(() => Count(RebuildLog, "timer tick") > before && (RebuildLog.EndsWith("fresh: skip\n") || RebuildLog.EndsWith("rebuild done\n"))), RebuildLog);
            return RebuildLog.EndsWith("rebuild done\n");
        }

        [Fact]
        public void FirstCanvas_StartsTheBridgeAndTheCatalogsOnce()
        {
            // Waiting for the catalog makes sure the first canvas has finished its start-up before
            // anything is counted.
            WaitForCatalog();
            Assert.True((bool)Gh.Post("{\"cmd\":\"graph\"}")["success"]);
            // EnsureFresh entries after the first canvas; reopening must not add to this number.
            int scheduled = Count(RebuildLog, "EnsureFresh");

            // A second canvas starts nothing again.
            Ui.Run(() => { Instances.ActiveCanvas.FindForm().Close(); RhinoApp.RunScript("Grasshopper", false); });
            // A fixed pause, because the check is that nothing new appears and there is no event
            // to wait for.
            Thread.Sleep(2500);
            Assert.Equal(scheduled, Count(RebuildLog, "EnsureFresh"));
            // Exactly one listening line in the bridge log shows the HTTP bridge started once
            // across both canvases.
            Assert.Equal(1, Count(File.ReadAllText(Gh.AppData("Robohopper", "bridge.log")), "bridge in ascolto"));
        }

        [Fact]
        public void ComponentCatalog_IsWrittenAndRebuiltOnlyWhenStale()
        {
            WaitForCatalog();
            // Names are written as "Category > Subcategory > Name", one per line.
            Assert.Contains("Maths > Operators > Addition\n", File.ReadAllText(Catalog("component-names.txt")));
            // Port rows are tab-separated: name, component GUID, Category>Subcategory,
            // comma-joined input names, output names, then a 0 or 1 field; the Number row below
            // has an empty inputs field and 1.
            Assert.Contains("Addition\t00000000-6a5e-4c4f-9e00-000000000020\tMaths>Operators\tA,B\tResult\t0\t", File.ReadAllText(Catalog("component-ports.tsv")));
            Assert.Contains("Number\t00000000-6a5e-4c4f-9e00-000000000010\tParams>Primitive\t\tNum\t1\t", File.ReadAllText(Catalog("component-ports.tsv")));

            // Right after the first build nothing is stale, so EnsureFresh logs a skip and Refresh
            // returns false.
            Assert.False(Refresh());
            // Deleting one catalog file makes the catalog stale: the next refresh rebuilds and
            // writes the file back.
            File.Delete(Catalog("component-ports.tsv"));
            Assert.True(Refresh());
            Assert.True(File.Exists(Catalog("component-ports.tsv")));
        }

        [Fact]
        public void MachineCatalog_PublishesCensusTsvAndPluginSkills()
        {
            WaitForCatalog();
            string ctx = MachineCatalogService.CtxRoot;
            // The census JSON opens with a fingerprint of exactly twelve lowercase hex characters.
            Assert.Matches("^\\{\"fingerprint\":\"[0-9a-f]{12}\"", File.ReadAllText(Path.Combine(ctx, "gh-census.json")));
            var tsv = File.ReadAllText(Path.Combine(ctx, "skills", "robohopper-catalog", "machine-catalog.tsv"));
            // Rows are tab-separated category, subcategory, name, GUID and description,
            // newline-terminated; TestToolComponent in Support supplies this row.
            Assert.Contains("Test\tTools\tTool\t7e57e57e-0000-4000-8000-000000000002\tA test tool\n", tsv);
            Assert.Contains("Maths\tOperators\tAddition\t", tsv);
            // The Test Tools library gets its own skill folder, robohopper-test-tools, whose
            // SKILL.md holds a Markdown table row per component.
            var skill = File.ReadAllText(Path.Combine(ctx, "skills", "robohopper-test-tools", "SKILL.md"));
            Assert.Contains("| Tool | Tools | `7e57e57e-0000-4000-8000-000000000002` | A test tool |", skill);
            // The core library gets no per-plugin skill.
            Assert.False(Directory.Exists(Path.Combine(ctx, "skills", "robohopper-grasshopper")));
        }

        [Fact]
        public void MachineCatalog_RemovesOnlyItsOwnStalePluginSkills()
        {
            WaitForCatalog();
            string skills = Path.Combine(MachineCatalogService.CtxRoot, "skills");
            // Three folders are seeded: a robohopper payload with a version, a hand-written
            // SKILL.md with no payload, and a robohopper payload with no version.
            Repo.Write(Path.Combine(skills, "robohopper-gone", "payload.json"), "{\"app\":\"robohopper\",\"version\":\"x\"}");
            Repo.Write(Path.Combine(skills, "robohopper-mine", "SKILL.md"), "by hand");
            Repo.Write(Path.Combine(skills, "robohopper-edit", "payload.json"), "{\"app\":\"robohopper\"}");

            Ui.Run(() => MachineCatalogService.Publish(MachineCatalogService.HarvestRows()));

            // Only the folder with a versioned robohopper payload is removed; the hand-written one
            // and the unversioned one survive.
            Assert.False(Directory.Exists(Path.Combine(skills, "robohopper-gone")));
            Assert.True(Directory.Exists(Path.Combine(skills, "robohopper-mine")));
            Assert.True(Directory.Exists(Path.Combine(skills, "robohopper-edit")));
            // Publishing still writes the skill for the library that is actually loaded.
            Assert.True(Directory.Exists(Path.Combine(skills, "robohopper-test-tools")));
        }

        [Fact]
        public void MachineCatalog_ReadsAUserObjectsFamilyFromItsPath()
        {
            var unused = Gh.Doc;
            // One location under Grasshopper/UserObjects, one under a packages version folder, and
            // one matching neither.
            var proxies = new[] { "/u/Grasshopper/UserObjects/Family A/x.ghuser", "/u/packages/8.0/Family B/y.ghuser", "/u/elsewhere/z.ghuser" }
                .Select(loc => new GH_ObjectProxy
                {
                    Desc = new GH_AdditionComponent(), Guid = Guid.NewGuid(), LibraryGuid = Guid.NewGuid(),
                    Kind = GH_ObjectType.UserObject, Location = loc,
                }).ToList();
            // The finally removes the proxies again, so later tests in this process see the usual
            // component server.
            try
            {
                var rows = Ui.Run(() =>
                {
                    // Proxies are added on the UI thread just before harvesting, so the harvested
                    // rows include them.
                    Instances.ComponentServer.ObjectProxies.AddRange(proxies);
                    return MachineCatalogService.HarvestRows();
                });
                // The family is the folder after UserObjects or after the packages version folder;
                // a path matching neither gives "(unknown)". Rows are matched back by GUID, so
                // their order does not matter.
                Assert.Equal(new[] { "Family A", "Family B", "(unknown)" }, proxies.Select(p => rows.Single(r => r.Guid == p.Guid.ToString()).Lib));
            }
            finally { Ui.Run(() => Instances.ComponentServer.ObjectProxies.RemoveAll(p => proxies.Contains(p))); }
        }

        [Fact]
        public void LibraryInfo_IsRegisteredWithGrasshopper()
        {
            var unused = Gh.Doc;
            // Single fails if the library was registered twice or not at all.
            var info = Instances.ComponentServer.Libraries.Single(l => l.Name == "Robohopper");
            Assert.Equal("0.6.0", info.Version);
            // The icon is disposed once its width has been read.
            using (var icon = info.Icon) Assert.Equal(24, icon.Width);
        }

        [Fact]
        public void Graph_AnswersNodesWiresAndRecordsTheBaseline()
        {
            // The new nodes have fresh instance GUIDs, so the lookups below are not confused by
            // nodes other tests left in the shared document.
            var n = Gh.Add<Param_Number>();
            var add = Gh.Add<GH_AdditionComponent>("sum");
            var script = Gh.Add<GH_ScriptComponent>();
            // Script text and the wire from the number to the second input (B) are set on the UI
            // thread.
            Ui.Run(() => { script.ScriptSource = "a = x;"; add.Params.Input[1].Sources.Add(n); });

            var g = Gh.Post("{\"cmd\":\"graph\"}");

            Assert.True((bool)g["success"]);
            var node = g["nodes"].Single(x => (string)x["guid"] == add.InstanceGuid.ToString());
            Assert.Equal("Addition", (string)node["name"]);
            Assert.Equal("sum", (string)node["nick"]);
            Assert.Equal(new[] { "A", "B" }, node["inputs"].Values<string>());
            Assert.Equal(new[] { "Result" }, node["outputs"].Values<string>());
            Assert.Equal("a = x;", (string)g["nodes"].Single(x => (string)x["guid"] == script.InstanceGuid.ToString())["script"]["source"]);
            // A wire's target is the component GUID, a colon, then the input name, so this wire
            // ends at "<add guid>:B".
            Assert.Contains(g["wires"], w => (string)w["from"] == n.InstanceGuid.ToString() && (string)w["to"] == add.InstanceGuid + ":B");

            // Answering graph also writes a coedit baseline: script sources keyed by node GUID,
            // and edges as "source|target" GUID pairs without port names.
            var side = JObject.Parse(File.ReadAllText(Catalog("coedit-base.json")));
            Assert.Equal("a = x;", (string)side["nodes"][script.InstanceGuid.ToString()]["source"]);
            Assert.Contains(n.InstanceGuid + "|" + add.InstanceGuid, side["edges"].Values<string>());
        }
    }
}
