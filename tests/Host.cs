using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The engine, the game and the plug-in hold static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NewtsKitchen.Tests
{
    // Plays the host's part around the plug-in, as the example does.
    internal static class Host
    {
        internal static readonly Vector3 Kitchen = new Vector3(-141.49f, -24.90f, -20.08f);
        // Four units out from the kitchen, toward the shop.
        internal static readonly Vector3 Front = Kitchen + Quaternion.Euler(0f, 40f, 0f) * Vector3.forward * 4f;

        internal static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");

        // A fresh process whose plug-in is loaded through the chainloader; settings are config
        // file lines written before the load, folder keeps an earlier game folder, and before
        // runs just before the load.
        internal static Plugin Load(bool server = true, string settings = null, string folder = null, System.Action before = null)
        {
            GameHost.Reset();
            if (folder == null)
            {
                folder = Path.Combine(Path.GetTempPath(), "newtskitchen-tests");
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            Paths.GameRootPath = folder;
            if (settings != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(ConfigFile, settings);
            }
            if (server) GameHost.StartHost(); else GameHost.StartClient();
            before?.Invoke();
            return (Plugin)Chainloader.LoadPlugins(typeof(Plugin).Assembly).Single();
        }

        internal static MealPrepController Visit(bool dlc3 = true)
        {
            RoR2.Run.Begin(dlc3 ? new[] { GameContent.DLC3 } : new RoR2.ExpansionManagement.ExpansionDef[0]);
            SceneManager.LoadScene("bazaar");
            Engine.Run(3f);
            return Object.FindObjectsOfType<MealPrepController>().SingleOrDefault();
        }

        internal static Interactor Join(uint coins, params int[] items) => Join(coins, Front, items);

        internal static Interactor Join(uint coins, Vector3 position, params int[] items) =>
            GameHost.JoinPlayer(coins, position, items.Select(i => (ItemIndex)i).ToArray())
                .master.GetBodyObject().GetComponent<Interactor>();

        internal static NetworkUser User(Interactor player) => Util.LookUpBodyNetworkUser(player.gameObject);
        internal static int Count(Interactor player, int item) => player.GetComponent<CharacterBody>().inventory.GetItemCount((ItemIndex)item);
        internal static string Prompt(Component station, Interactor player) => station.GetComponent<PickupPickerController>().GetContextString(player);
        internal static PickupDropletController[] Droplets() => Object.FindObjectsOfType<PickupDropletController>();

        // The player opens the menu, picks the ingredients and result 3, and confirms.
        internal static void Cook(Component station, Interactor player, params int[] ingredients)
        {
            station.GetComponent<PickupPickerController>().OnInteractionBegin(player);
            CraftingController crafting = station.GetComponent<CraftingController>();
            crafting.Pick(new PickupIndex(3), 1, ingredients.Select(i => new PickupIndex(i)).ToArray());
            crafting.OnConfirmServer();
            Engine.Run(2f);
        }
    }
}
