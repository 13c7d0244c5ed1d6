/*
 * Checks that the chainloader loads the plug-in and logs it, that the config file is written with
 * every section and its defaults, that an edited value is kept and used on the next load, and that
 * destroying the plug-in gives the station back to the game.
 */
using System.IO;
using BepInEx.Logging;
using Xunit;
using Object = UnityEngine.Object;

namespace NewtsKitchen.Tests
{
    public class LoadTests
    {
        [Fact]
        public void ChainloaderLoadsThePluginWhichSaysSo()
        {
            Host.Load();
            // The log line includes the plug-in's version, so a version change breaks this check.
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("[NewtsKitchen] v0.1.13 loaded."));
        }

        [Fact]
        public void ConfigFileHoldsEverySectionWithItsDefaults()
        {
            Host.Load();
            string text = File.ReadAllText(Host.ConfigFile);
            foreach (string section in new[] { "Pricing", "Cooking", "Dialogue", "Debug", "Placement", "Appearance", "Cooked Item Aura" })
            {
                Assert.Contains($"[{section}]", text);
            }
            // One default from each section, such as the starting fee of 5, the multiplier of 2.5
            // and three cooks per player.
            foreach (string line in new[] { "StartingLunarCoinCost = 5", "CostMultiplier = 2.5", "SharedCookLimitPerPlayer = 3",
                "EnableFlavorText = true", "RotationY = 130", "StatueScale = 1.32", "AuraHorizontalScale = 6.4" })
            {
                Assert.Contains(line, text);
            }
        }

        [Fact]
        public void EditedValueSurvivesTheNextLoadAndIsUsed()
        {
            Host.Load();
            // Kept so the second load reuses the same game folder, and so the same config file,
            // instead of a fresh one.
            string folder = BepInEx.Paths.GameRootPath;
            File.WriteAllText(Host.ConfigFile, File.ReadAllText(Host.ConfigFile).Replace("StartingLunarCoinCost = 5", "StartingLunarCoinCost = 9"));

            Host.Load(folder: folder);
            // Loading again does not overwrite the edited value with the default.
            Assert.Contains("StartingLunarCoinCost = 9", File.ReadAllText(Host.ConfigFile));
            Assert.Equal("Grilling Goober: Cook Items (9 Lunar Coins)", Host.Prompt(Host.Visit(), Host.Join(40)));
        }

        [Fact]
        public void DestroyingThePluginUnhooksIt()
        {
            Plugin plugin = Host.Load();
            RoR2.MealPrepController station = Host.Visit();
            RoR2.Interactor poor = Host.Join(0);
            station.GetComponent<RoR2.PickupPickerController>().OnInteractionBegin(poor);
            // With no coins, the plug-in keeps the menu shut.
            Assert.False(station.GetComponent<RoR2.PickupPickerController>().menuOpen);

            Object.Destroy(plugin.gameObject);
            // After the destroy, the game's own prompt comes back and the poor player can open the
            // menu.
            Assert.Equal("Prepare a Meal", Host.Prompt(station, poor));
            station.GetComponent<RoR2.PickupPickerController>().OnInteractionBegin(poor);
            Assert.True(station.GetComponent<RoR2.PickupPickerController>().menuOpen);
        }
    }
}
