/*
 * Each test builds a World on a config folder, which can be given starting config text, and drives
 * the plugin through the game's calls: landing as host, generating as client, and destroying the
 * RoundManager. Assertions read the written config lines, the round's currentDungeonType and the
 * history file of the no-repeat cycle. Config and history stay in the folder, so a second World on
 * the same folder sees what the first left. Plugin.DontRepeatInteriors is static and shared, and a
 * test can toggle it.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Selrovan.RandomInteriors.Tests
{
    /// <summary>
    /// One test a job of the plugin, through the game's own calls.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartupDiscoveryWritesAnEntryForEachInteriorAndMoon()
        {
            World world = new World();

            string[] config = world.ConfigLines;
            Assert.Contains("Dont Repeat Interiors = True", config);
            Assert.Contains("Facility - Global ID 0 = Include", config);
            Assert.Contains("Mansion - Global ID 1 = Include", config);
            // This is checked against the whole file text rather than the parsed lines, so no
            // entry or comment may mention ID 2, while IDs 3 and 4 are listed.
            Assert.DoesNotContain("Global ID 2", File.ReadAllText(world.ConfigPath));
            // Each run of bracket and equals characters in Mine[v2]=x becomes one space in the
            // key.
            Assert.Contains("Mine v2 x - Global ID 3 = Include", config);
            Assert.Contains("Mineshaft - Global ID 4 = Include", config);
            Assert.Contains("Rocky - Level1Rocky - Moon Index 0 = Randomize", config);
            Assert.Contains("Marsh - Level2Marsh - Moon Index 1 = Randomize", config);
            Assert.Contains("Dune - Level3Dune - Moon Index 2 = Randomize", config);
        }

        /// <summary>
        /// The lower-case, spaced section header must still be read as Interiors, since Facility's
        /// value takes effect, and every value is written back as its symbol.
        /// </summary>
        [Fact]
        public void OlderConfigValuesBecomeSymbols()
        {
            // Sentences compare ignoring case, and text that is neither a sentence nor a symbol
            // leaves the default.
            World world = new World(
                "[ interiors ]\nFacility - Global ID 0 = exclude interior from randomization\nMansion - Global ID 1 = Exclude\nMineshaft - Global ID 4 = Banana\n" +
                "[Moons]\nRocky - Level1Rocky - Moon Index 0 = Don't Randomize on This Moon\nMarsh - Level2Marsh - Moon Index 1 = ONLY RANDOMIZE NATIVE INTERIORS\nDune - Level3Dune - Moon Index 2 = NativeOnly\n");

            string[] config = world.ConfigLines;
            Assert.Contains("Facility - Global ID 0 = Exclude", config);
            Assert.Contains("Mansion - Global ID 1 = Exclude", config);
            Assert.Contains("Mineshaft - Global ID 4 = Include", config);
            Assert.Contains("Rocky - Level1Rocky - Moon Index 0 = DoNotRandomize", config);
            Assert.Contains("Marsh - Level2Marsh - Moon Index 1 = NativeOnly", config);
            Assert.Contains("Dune - Level3Dune - Moon Index 2 = NativeOnly", config);
        }

        [Fact]
        public void HostLandingEncodesTheGeneratedInteriorAndRestoresTheMoon()
        {
            World world = new World("[Interiors]\nMansion - Global ID 1 = Exclude\n");
            IntWithRarity[] marshList = world.Start.levels[1].dungeonFlowTypes;

            // Six landings on Marsh with Mansion excluded: each sent seed must carry the generated
            // interior's ID, which is never 1.
            for (int seed = 1; seed <= 6; seed++)
            {
                int sent = world.Land(1, seed * 1000);

                Assert.True(SelectionManager.IsEncodedSeed(sent));
                Assert.Equal(SelectionManager.DecodeInteriorId(sent), world.Round.currentDungeonType);
                Assert.NotEqual(1, world.Round.currentDungeonType);
                // Assert.Same checks reference identity, so the moon must end up holding its
                // original array, not an equal copy.
                Assert.Same(marshList, world.Start.levels[1].dungeonFlowTypes);
            }
        }

        [Fact]
        public void ClientGeneratesTheHostsInteriorFromTheSeed()
        {
            // Rocky's only native interior is excluded, so the host's pick can't be native.
            World world = new World("[Interiors]\nFacility - Global ID 0 = Exclude\n");
            int sent = world.Land(0, 4242);
            int hostInterior = world.Round.currentDungeonType;

            Assert.NotEqual(0, hostInterior);
            Assert.Equal(hostInterior, world.GenerateAsClient(sent, 0));
            // An unencoded seed carries no interior, so the client generates Rocky's native
            // Facility (ID 0), though it is excluded on the host.
            Assert.Equal(0, world.GenerateAsClient(4242, 0));
        }

        [Fact]
        public void MoonSettingsDecideWhatIsRandomized()
        {
            World world = new World(
                "[Interiors]\nFacility - Global ID 0 = Exclude\nMansion - Global ID 1 = Exclude\n" +
                "[Moons]\nRocky - Level1Rocky - Moon Index 0 = DoNotRandomize\nMarsh - Level2Marsh - Moon Index 1 = NativeOnly\nDune - Level3Dune - Moon Index 2 = NativeOnly\n");

            // DoNotRandomize returns the seed unchanged and leaves the native floor.
            Assert.Equal(777, world.Land(0, 777));
            Assert.Equal(0, world.Round.currentDungeonType);

            // Marsh's native interiors are both excluded: nothing is eligible.
            Assert.Equal(778, world.Land(1, 778));

            // Of Dune's native interiors only Mine[v2]=x is included; Mineshaft is not native.
            for (int seed = 1; seed <= 3; seed++)
            {
                // Each of the three seeds gives ID 3, because a pick from a single candidate can't
                // vary with the seed.
                Assert.True(SelectionManager.IsEncodedSeed(world.Land(2, seed)));
                Assert.Equal(3, world.Round.currentDungeonType);
            }
        }

        [Fact]
        public void NoRepeatCycleGoesThroughEveryInteriorAcrossLoads()
        {
            World world = new World();
            HashSet<int> generated = new HashSet<int>();
            for (int seed = 1; seed <= 3; seed++)
            {
                // Each landing must give an interior not seen before in this cycle and add one
                // history line.
                world.Land(1, seed);
                Assert.True(generated.Add(world.Round.currentDungeonType));
            }
            Assert.Equal(3, File.ReadAllLines(world.HistoryPath).Length);

            // A new load on the same folder goes on with the saved cycle: one interior is left.
            world = new World(null, world.Folder);
            world.Land(1, 4);
            Assert.True(generated.Add(world.Round.currentDungeonType));
            // History lines join the global ID and the flow's raw name with '|', so Mine[v2]=x is
            // kept unsanitized; ordinal sorting makes the order of writing irrelevant.
            Assert.Equal(new[] { "0|Facility", "1|Mansion", "3|Mine[v2]=x", "4|Mineshaft" }, Sorted(File.ReadAllLines(world.HistoryPath)));

            Plugin.DontRepeatInteriors.Value = false;
            Plugin.DontRepeatInteriors.Value = true;
            // After the option is turned off and on again, the history file still exists but is
            // empty, so the cycle starts over.
            Assert.Empty(File.ReadAllLines(world.HistoryPath));
        }

        [Fact]
        public void LeavingTheGameMarksTheRegistryNotReadyUntilTheNextScan()
        {
            World world = new World();
            Assert.True(RuntimeRegistry.IsReady);

            // Destroying the RoundManager stands for leaving the game.
            UnityEngine.Object.Destroy(world.Round);
            Assert.False(RuntimeRegistry.IsReady);

            // The next landing must make the registry ready again.
            world.Land(0, 5);
            Assert.True(RuntimeRegistry.IsReady);
        }

        /// <summary>
        /// Sorts in place by character code and returns the same array, so "3|Mine[v2]=x" comes
        /// before "4|Mineshaft".
        /// </summary>
        private static string[] Sorted(string[] lines)
        {
            System.Array.Sort(lines, System.StringComparer.Ordinal);
            return lines;
        }
    }
}
