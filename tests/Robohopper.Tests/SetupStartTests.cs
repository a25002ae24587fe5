/*
 * Starts the host as its own process per test, each in a fresh home from Repo.NewHome, with a
 * sandbox folder passed through ROBOHOPPER_SETUP_SANDBOX and only the setup plug-in loaded. All
 * state between runs is on disk: the wizard-suppress marker that picks a headless install and its
 * workspace, onboarded.json, deposited skill payloads, and the setup log read through
 * RhinoProcess.Log. RhinoProcess.Run closes standard input straight away, so each start performs
 * its start-up work and quits before the assertions look at the files.
 */
using System.IO;
using Xunit;

namespace Robohopper.Tests
{
    // Jobs 1-3: the stand-in Rhino host started with the setup plug-in, as a user starts it.
    public class SetupStartTests
    {
        /// <summary>
        /// The built setup plug-in, resolved once from the repository root.
        /// </summary>
        static readonly string Setup = Repo.Build("RobohopperSetup/RobohopperSetup.dll");

        [Fact]
        public void FirstStart_ShowsTheWizardAtTheFirstIdle()
        {
            var home = Repo.NewHome();
            var host = new RhinoProcess(home, Path.Combine(home, "sandbox"), false, Setup);
            // No provider anywhere: the placeholder shows, then keeps the failure text.
            bool failed = Repo.WaitFor(() => host.Log.Contains("cefhost: .rhp non risolto dopo install."));
            host.Exit();
            // On timeout the message carries both the setup log and every captured output line.
            Assert.True(failed, host.Log + string.Join("\n", host.Output));
            Assert.Contains("marker ABSENT -> show wizard (primo idle).", host.Log);
            Assert.Contains("wizard: mostro finestra", host.Log);
        }

        [Fact]
        public void MarkerStart_InstallsHeadlessIntoTheMarkersCwd()
        {
            var home = Repo.NewHome();
            string sb = Path.Combine(home, "sandbox"), cwd = Path.Combine(home, "work space");
            string marker = Path.Combine(sb, "wizard-suppress", "robohopper");
            // The workspace sits quoted on its own line after an empty first line and contains a
            // space; skills must land under that path, unquoted.
            Repo.Write(marker, "\n\"" + cwd + "\"\n");

            var log = RhinoProcess.Run(home, sb, Setup);

            Assert.True(File.Exists(Path.Combine(sb, "Grasshopper-Libraries", "Robohopper.gha")), log);
            Assert.True(File.Exists(Path.Combine(sb, "Grasshopper-Libraries", "Newtonsoft.Json.dll")));
            foreach (var skill in new[] { "robohopper", "robohopper-edit", "robohopper-catalog" })
                Assert.Contains("\"version\":\"0.6.0\"", File.ReadAllText(Path.Combine(cwd, ".claude", "skills", skill, "payload.json")));
            // A headless install records the user as onboarded and consumes the marker file.
            Assert.True(File.Exists(Path.Combine(sb, "Robohopper-local", "onboarded.json")));
            Assert.False(File.Exists(marker));
        }

        [Fact]
        public void HeadlessInstall_KeepsForeignSkillsAndDisablesLegacyGha()
        {
            var home = Repo.NewHome();
            string sb = Path.Combine(home, "sandbox"), cwd = Path.Combine(home, "ws");
            // Here the marker holds the bare path, with no quotes or newlines.
            Repo.Write(Path.Combine(sb, "wizard-suppress", "robohopper"), cwd);
            string foreign = Path.Combine(cwd, ".claude", "skills", "robohopper-edit", "payload.json");
            // A skill folder whose payload names another app must stay byte-for-byte unchanged.
            Repo.Write(foreign, "{\"app\":\"other\"}");
            // A gha in an older Yak package folder is expected to be renamed with a .disabled
            // suffix, not deleted.
            string legacy = Path.Combine(sb, "yak", "robohopper", "0.5.0", "Robohopper.gha");
            Repo.Write(legacy, "old");

            RhinoProcess.Run(home, sb, Setup);

            Assert.Equal("{\"app\":\"other\"}", File.ReadAllText(foreign));
            Assert.True(File.Exists(Path.Combine(cwd, ".claude", "skills", "robohopper", "SKILL.md")));
            Assert.False(File.Exists(legacy));
            Assert.True(File.Exists(legacy + ".disabled"));
            // The Yak package folder exists, so the flag goes there.
            Assert.True(File.Exists(Path.Combine(sb, "yak", "robohopper", "onboarded.json")));
        }

        [Fact]
        public void OnboardedStart_RedepositsAnOtherVersionAndAddsMissingSkills()
        {
            var home = Repo.NewHome();
            string sb = Path.Combine(home, "sandbox"), cwd = Path.Combine(home, "suite");
            // Already onboarded, so no wizard; the deposited payload carries 0.5.0, so the newer
            // one must be written over it.
            Repo.Write(Path.Combine(sb, "Robohopper-local", "onboarded.json"), "{\"onboarded\":true}");
            string deposited = Path.Combine(sb, "Grasshopper-Libraries", "skills", "robohopper", "payload.json");
            Repo.Write(deposited, "{\"app\":\"robohopper\",\"version\":\"0.5.0\"}");
            // With no marker, the workspace comes from the sandbox's cwd/robochat file.
            Repo.Write(Path.Combine(sb, "cwd", "robochat"), cwd);
            string own = Path.Combine(cwd, ".claude", "skills", "robohopper-edit", "SKILL.md");
            // An existing, hand-edited skill is kept; only missing ones are added.
            Repo.Write(own, "edited by hand");

            var log = RhinoProcess.Run(home, sb, Setup);

            Assert.Contains("\"version\":\"0.6.0\"", File.ReadAllText(deposited));
            string gha = Path.Combine(sb, "Grasshopper-Libraries", "Robohopper.gha");
            Assert.True(File.Exists(gha), log);
            Assert.True(File.Exists(Path.Combine(cwd, ".claude", "skills", "robohopper", "SKILL.md")));
            Assert.True(File.Exists(Path.Combine(cwd, ".claude", "skills", "robohopper-catalog", "SKILL.md")));
            Assert.Equal("edited by hand", File.ReadAllText(own));
            Assert.DoesNotContain("show wizard", log);

            // The same version again: nothing is redeposited.
            File.Delete(gha);
            // With the gha deleted and versions now equal, the start logs that it is current and
            // copies nothing, so the gha stays absent.
            log = RhinoProcess.Run(home, sb, Setup);
            Assert.Contains("gia' corrente", log);
            Assert.False(File.Exists(gha));
        }
    }
}
