// The start: plays the host's part around the plug-in. It loads the plug-in from its built
// assembly as the mod loader does, starts a run with DLC3 on, visits the Bazaar and cooks there.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// Acts as the host around the plug-in: it loads the plug-in assembly and starts a DLC3 run in the
// Bazaar. It finds the cooking station and cooks two meals through its picker and crafting
// components, printing the prompt, the coin change, new droplets and chat for each. It then shows
// what a second player sees at the same station.
GameHost.StartHost();
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "NewtsKitchen.dll"));
Engine.Run(1f);

RoR2.Run.Begin(GameContent.DLC3);
SceneManager.LoadScene("bazaar");
Engine.Run(6f);
MealPrepController station = Object.FindObjectsOfType<MealPrepController>().FirstOrDefault();
// This is Unity's null check on the component. If the scene produced no station, the program ends
// without cooking.
if (!station)
{
    return;
}

PickupPickerController picker = station.GetComponent<PickupPickerController>();
CraftingController crafting = station.GetComponent<CraftingController>();
// This point is 4 units out along world forward, turned 40 degrees about the vertical axis. The
// station's own rotation plays no part.
Vector3 front = station.transform.position + Quaternion.Euler(0f, 40f, 0f) * Vector3.forward * 4f;
// The player starts with 40 coins and items 0, 1, 1, 2 and 3. Item 1 is held twice, so both meals
// can use it.
NetworkUser player = GameHost.JoinPlayer(40, front, (ItemIndex)0, (ItemIndex)1, (ItemIndex)1, (ItemIndex)2, (ItemIndex)3);
Interactor interactor = player.master.GetBodyObject().GetComponent<Interactor>();

void Cook(PickupIndex result, params PickupIndex[] ingredients)
{
    uint before = player.lunarCoins;
    int droplets = Object.FindObjectsOfType<PickupDropletController>().Length, lines = Chat.Log.Count;
    Console.WriteLine($"Prompt: {picker.GetContextString(interactor)}");
    picker.OnInteractionBegin(interactor);
    crafting.Pick(result, 1, ingredients);
    crafting.OnConfirmServer();
    Engine.Run(2f);
    Console.WriteLine($"Lunar Coins: {before} -> {player.lunarCoins}");
    foreach (PickupDropletController droplet in Object.FindObjectsOfType<PickupDropletController>().Skip(droplets))
    {
        Console.WriteLine($"Droplet: {droplet.createPickupInfo.pickup.pickupIndex} at {droplet.transform.position}, velocity {droplet.velocity}");
    }
    Console.WriteLine($"Chat: {(Chat.Log.Count > lines ? Chat.Log.Last() : "none")}");
}

Cook(new PickupIndex(3), new PickupIndex(0), new PickupIndex(1));
Cook(new PickupIndex(0), new PickupIndex(1), new PickupIndex(2));

NetworkUser second = GameHost.JoinPlayer(2, front);
Engine.Run(1.5f);
Interactor secondInteractor = second.master.GetBodyObject().GetComponent<Interactor>();
Console.WriteLine($"Second player's prompt: {picker.GetContextString(secondInteractor)}");
picker.OnInteractionBegin(secondInteractor);
Console.WriteLine($"Menu open for the second player: {picker.menuOpen}");
