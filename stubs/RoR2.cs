// Stand-in for the game (RoR2): runs and expansions, the cooking station, players, pickups, chat,
// and the content that the game ships (assets and the Bazaar scene). Not the real game.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2.ExpansionManagement
{
    /// <summary>
    /// Imitates the game types the plug-in touches: a run holding its enabled expansions, and the
    /// station's picker, crafting and meal-prep components, whose public calls pass through the
    /// On.RoR2 hook chains. It also covers players with coins and inventories, a fixed pickup
    /// catalog, droplets, and a chat that records lines in this process.
    /// </summary>
    public sealed class ExpansionDef : Object { }
}

namespace RoR2
{
    public sealed class Run : MonoBehaviour
    {
        private readonly List<ExpansionDef> expansions = new List<ExpansionDef>();

        public static Run instance { get; private set; }

        public bool IsExpansionEnabled(ExpansionDef expansion) => expansions.Contains(expansion);

        // Stand-in call: starts a run with the given expansions on.
        public static Run Begin(params ExpansionDef[] enabled)
        {
            GameObject holder = new GameObject("Run");
            DontDestroyOnLoad(holder);
            instance = holder.AddComponent<Run>();
            instance.expansions.AddRange(enabled);
            return instance;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => GameContent.Load(path) as T;
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => strings.TryGetValue(token, out string text) ? text : token;
    }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);
    }

    public sealed class Interactor : MonoBehaviour { }

    public sealed class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    public sealed class CharacterSpeechController : MonoBehaviour { }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public string state = "Main";
        public void SetNextStateToMain() => state = "Main";
    }

    public sealed class NetworkUIPromptController : MonoBehaviour
    {
        public CharacterMaster currentParticipantMaster;
    }

    public sealed class PickupPickerController : MonoBehaviour, IInteractable
    {
        public bool menuOpen;

        // The game's prompt text; kept out of line so that Harmony can patch it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetContextString(Interactor activator) => "Prepare a Meal";

        public void OnInteractionBegin(Interactor activator) =>
            On.RoR2.PickupPickerController.Chain((self, a) =>
            {
                CharacterBody body = a ? a.GetComponent<CharacterBody>() : null;
                self.GetComponent<NetworkUIPromptController>().currentParticipantMaster = body ? body.master : null;
                self.menuOpen = true;
            })(this, activator);
    }

    public sealed class CraftingController : MonoBehaviour
    {
        public PickupIndex[] ingredients = new PickupIndex[0];
        public PickupIndex result = PickupIndex.none;
        public int quantity = 1;

        // Stand-in call for the player's pick in the menu.
        public void Pick(PickupIndex pickedResult, int pickedQuantity, params PickupIndex[] pickedIngredients)
        {
            result = pickedResult;
            quantity = pickedQuantity;
            ingredients = pickedIngredients;
        }

        public void OnConfirmServer() =>
            On.RoR2.CraftingController.Chain(self =>
            {
                self.GetComponent<PickupPickerController>().menuOpen = false;
                CharacterMaster master = self.GetComponent<NetworkUIPromptController>().currentParticipantMaster;
                GameObject body = master ? master.GetBodyObject() : null;
                self.GetComponent<MealPrepController>().BeginCookingServer(body ? body.GetComponent<Interactor>() : null,
                    self.ingredients, self.result, self.quantity);
            })(this);
    }

    public sealed class MealPrepController : MonoBehaviour
    {
        // The game's craft: one item per ingredient leaves the actor's inventory and the station
        // starts cooking.
        public void BeginCookingServer(Interactor actor, PickupIndex[] ingredients, PickupIndex reward, int quantity) =>
            On.RoR2.MealPrepController.Chain((self, a, picked, r, q) =>
            {
                // This body ignores reward and quantity and creates nothing, so any droplet or
                // chat line comes from the hooks. In the game, the station goes on to produce the
                // meal.
                Inventory inventory = a.GetComponent<CharacterBody>().inventory;
                foreach (PickupIndex pickup in picked) inventory.RemoveItem(PickupCatalog.GetPickupDef(pickup).itemIndex);
                self.GetComponent<EntityStateMachine>().state = "Cooking";
            })(this, actor, ingredients, reward, quantity);
    }

    public sealed class CharacterMaster : MonoBehaviour
    {
        internal GameObject body;
        public GameObject GetBodyObject() => body;
    }

    public sealed class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;
        public Inventory inventory => master ? master.GetComponent<Inventory>() : null;
    }

    public sealed class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();

        public int GetItemCount(ItemIndex item) => counts.TryGetValue(item, out int n) ? n : 0;
        public void GiveItem(ItemIndex item, int count = 1) => counts[item] = GetItemCount(item) + count;
        public void RemoveItem(ItemIndex item, int count = 1) => counts[item] = Math.Max(0, GetItemCount(item) - count);
    }

    public sealed class NetworkUser : MonoBehaviour
    {
        private static readonly List<NetworkUser> instances = new List<NetworkUser>();

        public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList { get; } = instances.AsReadOnly();
        public uint lunarCoins;
        public CharacterMaster master;

        public void DeductLunarCoins(uint count) => lunarCoins -= Math.Min(count, lunarCoins);

        private void Awake() => instances.Add(this);
        private void OnDestroy() => instances.Remove(this);
    }

    public static class Util
    {
        public static NetworkUser LookUpBodyNetworkUser(GameObject bodyObject)
        {
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return body ? NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u.master == body.master) : null;
        }
    }

    public enum ItemIndex
    {
        None = -1
    }

    public struct PickupIndex
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static PickupIndex none => new PickupIndex(-1);
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => $"PickupIndex({value})";
    }

    public sealed class PickupDef
    {
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public static class PickupCatalog
    {
        // Pickups 0 to 3 are items 0 to 3; pickup 4 is an equipment.
        public const int EquipmentPickup = 4;

        /// <summary>
        /// A fixed catalog of five pickups stands in for the game's catalog, which is built from
        /// loaded content. Any index outside 0 to 4 gives null.
        /// </summary>
        public static PickupDef GetPickupDef(PickupIndex pickup) =>
            pickup.value < 0 || pickup.value > EquipmentPickup ? null
            : new PickupDef { itemIndex = pickup.value == EquipmentPickup ? ItemIndex.None : (ItemIndex)pickup.value };
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool ignoreArtifactBasedPickupReplacements;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; ignoreArtifactBasedPickupReplacements = false; }
    }

    public sealed class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public Vector3 position;
            public Quaternion rotation;
        }
    }

    public sealed class PickupDropletController : MonoBehaviour
    {
        public GenericPickupController.CreatePickupInfo createPickupInfo;
        public Vector3 velocity;

        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo info, Vector3 position, Vector3 velocity)
        {
            GameObject droplet = new GameObject("PickupDroplet");
            droplet.transform.position = position;
            PickupDropletController controller = droplet.AddComponent<PickupDropletController>();
            controller.createPickupInfo = info;
            controller.velocity = velocity;
        }
    }

    public class ChatMessageBase
    {
        public virtual string ConstructChatString() => "";
    }

    public static class Chat
    {
        // Every line shown in chat.
        public static List<string> Log { get; } = new List<string>();

        public static void SendBroadcastChat(ChatMessageBase message)
        {
            // Only adds the line to Log and this process's console. The game's broadcast goes out
            // to every client over the network.
            string line = message.ConstructChatString();
            Log.Add(line);
            Console.WriteLine($"[Chat] {line}");
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public override string ConstructChatString() => Language.GetString(baseToken);
        }
    }
}
