// Stand-in for the content that the game ships (the assets that the plug-in looks up and the
// Bazaar scene), and for the host's part: the network role, players joining, a fresh process.
// Art is a blank placeholder. Not the real game.
using System.Collections.Generic;
using BepInEx.Logging;
using R2API.Networking;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public static class GameContent
    {
        public const string DLC3Key = "RoR2/DLC3/DLC3.asset";
        public const string StationKey = "RoR2/DLC3/MealPrep/MealPrep.prefab";
        public const string PickupKey = "RoR2/Base/Common/GenericPickup.prefab";
        public static readonly Vector3 EntranceStatuePosition = new Vector3(-57.26f, -25.07f, -0.92f);
        public static readonly Vector3 KitchenFloorPosition = new Vector3(-141.49f, -25.00f, -20.08f);
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static ExpansionDef DLC3 => (ExpansionDef)Load(DLC3Key);

        internal static Object Load(string key)
        {
            if (key == "Prefabs/NetworkedObjects/GenericPickup") key = PickupKey;
            if (key == null) return null;
            if (!assets.TryGetValue(key, out Object asset))
            {
                asset = key == DLC3Key ? new ExpansionDef { name = "DLC3" }
                    : key == StationKey ? Station()
                    : key == PickupKey ? Pickup()
                    : null;
                if (asset) assets[key] = asset;
            }
            return asset;
        }

        internal static void Reset() => assets.Clear();

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        private static GameObject Station()
        {
            GameObject station = new GameObject("MealPrep");
            station.AddComponent<NetworkIdentity>();
            station.AddComponent<EntityStateMachine>();
            station.AddComponent<NetworkUIPromptController>();
            station.AddComponent<PickupPickerController>();
            station.AddComponent<CraftingController>();
            station.AddComponent<MealPrepController>();
            station.AddComponent<CharacterSpeechController>();
            Child(station, "mdlChef", Vector3.zero).AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.up, new Vector3(1f, 2f, 1f));
            return station.AsAsset();
        }

        private static GameObject Pickup()
        {
            GameObject pickup = new GameObject("GenericPickup");
            Child(pickup, "TierSystem", Vector3.zero);
            GameObject loop = Child(Child(Child(pickup, "FoodSystem", Vector3.zero), "Loops", Vector3.zero), "Embers", Vector3.zero);
            loop.SetActive(false);
            loop.AddComponent<ParticleSystem>();
            loop.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material { shader = new Shader() };
            return pickup.AsAsset();
        }

        // Builds a scene's content when it loads: the Bazaar has its entrance statue, lying as the
        // modelling tool left it, and a World-layer floor under the kitchen.
        internal static void BuildScene(string sceneName)
        {
            if (sceneName != "bazaar") return;
            GameObject holder = new GameObject("NewtStatue");
            holder.transform.SetPositionAndRotation(EntranceStatuePosition, Quaternion.Euler(0f, 200f, 0f));
            Child(holder, "Camera Focus", new Vector3(0f, 1.5f, 2f));
            GameObject statue = Child(holder, "mdlNewtStatue", Vector3.zero);
            statue.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            Bounds stone = new Bounds(new Vector3(0f, 0f, 1.1f), new Vector3(1.4f, 1.2f, 2.2f));
            statue.AddComponent<MeshRenderer>().localBounds = stone;
            statue.AddComponent<MeshCollider>().sharedMesh = new Mesh { name = "NewtStatueMesh", bounds = stone };
            statue.AddComponent<EntityLocator>();

            GameObject floor = new GameObject("BazaarFloor") { layer = LayerMask.NameToLayer("World") };
            floor.transform.position = KitchenFloorPosition;
            floor.AddComponent<MeshCollider>().sharedMesh = new Mesh { name = "BazaarFloorMesh", bounds = new Bounds(Vector3.down * 0.5f, new Vector3(60f, 1f, 60f)) };
        }
    }

    // The host's own calls, for the example and the tests.
    public static class GameHost
    {
        // A fresh process: every object destroyed (plug-ins unhook as they go), no network role.
        public static void Reset()
        {
            Engine.Reset();
            GameContent.Reset();
            NetworkServer.active = false;
            NetworkClient.active = false;
            NetworkingAPI.Reset();
            ManualLogSource.Lines.Clear();
            Chat.Log.Clear();
        }

        public static void StartHost() => NetworkServer.active = NetworkClient.active = true;

        public static void StartClient()
        {
            NetworkServer.active = false;
            NetworkClient.active = true;
        }

        // A player joins with Lunar Coins and items (an item given twice counts two) and a body
        // standing at the position.
        public static NetworkUser JoinPlayer(uint lunarCoins, Vector3 position, params ItemIndex[] items)
        {
            GameObject userObject = new GameObject("NetworkUser");
            Object.DontDestroyOnLoad(userObject);
            NetworkUser user = userObject.AddComponent<NetworkUser>();
            user.lunarCoins = lunarCoins;
            user.master = userObject.AddComponent<CharacterMaster>();
            Inventory inventory = userObject.AddComponent<Inventory>();
            foreach (ItemIndex item in items) inventory.GiveItem(item);

            user.master.body = new GameObject("PlayerBody");
            user.master.body.transform.position = position;
            user.master.body.AddComponent<CharacterBody>().master = user.master;
            user.master.body.AddComponent<Interactor>();
            return user;
        }

        // On a client: the station that the host network-spawned arrives with the host's netId.
        public static GameObject ReplicateStation(NetworkInstanceId netId, Vector3 position, Quaternion rotation)
        {
            GameObject station = Object.Instantiate((GameObject)GameContent.Load(GameContent.StationKey), position, rotation);
            station.GetComponent<NetworkIdentity>().netId = netId;
            return station;
        }
    }
}
