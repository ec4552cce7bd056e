/*
 * Launches the host three times over one folder holding two PROP and two INTERNAL nodes. The first
 * launch misses all four and saves InternalCache.cfg, the second loads that file and hits all
 * four, and editing one prop turns only that prop into a miss.
 */
using System.IO;
using Xunit;

namespace LoadFix.Tests
{
    public class InternalCacheTests
    {
        [Fact]
        public void HashesSavedAtOneLaunchAreHitsAtTheNextUntilAPropChanges()
        {
            string root = Game.NewFolder();
            string props = Game.Write(root, "GameData/Squad/Props/props.cfg",
                "PROP\n{\n\tname = ButtonSquare\n}\nPROP\n{\n\tname = AltimeterDial\n}\n");
            // The PROP inside mk1Cockpit is a child node, not a top-level one, so StartLoad still
            // sees only two props.
            Game.Write(root, "GameData/Squad/Spaces/spaces.cfg",
                "INTERNAL\n{\n\tname = mk1Cockpit\n\tPROP\n\t{\n\t\tname = ButtonSquare\n\t}\n}\nINTERNAL\n{\n\tname = landerCabin\n}\n");

            string first = Game.Launch(root);
            Assert.Matches(@"InternalProp — 2 props in \d+ms \(hits: 0, misses: 2\)", first);
            Assert.Matches(@"InternalSpace — 2 spaces in \d+ms \(hits: 0, misses: 2\)", first);
            Assert.Contains("Internal cache saved: 2 props, 2 spaces.", first);
            ConfigNode saved = ConfigNode.Load(Path.Combine(root, "GameData", "LoadFix", "PluginData", "InternalCache.cfg"));
            Assert.Equal(2, saved.GetNodes("PROP").Length);
            Assert.Equal("mk1Cockpit", saved.GetNodes("SPACE")[0].GetValue("name"));

            string second = Game.Launch(root);
            Assert.Contains("Internal cache loaded: 2 props, 2 spaces.", second);
            Assert.Matches(@"InternalProp — 2 props in \d+ms \(hits: 2, misses: 0\)", second);
            Assert.Matches(@"InternalSpace — 2 spaces in \d+ms \(hits: 2, misses: 0\)", second);

            // Adding scale changes ButtonSquare's content, so its saved hash no longer matches: 1
            // hit, 1 miss.
            File.WriteAllText(props, "PROP\n{\n\tname = ButtonSquare\n\tscale = 2\n}\nPROP\n{\n\tname = AltimeterDial\n}\n");
            Assert.Matches(@"InternalProp — 2 props in \d+ms \(hits: 1, misses: 1\)", Game.Launch(root));
        }
    }
}
