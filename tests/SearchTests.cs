/*
 * Checks LoadFix's search patches on PartCategorizer: typing a text one character a frame ends in
 * one logged search, and PartMatchesSearch answers a repeated part and terms from a cache until
 * the field changes. Both tests share one categorizer and three parts added once.
 */
using System.Linq;
using System.Text.RegularExpressions;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace LoadFix.Tests
{
    public class SearchTests
    {
        static readonly PartCategorizer Categorizer = NewCategorizer();

        static PartCategorizer NewCategorizer()
        {
            // Reading Game.Root runs Game's static constructor first.
            Assert.NotNull(Game.Root); // LoadFix is launched, its patches applied
            PartLoader.LoadedPartsList.AddRange(new[] {
                new AvailablePart { name = "fuelTankSmall", title = "FL-T100 Fuel Tank", tags = "propellant" },
                new AvailablePart { name = "rcsTankMini", title = "FL-R10 RCS Tank", tags = "monoprop" },
                new AvailablePart { name = "liquidEngine", title = "LV-T30 Engine", tags = "rocket FUEL" } });
            return (PartCategorizer)new GameObject("PartCategorizer").AddComponent(typeof(PartCategorizer));
        }

        [Fact]
        public void EachTypedTextRunsOneSearchKeepingTheMatchingParts()
        {
            int mark = Game.Mark;
            Program.Type(Categorizer, "fuel");
            // "fuel" is four keystrokes, yet only one search is logged.
            Assert.Single(Regex.Matches(Game.LogSince(mark), "Search \""));
            // liquidEngine matches through its tags "rocket FUEL", since the match ignores case.
            Assert.Equal(new[] { "fuelTankSmall", "liquidEngine" }, Categorizer.searchResults.Select(p => p.name));

            Program.Type(Categorizer, "tank");
            // The count runs from the same mark, so 2 means one more search.
            Assert.Equal(2, Regex.Matches(Game.LogSince(mark), "Search \"").Count);
            Assert.Equal(new[] { "fuelTankSmall", "rcsTankMini" }, Categorizer.searchResults.Select(p => p.name));
        }

        [Fact]
        public void RepeatedMatchIsAnsweredFromTheCacheUntilTheNextKeystroke()
        {
            var part = new AvailablePart { name = "probeCore", title = "Stayputnik Mk. 1", tags = "" };
            string[] terms = { "stayputnik" };
            Assert.True(Categorizer.PartMatchesSearch(part, terms));
            part.title = "Mk. 1";
            // The title no longer holds the term, yet true comes back from the cache.
            Assert.True(Categorizer.PartMatchesSearch(part, terms));
            Categorizer.SearchField_OnValueChange("p");
            // The keystroke drops the cached answer, so the changed title is checked and fails.
            Assert.False(Categorizer.PartMatchesSearch(part, terms));
            // Runs the frames that any pending search needs, so it cannot leak into the other
            // test.
            Program.RunFrames();
        }
    }
}
