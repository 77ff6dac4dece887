/*
 * Checks that each of five add-ons, given by guid, was loaded by the BepInEx chainloader with a
 * live instance. It also checks that the add-on wrote its own guid.cfg into the config folder,
 * holding the expected section header and line, and that it owns at least one Harmony patch.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class StartTests
    {
        [Theory]
        [InlineData("Alnolia.PotentialReforged", "[10 - Chances]", "[90 - Server]")]
        [InlineData("BrareLia.Beeswax", "[Item]", "[Hover Text]")]
        [InlineData("melvinex.skillloss", "[0 - Toggles]", "[4 - Skills - Combat - Swords]")]
        [InlineData("wire.valheim.hoodtoggle", "[Input]", "[Visibility]")]
        [InlineData("lanrorio.feedingtrough", "[Reach]", "ConfinedReach = 0")]
        public void EachAddOnAwakesThroughTheChainloader(string guid, string section, string line)
        {
            Assert.True(Chainloader.PluginInfos.TryGetValue(guid, out var info));
            Assert.NotNull(info.Instance);
            string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, guid + ".cfg"));
            Assert.Contains(section, cfg);
            Assert.Contains(line, cfg);
            // Any patched method listing the guid among its owners satisfies this.
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(guid));
        }
    }
}
