/*
 * Checks LoadFix in the shared game folder: at Instantly it creates PluginData, applies all five
 * patches and prewarms four asset files, and at SpaceCentre it warms the saves.
 */
using System.IO;
using Xunit;

namespace LoadFix.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartupMakesPluginDataAppliesEveryPatchAndPrewarmsTheAssets()
        {
            string log = Game.WaitFor("Asset prewarm complete");
            Assert.True(Directory.Exists(Path.Combine(Game.Root, "GameData", "LoadFix", "PluginData")));
            foreach (string patch in new[] { "CraftFileCachePatch", "PartMatchesSearchPatch", "SearchDebouncePatch", "LoadInternalPropPatch", "LoadInternalSpacePatch" })
                Assert.Matches("Patches applied: .*" + patch, log);
            Assert.DoesNotContain("Patches skipped", log);
            // engine.mu, tank.png (no .dds), cached.dds (not cached.png) and the @thumbs .png
            Assert.Contains("[LoadFix] Prewarming 4 asset files...", log);
            Assert.Contains("[LoadFix] Asset prewarm complete — 4 files loaded into OS cache.", log);
        }

        [Fact]
        public void SpaceCenterPrewarmsTheSaves()
        {
            int mark = Game.Mark;
            // Start runs on the next frame and the warming is thread-pool work, so WaitFor polls
            // the log from the mark.
            AddonLoader.StartAddons(KSPAddon.Startup.SpaceCentre);
            UnityEngine.MonoBehaviour.RunFrame();
            string log = Game.WaitFor("Scene prewarm complete", mark);
            Assert.Contains("[LoadFix] Scene prewarm: warming 2 files...", log);
            Assert.Contains("[LoadFix] Scene prewarm complete — 2 files.", log);
        }
    }
}
