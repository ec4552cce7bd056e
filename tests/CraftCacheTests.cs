/*
 * Checks that ConfigNode.Load leaves one .bin per craft in LoadFix's CraftCache folder, and that
 * later loads take the .bin only while it is at least as new as the craft, parsing the text again
 * when the craft is newer or the .bin cannot be read. FirstLoad finds that .bin by comparing the
 * folder listing before and after one load, and both tests work in the shared game folder that
 * Game sets up.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LoadFix.Tests
{
    public class CraftCacheTests
    {
        static readonly string CacheDir = Path.Combine(Game.Root, "GameData", "LoadFix", "PluginData", "CraftCache");
        /// <summary>
        /// {0} is the ship name and the doubled braces are literal braces for string.Format; the
        /// trailing // comment checks that a parsed value drops it.
        /// </summary>
        const string Craft = "ship = {0}\nPART\n{{\n\tpart = probeCore_1\n\tMODULE\n\t{{\n\t\tname = ModuleCommand // a comment\n\t}}\n}}\nPART\n{{\n\tpart = fuelTank_2\n}}\n";

        // Loads the craft, and returns the .bin that the first load wrote.
        static string FirstLoad(string craft)
        {
            var before = Directory.Exists(CacheDir) ? Directory.GetFiles(CacheDir) : new string[0];
            ConfigNode ship = ConfigNode.Load(craft);
            Assert.Equal("Alpha", ship.GetValue("ship"));
            Assert.Equal(2, ship.GetNodes("PART").Length);
            Assert.Equal("ModuleCommand", ship.GetNodes("PART")[0].GetNodes("MODULE")[0].GetValue("name"));
            // Exactly one new file must appear, so each test needs a craft name no other test uses
            // (Cached, Corrupt).
            return Assert.Single(Directory.GetFiles(CacheDir).Except(before));
        }

        [Fact]
        public void CraftIsServedFromItsBinWhileTheBinIsAtLeastAsNew()
        {
            string craft = Game.Write(Game.Root, "Ships/VAB/Cached.craft", string.Format(Craft, "Alpha"));
            string bin = FirstLoad(craft);

            File.WriteAllText(craft, string.Format(Craft, "Beta"));
            // The craft stays one minute older than its .bin, so the .bin still counts and the old
            // name Alpha comes back although the text now says Beta.
            File.SetLastWriteTimeUtc(craft, File.GetLastWriteTimeUtc(bin).AddMinutes(-1));
            Assert.Equal("Alpha", ConfigNode.Load(craft).GetValue("ship"));

            File.SetLastWriteTimeUtc(bin, DateTime.UtcNow.AddDays(-2)); // the craft is newer: parsed again, the .bin rewritten
            Assert.Equal("Beta", ConfigNode.Load(craft).GetValue("ship"));
            // The rewritten .bin is now newer than the craft, which is dated a day back, so Beta
            // now comes from the .bin.
            File.SetLastWriteTimeUtc(craft, DateTime.UtcNow.AddDays(-1));
            Assert.Equal("Beta", ConfigNode.Load(craft).GetValue("ship"));
        }

        [Fact]
        public void CorruptBinFallsBackToTheParser()
        {
            string craft = Game.Write(Game.Root, "Ships/SPH/Corrupt.craft", string.Format(Craft, "Alpha"));
            string bin = FirstLoad(craft);
            // The .bin was just written and the craft is a day older, so the .bin wins on time;
            // its three bytes cannot be read, so Load must fall back to the text and see Gamma.
            File.WriteAllBytes(bin, new byte[] { 1, 2, 3 });
            File.WriteAllText(craft, string.Format(Craft, "Gamma"));
            File.SetLastWriteTimeUtc(craft, DateTime.UtcNow.AddDays(-1));
            Assert.Equal("Gamma", ConfigNode.Load(craft).GetValue("ship"));
        }
    }
}
