/*
 * Drives the plug-in's kitchen through the host helpers. Each test loads it, visits the bazaar and
 * joins players with set coins and items. It then checks the prompt text, whether the menu and
 * confirm are let through, and what a cook costs, consumes and launches. The fee, the cook limit
 * and the launch direction are checked against worked numbers rather than read back from settings.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace NewtsKitchen.Tests
{
    public class CookingTests
    {
        /// <summary>
        /// The prompt a player sees at our kitchen while it is open and charges this many Lunar
        /// Coins.
        /// </summary>
        private static string Open(int fee) => $"Grilling Goober: Cook Items ({fee} Lunar Coins)";

        /// <summary>
        /// Reports whether this one interaction opens the menu.
        /// </summary>
        private static bool MenuOpensFor(Component station, Interactor player)
        {
            PickupPickerController picker = station.GetComponent<PickupPickerController>();
            // Cleared first, so an earlier open cannot make a refused interaction look allowed.
            picker.menuOpen = false;
            picker.OnInteractionBegin(player);
            return picker.menuOpen;
        }

        [Fact]
        public void PromptShowsTheFeeOnOurKitchenOnly()
        {
            Host.Load();
            MealPrepController station = Host.Visit();
            Interactor player = Host.Join(40);
            Assert.Equal(Open(5), Host.Prompt(station, player));

            // A station replicated under an unrelated network id is not our kitchen, so it keeps
            // the game's own prompt.
            GameObject other = GameHost.ReplicateStation(new NetworkInstanceId(99), Vector3.zero, Quaternion.identity);
            Assert.Equal("Prepare a Meal", Host.Prompt(other.GetComponent<MealPrepController>(), player));
        }

        [Fact]
        public void MenuAndConfirmAreGatedByTheFee()
        {
            Host.Load();
            MealPrepController station = Host.Visit();
            // With the default fee of 5, four coins are refused and five are enough.
            Assert.False(MenuOpensFor(station, Host.Join(4, 0)));
            Interactor rich = Host.Join(5, 0);
            Assert.True(MenuOpensFor(station, rich));

            // The participant's coins are spent before the confirm: the game's confirm, which
            // would close the menu, never runs.
            Host.User(rich).DeductLunarCoins(1);
            // Picks ingredient item 0 for result 3, with the player still owning one item 0 but
            // now holding only 4 coins.
            station.GetComponent<CraftingController>().Pick(new PickupIndex(3), 1, new PickupIndex(0));
            station.GetComponent<CraftingController>().OnConfirmServer();
            Assert.True(station.GetComponent<PickupPickerController>().menuOpen);
            // The refused confirm leaves the ingredient in the inventory.
            Assert.Equal(1, Host.Count(rich, 0));
        }

        [Fact]
        public void PaidCookChargesLaunchesAndTalks()
        {
            Host.Load();
            MealPrepController station = Host.Visit();
            // 40 coins, one item 0 and two item 1, so the test can tell the used ingredient from
            // the untouched one.
            Interactor player = Host.Join(40, 0, 1, 1);
            Host.Cook(station, player, 0, 1);

            // 40 minus the starting fee of 5.
            Assert.Equal(35u, Host.User(player).lunarCoins);
            Assert.Equal(0, Host.Count(player, 0));
            Assert.Equal(1, Host.Count(player, 1));
            // The station's state machine has gone back to its Main state once the cook is over.
            Assert.Equal("Main", station.GetComponent<EntityStateMachine>().state);
            PickupDropletController droplet = Host.Droplets().Single();
            Assert.True(droplet.createPickupInfo.pickup.pickupIndex == new PickupIndex(3));
            Assert.True(droplet.createPickupInfo.pickup.ignoreArtifactBasedPickupReplacements);
            // The droplet is thrown upward at 7 units per second, checked to three decimal places.
            Assert.Equal(7f, droplet.velocity.y, 3);
            Assert.StartsWith("The Grilling Goober: ", Chat.Log.Single());
            // One cook raises the next fee from 5 to 13 at the default multiplier of 2.5.
            Assert.Equal(Open(13), Host.Prompt(station, player));
        }

        [Theory]
        [InlineData("2.5", new[] { 5, 13, 32 })]
        [InlineData("0.5", new[] { 5, 5, 5 })]
        public void FeeRisesByTheMultiplierButNeverFalls(string multiplier, int[] fees)
        {
            // Settings are written to the config file before the load, so the first fee already
            // uses this multiplier.
            Host.Load(settings: $"[Pricing]\nCostMultiplier = {multiplier}\n");
            MealPrepController station = Host.Visit();
            Interactor player = Host.Join(100, 0, 0, 0);
            foreach (int fee in fees)
            {
                // With 2.5 the fees run 5, 13, 32; with 0.5 the fee stays at 5 instead of
                // dropping.
                Assert.Equal(Open(fee), Host.Prompt(station, player));
                Host.Cook(station, player, 0);
            }
        }

        [Fact]
        public void ReachedLimitClosesTheKitchenUntilAJoinRaisesItAndZeroTurnsItOff()
        {
            // One player at one cook per player gives a shared limit of 1, so the first cook
            // reaches it.
            Host.Load(settings: "[Cooking]\nSharedCookLimitPerPlayer = 1\n");
            MealPrepController station = Host.Visit();
            Interactor player = Host.Join(100, 0, 0);
            Host.Cook(station, player, 0);
            Assert.Equal("Grilling Goober: Kitchen Closed (1 cooks used)", Host.Prompt(station, player));

            Assert.False(MenuOpensFor(station, player));
            // Forces the menu open so the confirm path is tested without the interaction gate.
            station.GetComponent<PickupPickerController>().menuOpen = true;
            station.GetComponent<CraftingController>().OnConfirmServer();
            Assert.True(station.GetComponent<PickupPickerController>().menuOpen);
            // Calling the cook directly is refused as well: the item stays and the coins stay at
            // 95, what is left after the single paid cook.
            station.BeginCookingServer(player, new[] { new PickupIndex(0) }, new PickupIndex(3), 1);
            Assert.Equal(1, Host.Count(player, 0));
            Assert.Equal(95u, Host.User(player).lunarCoins);

            // A second player raises the limit to 2, reopening the kitchen at the next fee of 13.
            Host.Join(0);
            Assert.Equal(Open(13), Host.Prompt(station, player));

            // A limit of 0 means no limit, and a multiplier of 1 keeps every fee at 5, so four
            // cooks cost 20 and leave 80.
            Host.Load(settings: "[Cooking]\nSharedCookLimitPerPlayer = 0\n[Pricing]\nCostMultiplier = 1\n");
            station = Host.Visit();
            player = Host.Join(100, 0, 0, 0, 0, 0);
            for (int i = 0; i < 4; i++) Host.Cook(station, player, 0);
            Assert.Equal(80u, Host.User(player).lunarCoins);
        }

        /// <summary>
        /// Too few coins, an equipment ingredient, the same item listed twice while only one is
        /// owned, and no ingredients at all: each must leave coins and items as they were and drop
        /// nothing.
        /// </summary>
        [Theory]
        [InlineData(4u, new[] { 0 }, 0)]
        [InlineData(40u, new[] { 0, PickupCatalog.EquipmentPickup }, 0)]
        [InlineData(40u, new[] { 0, 0 }, 0)]
        [InlineData(40u, new int[0], 0)]
        public void RefusedCookTakesNothing(uint coins, int[] ingredients, int item)
        {
            Host.Load();
            MealPrepController station = Host.Visit();
            Interactor player = Host.Join(coins, item);
            station.BeginCookingServer(player, ingredients.Select(i => new PickupIndex(i)).ToArray(), new PickupIndex(3), 1);
            // Lets two seconds pass so any late launch would have shown up as a droplet.
            Engine.Run(2f);

            Assert.Equal(coins, Host.User(player).lunarCoins);
            Assert.Equal(1, Host.Count(player, item));
            Assert.Empty(Host.Droplets());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CraftThatThrowsOrRemovesNothingIsNotCharged(bool throws)
        {
            Host.Load();
            MealPrepController station = Host.Visit();
            Interactor player = Host.Join(40, 0);
            // Added after the plug-in's hook, so it runs inside it, in place of the game's craft.
            On.RoR2.MealPrepController.hook_BeginCookingServer craft = (orig, self, actor, ingredients, reward, quantity) =>
            {
                // The false case returns without crafting, so nothing is removed from the
                // inventory.
                if (throws) throw new InvalidOperationException("craft failed");
            };
            On.RoR2.MealPrepController.BeginCookingServer += craft;
            try
            {
                Host.Cook(station, player, 0);
            }
            finally
            {
                On.RoR2.MealPrepController.BeginCookingServer -= craft;
            }

            Assert.Equal(40u, Host.User(player).lunarCoins);
            Assert.Empty(Host.Droplets());
            // The fee is still 5, so the failed craft did not count as a cook.
            Assert.Equal(Open(5), Host.Prompt(station, player));
        }

        [Fact]
        public void LaunchClearsTheStoneTowardACustomerInFront()
        {
            Host.Load();
            MealPrepController station = Host.Visit();
            Host.Cook(station, Host.Join(40, 0), 0);

            Bounds stone = station.GetComponent<KitchenMarker>().SolidStoneColliders.Single().bounds;
            PickupDropletController droplet = Host.Droplets().Single();
            Vector3 from = droplet.transform.position;
            // The launch point sits at least 0.45 above the top of the solid stone, with a 0.001
            // tolerance.
            Assert.True(from.y >= stone.max.y + 0.45f - 0.001f);
            // It also lies past the stone on the x or z side, so the droplet does not start inside
            // it.
            Assert.True(from.x > stone.max.x || from.z > stone.max.z);
            Vector3 flat = new Vector3(droplet.velocity.x, 0f, droplet.velocity.z);
            // The horizontal part of the velocity points at the customer standing in front, within
            // one degree.
            Assert.Equal(0f, Vector3.Angle(Host.Front - Host.Kitchen, flat), 1);
        }

        [Fact]
        public void CustomerBehindTheStatueGetsTheLaunchTowardTheShop()
        {
            Host.Load();
            MealPrepController station = Host.Visit();
            // The point mirrored through the kitchen from the front spot.
            Vector3 behind = Host.Kitchen - (Host.Front - Host.Kitchen);
            Host.Cook(station, Host.Join(40, behind, 0), 0);

            PickupDropletController droplet = Host.Droplets().Single();
            Vector3 flat = new Vector3(droplet.velocity.x, 0f, droplet.velocity.z);
            // UprightWorldYaw 40 turned by FallbackDropYawCorrection 35.
            Assert.Equal(0f, Vector3.Angle(Quaternion.Euler(0f, 75f, 0f) * Vector3.forward, flat), 1);
        }
    }
}
