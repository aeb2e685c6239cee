/*
 * Checks how the plugin starts: its log line, the defaults of its four settings, how a reloaded
 * config file changes them, its English and German well name, and that the number of patched
 * methods owned by its GUID equals the number of its types that carry a HarmonyPatch attribute.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace MimirsWell.Tests
{
    public class LoadTests : GameTest
    {
        public LoadTests(GameFixture game) : base(game) { }

        [Fact]
        public void LoaderStartsThePluginWithItsSettingsTextsAndPatches()
        {
            Assert.Contains("[Info:Mimir's Well] Mimir's Well 1.0.0 loaded", Game.StartLog);
            BaseUnityPlugin plugin = Chainloader.PluginInfos[MimirsWellPlugin.PluginGUID].Instance;
            Assert.Equal((20f, 8, 10, true), Settings());

            string file = plugin.Config.ConfigFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The file gives Radius 100 and Columns 2, yet the test expects 40 and 4, so the
            // values read back differ from the raw file values. The "##" line is a comment, so the
            // rows setting keeps 10.
            File.WriteAllText(file, "[Network]\nRadius = 100\n[Window]\nColumns = 2\n## MaxRows = 4\n[Visuals]\nRuneGlow = false\n");
            try
            {
                plugin.Config.Reload();
                Assert.Equal((40f, 4, 10, false), Settings());
            }
            finally
            {
                // Deleting the file and reloading again restores the defaults for later tests,
                // even when an assertion above fails.
                File.Delete(file);
                plugin.Config.Reload();
            }
            Assert.Equal((20f, 8, 10, true), Settings());

            Assert.Equal("Mímir's Well", Localization.instance.Localize("$mw_well_name"));
            Localization.instance.SetLanguage("German");
            Assert.Equal("Mímirs Brunnen", Localization.instance.Localize("$mw_well_name"));

            int patches = typeof(MimirsWellPlugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any());
            Assert.Equal(patches, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(MimirsWellPlugin.PluginGUID)));
        }

        private static (float, int, int, bool) Settings() =>
            (MimirsWellPlugin.NetworkRadius.Value, MimirsWellPlugin.HoardWidth.Value, MimirsWellPlugin.HoardRows.Value, MimirsWellPlugin.RuneGlow.Value);
    }
}
