/*
 * The rules are checked directly: the arithmetic of SelectionManager's seed helpers, the config
 * keys RuntimeRegistry builds from names, the history filter after a setting changes, and what a
 * landing leaves when generation throws or a seed names an unknown interior. Tests that need the
 * game build a World. One test adds its own Harmony patch under a separate ID and removes it in a
 * finally block, so later tests run unpatched.
 */
using DunGen.Graph;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Selrovan.RandomInteriors.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: the seed layout, the config keys, the no-repeat cycle's
    /// filter and the error paths of generation.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void SeedLayoutKeepsTheLowSeedBitsAndTheInteriorId()
        {
            int encoded = SelectionManager.EncodeSeed(1234567, 5);
            // The expected value is the sign bit as flag, plus 5 << 19 (2621440) for the interior,
            // plus the low 19 bits of 1234567 (185991); higher seed bits are dropped.
            Assert.Equal(-2144676217, encoded);
            Assert.True(SelectionManager.IsEncodedSeed(encoded));
            Assert.Equal(5, SelectionManager.DecodeInteriorId(encoded));
            // A positive seed has the flag bit clear.
            Assert.False(SelectionManager.IsEncodedSeed(99999999));

            // ID 4095 fills the twelve bits between the seed bits and the flag, and the low 19
            // bits of int.MaxValue are all ones.
            int widest = SelectionManager.EncodeSeed(int.MaxValue, 4095);
            Assert.Equal(4095, SelectionManager.DecodeInteriorId(widest));
            Assert.Equal((1 << 19) - 1, widest & ((1 << 19) - 1));
        }

        [Fact]
        public void ConfigKeysAreSanitizedAndNumbered()
        {
            World world = new World();
            string longName = new string('A', 200);
            // Names cover a non-ASCII letter, only symbols, no name at all and two identical
            // over-long names.
            world.Round.dungeonFlowTypes = new IndoorMapType[]
            {
                World.Flow("Café"), World.Flow("***"), new IndoorMapType { dungeonFlow = new DungeonFlow() }, World.Flow(longName), World.Flow(longName)
            };
            world.Start.levels[0].PlanetName = " ";
            world.Start.levels[0].sceneName = null;
            RuntimeRegistry.Scan(false);

            // Café loses its é, and *** becomes Unnamed. A 200-character name is cut to 180
            // characters, which drops its ID suffix, so the second copy gets " - 2" to stay
            // distinct.
            string[] expected = { "Caf - Global ID 0", "Unnamed - Global ID 1", "Unnamed DungeonFlow 2 - Global ID 2", new string('A', 180), new string('A', 180) + " - 2" };
            Assert.Equal(expected, RuntimeRegistry.Interiors.Select(delegate(RuntimeRegistry.InteriorInfo interior) { return interior.ConfigKey; }));
            // A blank planet name and a null scene name each get a placeholder.
            Assert.Equal("Unnamed Moon 0 - no scene name - Moon Index 0", RuntimeRegistry.Moons[0].ConfigKey);
        }

        [Fact]
        public void AnInteriorExcludedAfterItWasSeenLeavesTheCycle()
        {
            World world = new World();
            world.Land(1, 1);
            RuntimeRegistry.InteriorInfo first;
            Assert.True(RuntimeRegistry.TryGetInterior(world.Round.currentDungeonType, out first));

            // The interior is excluded after it was recorded, so the next landing's history must
            // hold only the new pick.
            first.Config.Value = RuntimeRegistry.InteriorSetting.Exclude;
            world.Land(1, 2);
            string[] history = File.ReadAllLines(world.HistoryPath);
            Assert.Single(history);
            Assert.DoesNotContain(first.GlobalId + "|" + first.Name, history);
        }

        [Fact]
        public void AGenerationThatThrowsRestoresTheMoonAndIsNotRecorded()
        {
            World world = new World();
            IntWithRarity[] marshList = world.Start.levels[1].dungeonFlowTypes;
            Harmony failing = new Harmony("Selrovan.RandomInteriors.Tests.Failing");
            // The postfix throws after the game's generation has run, so the failure arises inside
            // the landing.
            failing.Patch(AccessTools.Method(typeof(RoundManager), "GenerateNewFloor"), postfix: new HarmonyMethod(typeof(RuleTests), "FailGeneration"));
            try
            {
                Assert.Throws<InvalidOperationException>(delegate { world.Land(1, 9); });
                Assert.Same(marshList, world.Start.levels[1].dungeonFlowTypes);
                Assert.False(File.Exists(world.HistoryPath));
            }
            finally
            {
                // Removes only this ID's patches, leaving the plugin's own in place.
                failing.UnpatchAll("Selrovan.RandomInteriors.Tests.Failing");
            }
        }

        [Fact]
        public void ClientKeepsNativeGenerationForASeedNamingAnUnknownInterior()
        {
            World world = new World();
            // Interior ID 2 has no registry entry, so the client ignores the encoded pick and
            // generates Rocky's native ID 0.
            Assert.Equal(0, world.GenerateAsClient(SelectionManager.EncodeSeed(4242, 2), 0));
        }

        /// <summary>
        /// Takes no parameters, which Harmony accepts for a postfix.
        /// </summary>
        private static void FailGeneration()
        {
            throw new InvalidOperationException("generation failed");
        }
    }
}
