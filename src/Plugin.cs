/*
 * Adds a cooking station to the Bazaar scene. The host spawns the game's networked MealPrep prefab
 * at a fixed point, and every peer then finds it by distance, hides its chef model, and dresses it
 * with a cloned stone Newt statue, a trigger sphere and a particle-and-light aura. Three On hooks
 * gate the vanilla flow: opening the picker menu, confirming the craft and BeginCookingServer.
 * Each checks a shared per-visit cook cap and a Lunar Coin fee that grows geometrically with
 * completedCooks. The host owns that count and broadcasts a KitchenStateSync after each cook and
 * whenever the cap changes, while clients poll with KitchenStateRequest until a snapshot arrives
 * and then use the host's fee and cap. Scene loads reset all per-visit state, and a Harmony
 * postfix rewrites the interaction prompt with the current price or a closed notice.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ExpansionManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace NewtsKitchen
{
    /// <summary>
    /// The plugin loads only after the R2API language and networking modules, whose LanguageAPI and
    /// NetworkingAPI calls Awake makes.
    /// </summary>
    [BepInPlugin(GUID, "Newt's Kitchen — Featuring the Grilling Goober", VERSION)]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.networking")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.welmetro.newtskitchen";
        public const string VERSION = "0.1.13";
        private const string Prefix = "[NewtsKitchen] ";
        /// <summary>
        /// World point where the host spawns the MealPrep, and the centre of the 3.5 m search in
        /// AttachPresentationToNearbyChef. DesiredPosition adds each peer's own Placement offsets,
        /// so a client whose offsets differ from the host's by more than 3.5 m will not find the
        /// spawned station.
        /// </summary>
        private static readonly Vector3 CookingPosition = new Vector3(-141.49f, -24.90f, -20.08f);

        /// <summary>
        /// All settings are bound in Awake and read through .Value at each use rather than cached
        /// in fields.
        /// </summary>
        private ConfigEntry<int> startingCost;
        private ConfigEntry<float> costMultiplier;
        private ConfigEntry<int> cookingLimitPerPlayer;
        private ConfigEntry<bool> flavorText;
        private ConfigEntry<bool> verbose;
        private ConfigEntry<float> offsetX;
        private ConfigEntry<float> offsetY;
        private ConfigEntry<float> offsetZ;
        private ConfigEntry<float> rotationY;
        private ConfigEntry<float> statueHeight;
        private ConfigEntry<float> statueFacingOffset;
        private ConfigEntry<float> statuePitch;
        private ConfigEntry<float> statueScale;
        private ConfigEntry<bool> solidStatue;
        private ConfigEntry<float> statueYawCorrection;
        private ConfigEntry<float> statueRollCorrection;
        private ConfigEntry<bool> preserveSourceUpright;
        private ConfigEntry<bool> aimOutputAtCustomer;
        private ConfigEntry<float> uprightWorldYaw;
        private ConfigEntry<float> uprightFootGap;
        private ConfigEntry<float> uprightVisualYawCorrection;
        private ConfigEntry<float> uprightMissingMeshLowering;
        private ConfigEntry<float> groundEmbedDepth;
        private ConfigEntry<float> fallbackGroundLowering;
        private ConfigEntry<float> foodAuraScaleXZ;
        private ConfigEntry<float> foodAuraScaleY;
        private ConfigEntry<float> foodAuraBaseOffset;
        private ConfigEntry<float> foodAuraSideOffset;
        private ConfigEntry<float> foodAuraForwardOffset;
        private ConfigEntry<float> outputYawOffset;
        private ConfigEntry<float> fallbackDropYawCorrection;
        private ConfigEntry<float> glowRange;
        private ConfigEntry<float> glowIntensity;
        private ConfigEntry<float> outputForwardDistance;
        private ConfigEntry<float> outputHeight;
        private ConfigEntry<float> outputForwardSpeed;
        private ConfigEntry<float> outputUpSpeed;
        private ConfigEntry<float> pickupSideClearance;
        private ConfigEntry<float> pickupTopClearance;
        private ConfigEntry<float> cookingDelay;
        /// <summary>
        /// -1 means nothing has been broadcast this visit. GetSharedCookingLimit returns at least 1
        /// or int.MaxValue, so the host's first Update poll always differs and triggers a
        /// broadcast.
        /// </summary>
        private int lastBroadcastCap = -1;
        /// <summary>
        /// Set before the first patch attempt, so the prompt postfix is tried at most once per
        /// plugin lifetime even across Bazaar visits. The patch lands on the interactable type's
        /// method, not on one instance.
        /// </summary>
        private bool contextPatchAttempted;
        /// <summary>
        /// A Harmony instance used only for the prompt postfix, so OnDestroy can unpatch just that
        /// postfix.
        /// </summary>
        private Harmony contextHarmony;
        /// <summary>
        /// Language tokens registered in Awake. InterceptCooking picks one at random per successful
        /// cook when flavor text is on.
        /// </summary>
        private readonly string[] sayings = new[] {
            "NK_GOOBER_LINE_0",
            "NK_GOOBER_LINE_1",
            "NK_GOOBER_LINE_2",
            "NK_GOOBER_LINE_3",
            "NK_GOOBER_LINE_4",
            "NK_GOOBER_LINE_5",
            "NK_GOOBER_LINE_6",
            "NK_GOOBER_LINE_7",
            "NK_GOOBER_LINE_8",
            "NK_GOOBER_LINE_9",
            "NK_GOOBER_LINE_10",
            "NK_GOOBER_LINE_11",
            "NK_GOOBER_LINE_12"
        };
        /// <summary>
        /// Successful cooks this visit. On the host it is authoritative and only InterceptCooking
        /// increments it. On a client it mirrors the last accepted snapshot.
        /// </summary>
        private int completedCooks;
        /// <summary>
        /// Highest player count GetSharedCookingLimit has seen this visit. The cap is computed from
        /// this peak, so it does not drop when players leave.
        /// </summary>
        private int mostPlayersThisVisit;
        /// <summary>
        /// Client-side flag that a KitchenStateSync for the current kitchen was accepted. Until it
        /// is set, a client shows a syncing prompt and CanCookMore is false.
        /// </summary>
        private bool hasHostKitchenState;
        /// <summary>
        /// Host-supplied next fee and cap, read by CurrentCost and GetSharedCookingLimit on a
        /// client once hasHostKitchenState is true.
        /// </summary>
        private int hostNextFee;
        private int hostCookLimit;
        /// <summary>
        /// Time.time thresholds throttling the client's state requests and the host's cap polling
        /// in Update.
        /// </summary>
        private float nextStateRequestTime;
        private float nextHostCapPollTime;
        /// <summary>
        /// Ensures the host spawns at most one MealPrep per scene load, even when both
        /// BootstrapExistingScene and OnSceneLoaded run SetupBazaar for the same scene.
        /// </summary>
        private bool sceneSpawnAttempted;
        /// <summary>
        /// The live MealPrepController found near DesiredPosition. It is null until
        /// AttachPresentationToNearbyChef succeeds, and while null, Update, the network handlers
        /// and BroadcastKitchenState do nothing.
        /// </summary>
        private MealPrepController currentKitchen;
        /// <summary>
        /// Static handle used by the static network handlers and the Harmony postfix to reach this
        /// instance's state and settings.
        /// </summary>
        private static Plugin _instance;

        /// <summary>
        /// Binds every setting, registers the chat tokens and both network message types, and
        /// installs the three On hooks and the sceneLoaded handler. It also starts a bootstrap
        /// coroutine for the case where the Bazaar is already the active scene.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            // CurrentCost treats negative values as 0, so a setting of 0 makes every cook free.
            startingCost = Config.Bind("Pricing", "StartingLunarCoinCost", 5,
                "Lunar Coins required for the first successful cook during a Bazaar visit.");
            // CurrentCost clamps this to at least 1, so the price never falls between cooks. With
            // defaults 5 and 2.5, cook 1 costs ceil(5)=5, cook 2 costs ceil(12.5)=13 and cook 3
            // costs ceil(31.25)=32.
            costMultiplier = Config.Bind("Pricing", "CostMultiplier", 2.5f,
                "Cost per successful cook = ceil(base * multiplier ^ completed cooks). Resets each Bazaar visit.");
            // GetSharedCookingLimit multiplies this by the peak player count. With the default 3
            // and two players the cap is 6, and it stays 6 after one of them leaves.
            cookingLimitPerPlayer = Config.Bind("Cooking", "SharedCookLimitPerPlayer", 3,
                "Shared maximum successful cooks per Bazaar visit = this number * the number of players. Example: 3 players and a setting of 3 allow 9 cooks total, pooled across the entire team. 0 disables the cooking limit. Players joining during a visit can increase the limit; leaving does not reduce an already-granted allowance.");
            flavorText = Config.Bind("Dialogue", "EnableFlavorText", true, "Broadcast the Grilling Goober's randomized snide remarks after successful cooking.");
            verbose = Config.Bind("Debug", "VerboseLogging", true, "Log initialization and transaction details for this experimental build.");
            // These three are added to CookingPosition by DesiredPosition, which both the host
            // spawn and every peer's station search use.
            offsetX = Config.Bind("Placement", "OffsetX", 0f, "Fine tune statue position relative to the F9 marker.");
            offsetY = Config.Bind("Placement", "OffsetY", 0f, "Fine tune statue base height.");
            offsetZ = Config.Bind("Placement", "OffsetZ", 0f, "Fine tune statue position relative to the F9 marker.");
            // Yaw of the spawned MealPrep itself. The statue turns through its own settings, and
            // cooked items launch from ShopFacing, not from this rotation.
            rotationY = Config.Bind("Placement", "RotationY", 130f, "Base MealPrep orientation, in degrees. The decorative goober has its own facing offset.");
            statueHeight = Config.Bind("Appearance", "StatueHeight", 1.05f,
                "Raise the stone model relative to the MealPrep pivot. Increase if its paws are buried.");
            statueFacingOffset = Config.Bind("Appearance", "StatueFacingOffset", 165f,
                "Rotate ONLY the visible statue around its local Y axis, independently of the pickup launch direction.");
            statuePitch = Config.Bind("Appearance", "StatuePitch", 0f,
                "Optional forward/back tilt in degrees; leave at 0 unless needed.");
            statueYawCorrection = Config.Bind("Appearance", "StatueYawCorrection", 180f,
                "Additional horizontal turn applied after StatueFacingOffset. 180 reverses the v0.1.2 facing.");
            statueRollCorrection = Config.Bind("Appearance", "StatueRollCorrection", -55f,
                "Straighten the visibly sideways stone about its local forward axis. Adjust if the feet still lean.");
            statueScale = Config.Bind("Appearance", "StatueScale", 1.32f,
                "Size multiplier for the stone model. v0.1.9 defaults to roughly 1.5x the previous in-game Grilling Goober size.");
            solidStatue = Config.Bind("Appearance", "SolidStatue", true,
                "Keep the vanilla Newt stone MeshCollider on the cloned Goober. This makes the stone physically solid while retaining its exact original collision shape, scaled with the stone.");
            // Chooses between the two statue placement paths in TryAddStatueVisual. When true, the
            // pitch, roll, facing and yaw-correction settings above are not read.
            preserveSourceUpright = Config.Bind("Appearance", "PreserveSourceUpright", true,
                "Use a naturally upright vanilla Newt statue pose; ignores legacy pitch, roll, and extra-yaw correction settings.");
            // ShopFacing turns this compass yaw into a horizontal vector. It drives both the
            // upright statue's turn and the base launch direction for cooked items.
            uprightWorldYaw = Config.Bind("Appearance", "UprightWorldYaw", 40f,
                "Compass yaw of the Goober's FRONT in the Bazaar (degrees; 0=+Z, 90=+X). Default faces the shop/Seer area.");
            uprightFootGap = Config.Bind("Appearance", "UprightFootGap", 0.06f,
                "Gap between the statue's lowest visible mesh point and the alcove floor in upright mode. 0=sits on floor.");
            uprightVisualYawCorrection = Config.Bind("Appearance", "UprightVisualYawCorrection", 45f,
                "Extra clockwise turn for the visible upright statue in degrees. Default +45; try -45 if it faces farther away. Does not change cooked-item direction.");
            uprightMissingMeshLowering = Config.Bind("Appearance", "UprightMissingMeshLowering", 0.65f,
                "Legacy fallback if model has no usable mesh renderer; no longer controls the regular ground snap.");
            // TryAddStatueVisual subtracts this from the floor height it targets. Negative values
            // count as 0.
            groundEmbedDepth = Config.Bind("Appearance", "GroundEmbedDepth", 0.10f,
                "Lower the model this many meters into the ACTUAL sloped Bazaar ground. 0 = mesh base on floor; try 0.2 if a tiny gap remains.");
            fallbackGroundLowering = Config.Bind("Appearance", "GroundFallbackLowering", 0.65f,
                "If no Bazaar floor collider can be detected, lower the statue mesh this far below the cooking station Y rather than leaving it floating.");
            // TryInstallCookedPickupLoops clamps both aura scales to 0.1..10. The horizontal value
            // is used for both X and Z.
            foodAuraScaleXZ = Config.Bind("Cooked Item Aura", "AuraHorizontalScale", 6.4f,
                "Scale of the borrowed cooked-item particle loops around the Grilling Goober (same horizontal scale as Beggar & Bouncer).");
            foodAuraScaleY = Config.Bind("Cooked Item Aura", "AuraVerticalScale", 7.1f,
                "Vertical scale of the cooked-item particle loops (same vertical scale as Beggar & Bouncer).");
            foodAuraBaseOffset = Config.Bind("Cooked Item Aura", "AuraBaseOffset", -0.18f,
                "Height relative to the grounded stone's lowest mesh point. Negative places the aura origin below the paws.");
            foodAuraSideOffset = Config.Bind("Cooked Item Aura", "AuraSideOffset", 0f,
                "Optional horizontal adjustment of the particle effect (world X direction).");
            foodAuraForwardOffset = Config.Bind("Cooked Item Aura", "AuraForwardOffset", 0f,
                "Optional depth adjustment of the particle effect (world Z direction).");
            glowRange = Config.Bind("Appearance", "GlowRange", 10.5f,
                "Radius of the warm orange/red fire light.");
            glowIntensity = Config.Bind("Appearance", "GlowIntensity", 5f,
                "Brightness of the warm fire light.");
            // FinishCookingAfterDelay clamps this to 0..10 seconds.
            cookingDelay = Config.Bind("Cooking", "OutputDelaySeconds", 1.0f, "Delay after payment/ingredient consumption before the cooked result appears. 0=immediate; max 10 seconds.");
            // GetClearCookedPickupOrigin uses this as the fallback release offset and as the
            // minimum distance from the stone's collider centre.
            outputForwardDistance = Config.Bind("Cooking", "OutputForwardDistance", 1.85f, "Minimum release distance measured from the statue collider center toward the open floor; actual release automatically clears the mesh.");
            pickupSideClearance = Config.Bind("Cooking", "PickupColliderSideClearance", 0.65f, "Extra horizontal distance beyond the enlarged stone mesh before cooked items spawn.");
            pickupTopClearance = Config.Bind("Cooking", "PickupColliderTopClearance", 0.45f, "Extra vertical height above the real stone collision bounds before cooked items spawn.");
            outputYawOffset = Config.Bind("Cooking", "OutputYawOffset", 0f, "Extra horizontal offset for cooked item launch in degrees (positive turns right).");
            fallbackDropYawCorrection = Config.Bind("Cooking", "FallbackDropYawCorrection", 35f,
                "Rotate the DEFAULT fallback pickup direction horizontally (degrees, positive toward world +X) to send food farther to the right/open shop floor. Does not change customer-aimed drops. Added in v0.1.8; change this alone if the fallback still misses the floor.");
            // FinishCookingAfterDelay aims at the customer only when they are more than 0.5 m away
            // and within 80 degrees of the base launch direction.
            aimOutputAtCustomer = Config.Bind("Cooking", "AimOutputAtCustomer", true,
                "Launch toward the player who confirmed the craft, when they stand in front of the statue; otherwise launch outward toward the shop.");
            outputHeight = Config.Bind("Cooking", "OutputHeight", 2.7f, "Height of the cooked item release point above the MealPrep pivot.");
            outputForwardSpeed = Config.Bind("Cooking", "OutputForwardSpeed", 10.25f, "Horizontal speed of the cooked item toward the open shop floor.");
            outputUpSpeed = Config.Bind("Cooking", "OutputUpSpeed", 7.0f, "Vertical launch speed of the cooked item.");

            // Language tokens
            LanguageAPI.Add("NK_NAME", "The Grilling Goober");
            LanguageAPI.Add("NK_GOOBER_LINE_0", "The Grilling Goober: I wouldn't eat that. But I'm not the one paying.");
            LanguageAPI.Add("NK_GOOBER_LINE_1", "The Grilling Goober: Really? Outsiders have such strange tastes.");
            LanguageAPI.Add("NK_GOOBER_LINE_2", "The Grilling Goober: I've cooked for creatures with six stomachs. You're somehow worse.");
            LanguageAPI.Add("NK_GOOBER_LINE_3", "The Grilling Goober: A culinary crime. At least the coins are real.");
            LanguageAPI.Add("NK_GOOBER_LINE_4", "The Grilling Goober: The boss says I can't serve that. Fortunately, he's not looking.");
            LanguageAPI.Add("NK_GOOBER_LINE_5", "The Grilling Goober: Finally, something that almost looks edible.");
            LanguageAPI.Add("NK_GOOBER_LINE_6", "The Grilling Goober: I don't ask what goes into it. You shouldn't either.");
            LanguageAPI.Add("NK_GOOBER_LINE_7", "The Grilling Goober: Next time, try something with less... screaming.");
            LanguageAPI.Add("NK_GOOBER_LINE_8", "The Grilling Goober: Newt insists I call this fine dining. I disagree.");
            LanguageAPI.Add("NK_GOOBER_LINE_9", "The Grilling Goober: You're paying extra for the ambience. Don't look around.");
            LanguageAPI.Add("NK_GOOBER_LINE_10", "The Grilling Goober: And they say *my* cooking is questionable.");
            LanguageAPI.Add("NK_GOOBER_LINE_11", "The Grilling Goober: No refunds. Especially not after tasting.");
            LanguageAPI.Add("NK_GOOBER_LINE_12", "The Grilling Goober: Don't mind the crunch. I sometimes put Lunar Coins in for extra flavour.");

            // Both message types are registered so Update and BroadcastKitchenState can send them.
            NetworkingAPI.RegisterMessageType<KitchenStateSync>();
            NetworkingAPI.RegisterMessageType<KitchenStateRequest>();
            contextHarmony = new Harmony("com.welmetro.newtskitchen.contexttext");
            // Every hook passes straight to the original for any station that IsOurKitchen
            // rejects.
            On.RoR2.PickupPickerController.OnInteractionBegin += InterceptMenuOpen;
            On.RoR2.CraftingController.OnConfirmServer += GuardConfirm;
            On.RoR2.MealPrepController.BeginCookingServer += InterceptCooking;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Covers a plugin that loads while the Bazaar is already active, when no sceneLoaded
            // event will arrive for that scene.
            StartCoroutine(BootstrapExistingScene());
            Logger.LogInfo($"{Prefix}v{VERSION} loaded. Waiting for Bazaar / Alloyed Collective.");
        }

        /// <summary>
        /// Undoes what Awake installed. The Harmony unpatch is wrapped so that a failure there
        /// still lets the hook removals run.
        /// </summary>
        private void OnDestroy()
        {
            // Clears the static only if it still refers to this instance.
            if (_instance == this)
            {
                _instance = null;
            }
            SceneManager.sceneLoaded -= OnSceneLoaded;
            try { contextHarmony?.UnpatchSelf(); } catch { }
            On.RoR2.PickupPickerController.OnInteractionBegin -= InterceptMenuOpen;
            On.RoR2.CraftingController.OnConfirmServer -= GuardConfirm;
            On.RoR2.MealPrepController.BeginCookingServer -= InterceptCooking;
        }

        /// <summary>
        /// Keeps host and clients agreeing on fee and cap while a kitchen exists in the Bazaar.
        /// </summary>
        private void Update()
        {
            if (!IsBazaar() || !currentKitchen)
            {
                return;
            }

            // On the host, the cap is polled once per second because a joining player raises it
            // without any cook happening. A broadcast goes out only when the cap differs from the
            // last value sent.
            if (NetworkServer.active)
            {
                if (Time.time < nextHostCapPollTime)
                {
                    return;
                }

                nextHostCapPollTime = Time.time + 1f;
                if (GetSharedCookingLimit() != lastBroadcastCap)
                {
                    BroadcastKitchenState();
                }
            }
            else if (NetworkClient.active && Time.time >= nextStateRequestTime)
            {
                // A client asks every 2 s until the first snapshot arrives, then every 10 s as a
                // refresh.
                nextStateRequestTime = Time.time + (hasHostKitchenState ? 10f : 2f);
                NetworkIdentity identity = currentKitchen.GetComponent<NetworkIdentity>();
                // Requests carry the kitchen's netId, so the host ignores requests that name a
                // different station.
                if (identity)
                {
                    new KitchenStateRequest(identity.netId).Send(NetworkDestination.Server);
                    if (verbose.Value && !hasHostKitchenState)
                    {
                        Logger.LogInfo($"[NewtsKitchen] Requested initial server kitchen price/cap snapshot for {identity.netId}");
                    }
                }
            }
        }

        /// <summary>
        /// Host side of a state request. It answers only when the netId matches its own current
        /// kitchen, and it answers by broadcasting to all clients rather than replying to the asker
        /// alone.
        /// </summary>
        internal static void HandleKitchenStateRequest(NetworkInstanceId kitchenId)
        {
            if (_instance == null || !NetworkServer.active || !IsBazaar())
            {
                return;
            }

            NetworkIdentity identity = _instance.currentKitchen
                ? _instance.currentKitchen.GetComponent<NetworkIdentity>()
                : null;
            if (!identity || !identity.netId.Equals(kitchenId))
            {
                return;
            }

            _instance.BroadcastKitchenState();
        }

        /// <summary>
        /// Client side of the sync. The NetworkServer.active check makes the host ignore its own
        /// broadcasts.
        /// </summary>
        internal static void ReceiveKitchenState(NetworkInstanceId kitchenId, int cooks, int limit, int nextFee)
        {
            if (_instance == null || NetworkServer.active || !IsBazaar())
            {
                return;
            }

            NetworkIdentity identity = _instance.currentKitchen
                ? _instance.currentKitchen.GetComponent<NetworkIdentity>()
                : null;
            // Snapshots for any other station are dropped, including those arriving before this
            // client has attached its kitchen.
            if (!identity || !identity.netId.Equals(kitchenId))
            {
                return;
            }

            if (_instance.hasHostKitchenState && cooks < _instance.completedCooks)
            {
                // Prevent a late packet from regressing the local Lunar Coin UI.
                return;
            }

            // Clamping keeps every mirrored value non-negative, which CanAfford relies on when it
            // casts the fee to ulong.
            _instance.completedCooks = Mathf.Max(0, cooks);
            _instance.hostCookLimit = Mathf.Max(0, limit);
            _instance.hostNextFee = Mathf.Max(0, nextFee);
            _instance.hasHostKitchenState = true;

            if (_instance.verbose.Value)
            {
                _instance.Logger.LogInfo($"[NewtsKitchen] Received host kitchen state: {cooks}/{limit} cooks, next fee {nextFee} Lunar Coins.");
            }
        }

        /// <summary>
        /// Sends the host's count, cap and next fee to all clients. After a cook, completedCooks
        /// has already been incremented, so the fee sent is the price of the following cook.
        /// </summary>
        private void BroadcastKitchenState()
        {
            if (!NetworkServer.active || !IsBazaar() || !currentKitchen)
            {
                return;
            }

            NetworkIdentity identity = currentKitchen.GetComponent<NetworkIdentity>();
            if (!identity)
            {
                return;
            }

            int limit = GetSharedCookingLimit();
            int fee = CurrentCost();
            // Recorded so Update's once-a-second poll can tell when the cap has changed since this
            // broadcast.
            lastBroadcastCap = limit;
            new KitchenStateSync(identity.netId, completedCooks, limit, fee)
                .Send(NetworkDestination.Clients);

            if (verbose.Value)
            {
                Logger.LogInfo($"[NewtsKitchen] Broadcast kitchen state: {completedCooks}/{limit} cooks, next fee={fee}");
            }
        }

        /// <summary>
        /// Case-insensitive match on the active scene's name. Every hook, handler and coroutine
        /// uses it to stay inert in other scenes.
        /// </summary>
        private static bool IsBazaar()
        {
            return SceneManager.GetActiveScene().name.Equals("bazaar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With all offsets at 0 this is exactly CookingPosition.
        /// </summary>
        private Vector3 DesiredPosition()
        {
            return CookingPosition + new Vector3(offsetX.Value, offsetY.Value, offsetZ.Value);
        }

        /// <summary>
        /// Resets all per-visit state on every scene load, not only Bazaar loads, so each Bazaar
        /// entry starts at the first-cook fee with the cap rebuilt from the current player count.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            completedCooks = 0;
            mostPlayersThisVisit = 0;
            hasHostKitchenState = false;
            hostNextFee = 0;
            hostCookLimit = 0;
            nextStateRequestTime = 0f;
            nextHostCapPollTime = 0f;
            lastBroadcastCap = -1;
            sceneSpawnAttempted = false;
            // Dropping the old reference keeps Update and the handlers idle until the new scene's
            // station is attached.
            currentKitchen = null;
            if (scene.name.Equals("bazaar", StringComparison.OrdinalIgnoreCase))
            {
                StartCoroutine(SetupBazaar());
            }
        }

        private IEnumerator BootstrapExistingScene()
        {
            // Handles late plugin initialization while the Bazaar is already
            // the active scene.
            yield return new WaitForSeconds(2f);
            // If OnSceneLoaded also started SetupBazaar, sceneSpawnAttempted prevents a second
            // spawn and the KitchenMarker check prevents a second dressing.
            if (IsBazaar())
            {
                yield return SetupBazaar();
            }
        }

        /// <summary>
        /// The host spawns the station once. Then every peer retries attaching the presentation up
        /// to 50 times, 0.4 s apart (about 20 s), stopping as soon as currentKitchen is set.
        /// </summary>
        private IEnumerator SetupBazaar()
        {
            yield return new WaitForSeconds(2.5f);
            // The scene is re-checked after the wait because the player may have left the Bazaar
            // in the meantime.
            if (!IsBazaar())
            {
                yield break;
            }

            if (NetworkServer.active && !sceneSpawnAttempted)
            {
                sceneSpawnAttempted = true;
                // A spawn exception is logged rather than thrown, so the attach loop below still
                // runs.
                try
                {
                    SpawnVanillaChefLogic();
                }
                catch (Exception e)
                {
                    Logger.LogError($"[NewtsKitchen] Spawn failed: {e}");
                }
            }

            // Bazaar can rebuild the collective interactable several
            // seconds after the scene raises sceneLoaded. Poll briefly until
            // we can safely attach the statue/UI to the actual live object.
            for (int installAttempt = 0; installAttempt < 50 && IsBazaar(); installAttempt++)
            {
                try
                {
                    AttachPresentationToNearbyChef();
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"[NewtsKitchen] Presentation install failed: {e.Message}");
                }

                // Stops retrying once a station is bound. A pass that binds nothing keeps the loop
                // going until its 50 attempts run out or the scene changes.
                if (currentKitchen)
                {
                    yield break;
                }

                yield return new WaitForSeconds(0.4f);
            }
        }

        /// <summary>
        /// Host only. Loads the expansion definition and the MealPrep prefab by address,
        /// instantiates one copy at DesiredPosition with yaw rotationY, and network-spawns it so
        /// clients receive the same object.
        /// </summary>
        private void SpawnVanillaChefLogic()
        {
            if (!Run.instance)
            {
                Logger.LogWarning("[NewtsKitchen] Run isn't available, skipped.");
                return;
            }

            ExpansionDef alloyedCollective = Addressables.LoadAssetAsync<ExpansionDef>("RoR2/DLC3/DLC3.asset").WaitForCompletion();
            // No station is spawned in runs where that expansion is not enabled.
            if (!alloyedCollective || !Run.instance.IsExpansionEnabled(alloyedCollective))
            {
                Logger.LogInfo("[NewtsKitchen] Alloyed Collective is not enabled; kitchen omitted.");
                return;
            }

            GameObject source = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/MealPrep/MealPrep.prefab").WaitForCompletion();
            if (!source)
            {
                Logger.LogError("[NewtsKitchen] MealPrep.prefab wasn't found.");
                return;
            }

            GameObject spawned = Object.Instantiate(source, DesiredPosition(), Quaternion.Euler(0f, rotationY.Value, 0f));
            spawned.name = "NK_GrillingGoober_CookingController";
            // The hooks target both of these controllers. An incomplete clone is destroyed before
            // NetworkServer.Spawn, so it is never sent to clients.
            if (!spawned.GetComponent<MealPrepController>() || !spawned.GetComponent<CraftingController>())
            {
                Logger.LogError("[NewtsKitchen] DLC3 cooking components missing; removing incomplete spawn.");
                Destroy(spawned);
                return;
            }
            NetworkServer.Spawn(spawned);
            Logger.LogInfo($"[NewtsKitchen] Spawned vanilla networked MealPrep at {spawned.transform.position}");
        }

        /// <summary>
        /// Runs on host and clients. It takes the first MealPrepController within 3.5 m of
        /// DesiredPosition as the kitchen and, if that station has no KitchenMarker yet, marks and
        /// dresses it. IsOurKitchen and the prompt postfix test for this marker, so other MealPrep
        /// stations keep vanilla behaviour.
        /// </summary>
        private void AttachPresentationToNearbyChef()
        {
            if (!IsBazaar())
            {
                return;
            }

            foreach (MealPrepController chef in FindObjectsOfType<MealPrepController>())
            {
                if (!chef || Vector3.Distance(chef.transform.position, DesiredPosition()) > 3.5f)
                {
                    continue;
                }

                // Assigned before the marker check, so an already dressed station still becomes
                // the current kitchen and ends SetupBazaar's retry loop.
                currentKitchen = chef;
                if (chef.GetComponent<KitchenMarker>())
                {
                    return;
                }
                // The marker is added before the statue is built because TryAddStatueVisual
                // records the solid stone colliders on it.
                chef.gameObject.AddComponent<KitchenMarker>();

                Transform characterMesh = chef.transform.Find("mdlChef");
                if (characterMesh)
                {
                    // Disable only the chef model, never the controllers/interactable.
                    characterMesh.gameObject.SetActive(false);
                }
                // Any behaviour on the station whose type name contains CharacterSpeech is
                // disabled.
                foreach (MonoBehaviour behaviour in chef.GetComponents<MonoBehaviour>())
                {
                    if (behaviour && behaviour.GetType().FullName.Contains("CharacterSpeech"))
                    {
                        behaviour.enabled = false;
                    }
                }

                // Order matters: AddCookedPickupAura finds the statue by name to anchor under its
                // mesh, so the statue must exist first.
                TryAddStatueVisual(chef.transform);
                AddInteractionCollider(chef.transform);
                AddCookedPickupAura(chef.transform);
                Logger.LogInfo($"[NewtsKitchen] Grilling Goober visual and interaction installed at {chef.transform.position}");
                TryPatchContextText(chef.gameObject);
                // Only the host broadcasts here. Clients get their first snapshot through Update's
                // polling.
                if (NetworkServer.active)
                {
                    BroadcastKitchenState();
                }
                return;
            }
        }

        // Direction the standing goober should READ as facing in the Bazaar.
        private Vector3 ShopFacing()
        {
            // With the default yaw of 40 this is about (0.64, 0, 0.77).
            return Quaternion.Euler(0f, uprightWorldYaw.Value, 0f) * Vector3.forward;
        }

        /// <summary>
        /// Clones the active mdlNewtStatue nearest a fixed scene point and parents the clone to the
        /// station. It then either turns the clone to face the shop and sets it on the floor
        /// (upright mode) or applies legacy local pitch, yaw and roll. Scripts and colliders on the
        /// clone are disabled, and in solid mode each mesh collider is rebuilt as a separate
        /// unparented object.
        /// </summary>
        private void TryAddStatueVisual(Transform parent)
        {
            Transform source = null;
            float best = Mathf.Infinity;
            // Candidates are ranked by squared distance to this fixed point, which gives the same
            // order as plain distance.
            Vector3 anchor = new Vector3(-57.26f, -25.07f, -0.92f);
            foreach (Transform candidate in FindObjectsOfType<Transform>(true))
            {
                // Skips copies already under the station, inactive objects, and objects belonging
                // to any scene other than the active one.
                if (!candidate || candidate.name != "mdlNewtStatue" || candidate.IsChildOf(parent) ||
                    !candidate.gameObject.activeInHierarchy ||
                    candidate.gameObject.scene != SceneManager.GetActiveScene())
                {
                    continue;
                }

                float d = Vector3.SqrMagnitude(candidate.position - anchor);
                if (d < best)
                {
                    best = d;
                    source = candidate;
                }
            }

            if (!source)
            {
                Logger.LogWarning("[NewtsKitchen] No active Bazaar entrance mdlNewtStatue was found; invisible cooking UI remains.");
                return;
            }

            GameObject visual = Object.Instantiate(source.gameObject, parent, false);
            visual.name = "NK_StoneGooberVisual";
            // Scale is clamped to 0.1..3 times the source's. The default 1.32 gives 1.32 times the
            // source scale.
            visual.transform.localScale = source.localScale * Mathf.Clamp(statueScale.Value, 0.1f, 3f);
            visual.transform.position = parent.position + Vector3.up * statueHeight.Value;
            if (preserveSourceUpright.Value)
            {
                Vector3 sourceFacing = source.forward;
                // A sibling named Camera Focus, when present, defines the facing as the vector
                // from the parent to it, replacing the model's own forward.
                Transform cameraFocus = source.parent ? source.parent.Find("Camera Focus") : null;
                if (cameraFocus)
                {
                    sourceFacing = cameraFocus.position - source.parent.position;
                }
                sourceFacing.y = 0f;
                // A facing shorter than 0.1 m after flattening falls back to +X, so SignedAngle
                // gets a usable vector.
                if (sourceFacing.sqrMagnitude < 0.01f)
                {
                    sourceFacing = Vector3.right;
                }
                // Turn the world rotation by however far the source facing
                // must turn to face the shop.
                float worldTurn = Vector3.SignedAngle(sourceFacing.normalized, ShopFacing(), Vector3.up);
                // Example: a source facing +X with the default shop yaw of 40 gives a signed turn
                // of -50 degrees about up. Adding the default 45 correction rotates the source
                // rotation by -5 degrees.
                visual.transform.rotation = Quaternion.AngleAxis(worldTurn + uprightVisualYawCorrection.Value, Vector3.up) * source.rotation;
                if (TryGetStoneBounds(visual.transform, out Bounds stone))
                {
                    bool floorFound = TryGetBazaarFloor(visual.transform.position, parent, out float floorY, out string floorCollider);
                    // The target is the detected floor, or the station's Y lowered by
                    // GroundFallbackLowering, minus GroundEmbedDepth, with negative settings
                    // counted as 0. Example: floor -25.00 and embed 0.10 give -25.10.
                    float targetMeshBottom = (floorFound ? floorY : parent.position.y - Mathf.Max(0f, fallbackGroundLowering.Value)) - Mathf.Max(0f, groundEmbedDepth.Value);
                    // Moves the whole clone so its lowest mesh point lands on the target. A mesh
                    // bottom of -24.30 against a target of -25.10 moves it by -0.80.
                    float groundMove = targetMeshBottom - stone.min.y;
                    visual.transform.position += Vector3.up * groundMove;
                    Logger.LogInfo($"[NewtsKitchen] Floor alignment: anchorY={parent.position.y:F3} worldFloor={(floorFound ? floorY.ToString("F3") : "not found")} floorCollider={floorCollider} meshBottomBefore={stone.min.y:F3} targetMeshBottom={targetMeshBottom:F3} moveY={groundMove:+0.000;-0.000;0.000} embedDepth={groundEmbedDepth.Value:F2}");
                }
                else
                {
                    visual.transform.position += Vector3.down * Mathf.Max(0f, uprightMissingMeshLowering.Value);
                    Logger.LogWarning("[NewtsKitchen] No stone mesh bounds; using fallback lowering.");
                }
                if (verbose.Value)
                {
                    Logger.LogInfo($"[NewtsKitchen] Upright statue from {source.position} originalEuler={source.rotation.eulerAngles} newEuler={visual.transform.rotation.eulerAngles} visualOriginY={visual.transform.position.y:F2} visualYawCorrection={uprightVisualYawCorrection.Value} shopFacing={ShopFacing()}");
                }
            }
            else
            {
                // The legacy path uses local values relative to the station's rotation. With
                // defaults the local yaw is 165+180=345.
                visual.transform.localPosition = new Vector3(0f, statueHeight.Value, 0f);
                visual.transform.localRotation = Quaternion.Euler(
                    statuePitch.Value,
                    statueFacingOffset.Value + statueYawCorrection.Value,
                    statueRollCorrection.Value);
            }

            // Scripts copied from the scene statue are switched off so the clone is visual only.
            foreach (MonoBehaviour script in visual.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script)
                {
                    script.enabled = false;
                }
            }

            // Every collider on the clone is disabled. When the statue should be
            // solid, each stone MeshCollider is recreated as a static world copy.
            int stoneMeshColliders = 0;
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            {
                if (!collider)
                {
                    continue;
                }

                if (collider is MeshCollider mesh && mesh.sharedMesh)
                {
                    stoneMeshColliders++;
                    if (solidStatue.Value)
                    {
                        GameObject solid = new GameObject("NK_GrillingGoober_OriginalMeshCollider");
                        solid.transform.SetPositionAndRotation(mesh.transform.position, mesh.transform.rotation);
                        // lossyScale carries the parent chain's scale, so the unparented copy
                        // matches the enlarged visible stone. It is not parented to the station.
                        solid.transform.localScale = mesh.transform.lossyScale;
                        int worldLayer = LayerMask.NameToLayer("World");
                        if (worldLayer >= 0)
                        {
                            solid.layer = worldLayer;
                        }

                        // Copies the mesh and convexity but forces a solid, enabled collider even
                        // if the source was a trigger.
                        MeshCollider copy = solid.AddComponent<MeshCollider>();
                        copy.sharedMesh = mesh.sharedMesh;
                        copy.convex = mesh.convex;
                        copy.isTrigger = false;
                        copy.enabled = true;
                        KitchenMarker marker = parent.GetComponent<KitchenMarker>();
                        // Recorded on the marker so GetClearCookedPickupOrigin can release cooked
                        // items outside these bounds.
                        if (marker) marker.SolidStoneColliders.Add(copy);
                        // Each solid copy gets an EntityLocator pointing at the station object.
                        solid.AddComponent<EntityLocator>().entity = parent.gameObject;

                        if (verbose.Value)
                        {
                            Logger.LogInfo($"[NewtsKitchen] Native stone collider restored as static mesh: mesh={mesh.sharedMesh.name} convex={copy.convex} worldPosition={solid.transform.position} worldScale={solid.transform.localScale} layer={LayerMask.LayerToName(solid.layer)}");
                        }
                    }
                }

                // Every collider on the clone is disabled, whether or not it was copied.
                collider.enabled = false;
            }
            Logger.LogInfo($"[NewtsKitchen] Source Newt stone MeshColliders={stoneMeshColliders}; solid={solidStatue.Value}; interaction sphere is still a separate trigger.");
        }

        /// <summary>
        /// Returns the world-space union of all mesh and skinned-mesh renderer bounds under the
        /// transform, inactive ones included. Bounds with a diagonal under 0.01 m are skipped.
        /// Returns false when none qualify.
        /// </summary>
        private static bool TryGetStoneBounds(Transform visual, out Bounds result)
        {
            result = new Bounds();
            bool found = false;
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                Bounds bounds = renderer.bounds;
                if (bounds.size.sqrMagnitude < 0.0001f)
                {
                    continue;
                }

                // The first qualifying box seeds the result, so the default zero-sized box at the
                // origin is never merged in.
                if (!found)
                {
                    result = bounds;
                    found = true;
                }
                else
                {
                    result.Encapsulate(bounds);
                }
            }

            return found;
        }

        /// <summary>
        /// Casts one ray downward from 9 m above the statue for 25 m through all layers, ignoring
        /// triggers. Hits on the station's own children, more than 0.25 m above its pivot, or more
        /// than 5 m below it are discarded. The remaining hits must be on the World layer or be
        /// mesh or terrain colliders.
        /// </summary>
        private static bool TryGetBazaarFloor(Vector3 statuePosition, Transform chef,
            out float floorY, out string colliderName)
        {
            floorY = 0f;
            colliderName = "none";
            // NameToLayer returns -1 for an unknown name. In that case no hit counts as World, and
            // only mesh and terrain hits are considered.
            int worldLayer = LayerMask.NameToLayer("World");
            // Include terrain, arena MeshColliders and primitive colliders,
            // but skip this mod's own colliders below the chef.
            RaycastHit[] hits = Physics.RaycastAll(statuePosition + Vector3.up * 9.0f,
                Vector3.down, 25.0f, ~0, QueryTriggerInteraction.Ignore);

            bool preferWorld = false;
            bool found = false;
            float bestY = float.NegativeInfinity;
            string bestName = "none";
            // A World hit beats any non-World hit, and among hits of the same kind the higher one
            // wins. Example: non-World -24.9, then World -25.2, then World -25.0 ends at -25.0.
            // The result does not depend on the order RaycastAll returns hits.
            foreach (RaycastHit hit in hits)
            {
                Collider c = hit.collider;
                if (!c || c.isTrigger || c.transform.IsChildOf(chef) || hit.point.y > chef.position.y + 0.25f || hit.point.y < chef.position.y - 5f) continue;
                bool inWorldLayer = worldLayer >= 0 && c.gameObject.layer == worldLayer;
                bool isFloorSurface = c is MeshCollider || c is TerrainCollider;
                if (!inWorldLayer && !isFloorSurface) continue;
                // Prefer actual World-layer floor contacts over other surfaces.
                if ((inWorldLayer && !preferWorld) || (inWorldLayer == preferWorld && hit.point.y > bestY))
                {
                    preferWorld = inWorldLayer;
                    found = true;
                    bestY = hit.point.y;
                    bestName = c.name;
                }
            }

            if (found)
            {
                floorY = bestY;
                colliderName = bestName;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a 2.55 m trigger sphere centred 1.6 m above the station pivot, with an
        /// EntityLocator referring to the station object. It is separate from the solid stone
        /// colliders.
        /// </summary>
        private static void AddInteractionCollider(Transform parent)
        {
            GameObject helper = new GameObject("NK_InteractionArea");
            helper.transform.SetParent(parent, false);
            helper.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            SphereCollider boundary = helper.AddComponent<SphereCollider>();
            boundary.isTrigger = true;
            boundary.radius = 2.55f;
            helper.AddComponent<EntityLocator>().entity = parent.gameObject;
        }

        // Cooked-pickup aura placed below the stone's paws, with a warm light.
        private void AddCookedPickupAura(Transform parent)
        {
            // Anchors at the bottom centre of the statue's mesh bounds when the statue exists,
            // otherwise at the station pivot. The offsets are then added in world axes, so the
            // default -0.18 puts the origin 0.18 m below the lowest mesh point.
            Transform statue = parent.Find("NK_StoneGooberVisual");
            Vector3 anchor = parent.position;
            if (statue && TryGetStoneBounds(statue, out Bounds bounds))
            {
                anchor = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            }
            anchor += new Vector3(foodAuraSideOffset.Value, foodAuraBaseOffset.Value,
                foodAuraForwardOffset.Value);

            GameObject aura = new GameObject("NK_GrillingGoober_CookedPickupAura");
            // World position stays, so the anchor computed above is kept after parenting.
            aura.transform.SetParent(parent, true);
            aura.transform.position = anchor;
            aura.transform.rotation = Quaternion.identity;

            GameObject light = new GameObject("NK_WarmCookingLight");
            light.transform.SetParent(aura.transform, false);
            light.transform.localPosition = new Vector3(0f, 1f, 0f);
            Light flame = light.AddComponent<Light>();
            flame.type = LightType.Point;
            flame.color = new Color(1.0f, 0.34f, 0.065f);
            // Range is kept at least 0.5 and intensity at least 0, whatever the settings hold.
            flame.range = Mathf.Max(0.5f, glowRange.Value);
            flame.intensity = Mathf.Max(0f, glowIntensity.Value);

            // The light stays in place even if no particle loops can be installed.
            if (TryInstallCookedPickupLoops(aura.transform))
            {
                return;
            }

            Logger.LogWarning("[NewtsKitchen] Cooked pickup aura unavailable; warm lighting remains. No custom flame particles are spawned in v0.1.7.");
        }

        /// <summary>
        /// Tries two legacy resource paths, then an addressable key, and returns the first prefab
        /// that loads. Returns null if none does. An exception on one path is logged and the next
        /// path is tried.
        /// </summary>
        private GameObject LoadGenericPickupVisualPrefab()
        {
            string[] resources =
            {
                "Prefabs/NetworkedObjects/GenericPickup",
                "Prefabs/GenericPickup"
            };
            foreach (string resource in resources)
            {
                try
                {
                    GameObject loaded = LegacyResourcesAPI.Load<GameObject>(resource);
                    if (loaded)
                    {
                        if (verbose.Value) Logger.LogInfo($"[NewtsKitchen] Pickup VFX source: {resource}");
                        return loaded;
                    }
                }
                catch (Exception e)
                {
                    if (verbose.Value) Logger.LogWarning($"[NewtsKitchen] Lookup {resource}: {e.Message}");
                }
            }
            try
            {
                GameObject asset = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/GenericPickup.prefab").WaitForCompletion();
                if (asset)
                {
                    if (verbose.Value) Logger.LogInfo("[NewtsKitchen] Pickup VFX source: addressable GenericPickup");
                    return asset;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning($"[NewtsKitchen] Pickup VFX addressable failed: {e.Message}");
            }
            return null;
        }

        /// Re-host the pickup prefab's food/meal particle loops, preferring a
        /// child named Loops under the matched system.
        private bool TryInstallCookedPickupLoops(Transform aura)
        {
            GameObject source = LoadGenericPickupVisualPrefab();
            if (!source)
            {
                Logger.LogWarning("[NewtsKitchen] No GenericPickup prefab found for cooked aura.");
                return false;
            }

            string[] exactSystemNames =
            {
                "FoodSystem", "MealSystem", "CookedSystem", "CookingSystem",
                "FoodTierSystem", "MealTierSystem", "CookedItemSystem"
            };

            // The search runs in three passes. First, the exact names in listed order that have
            // particles beneath them. Second, any node whose name contains food, meal or cook and
            // has particles. Otherwise it gives up and logs every node name ending in System.
            Transform[] nodes = source.GetComponentsInChildren<Transform>(true);
            Transform pickupSystem = null;
            foreach (string name in exactSystemNames)
            {
                pickupSystem = nodes.FirstOrDefault(t => t && string.Equals(t.name, name,
                    StringComparison.OrdinalIgnoreCase));
                if (pickupSystem && pickupSystem.GetComponentsInChildren<ParticleSystem>(true).Length > 0)
                    break;
                // Reset so that a matching name with no particle systems under it is not kept.
                pickupSystem = null;
            }
            if (!pickupSystem)
            {
                pickupSystem = nodes.FirstOrDefault(t => t && (t.name.IndexOf("food", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.name.IndexOf("meal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.name.IndexOf("cook", StringComparison.OrdinalIgnoreCase) >= 0) &&
                    t.GetComponentsInChildren<ParticleSystem>(true).Length > 0);
            }
            if (!pickupSystem)
            {
                string[] systemNames = nodes.Where(t => t && t.name.EndsWith("System", StringComparison.OrdinalIgnoreCase))
                    .Select(t => t.name).Distinct().ToArray();
                Logger.LogWarning($"[NewtsKitchen] No Food/Meal pickup VFX system detected in GenericPickup. Available systems: {string.Join(", ", systemNames)}");
                return false;
            }

            // Looks for a direct child named Loops first, then any descendant named Loops that has
            // particles. If neither exists, the whole matched system is cloned.
            Transform loopsNode = pickupSystem.Find("Loops");
            if (!loopsNode)
            {
                loopsNode = pickupSystem.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t && t.name == "Loops" &&
                    t.GetComponentsInChildren<ParticleSystem>(true).Length > 0);
            }
            Transform loopSource = loopsNode ? loopsNode : pickupSystem;

            GameObject copy = Object.Instantiate(loopSource.gameObject, aura, false);
            copy.name = "NK_CookedPickupStyleLoops";
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // Each axis is clamped to 0.1..10. X and Z share the horizontal setting.
            copy.transform.localScale = new Vector3(
                Mathf.Clamp(foodAuraScaleXZ.Value, 0.1f, 10f),
                Mathf.Clamp(foodAuraScaleY.Value, 0.1f, 10f),
                Mathf.Clamp(foodAuraScaleXZ.Value, 0.1f, 10f));

            foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script)
                {
                    script.enabled = false;
                }
            }
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
            {
                if (collider)
                {
                    collider.enabled = false;
                }
            }
            // Every node in the copy is activated, so children that are inactive in the prefab
            // also play.
            foreach (Transform node in copy.GetComponentsInChildren<Transform>(true))
            {
                if (node)
                {
                    node.gameObject.SetActive(true);
                }
            }
            // Only the particle systems stay visible.
            foreach (MeshRenderer meshRenderer in copy.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (meshRenderer)
                {
                    meshRenderer.enabled = false;
                }
            }
            foreach (SkinnedMeshRenderer meshRenderer in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (meshRenderer)
                {
                    meshRenderer.enabled = false;
                }
            }

            // Systems whose shader is unsupported here are hidden and not counted. The rest are
            // set to loop with Hierarchy scaling, so the copy's localScale enlarges them, then
            // cleared and restarted.
            int started = 0;
            foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!ps) continue;
                ParticleSystemRenderer psRenderer = ps.GetComponent<ParticleSystemRenderer>();
                if (psRenderer && psRenderer.sharedMaterial && psRenderer.sharedMaterial.shader &&
                    !psRenderer.sharedMaterial.shader.isSupported)
                {
                    psRenderer.enabled = false;
                    continue;
                }

                ParticleSystem.MainModule main = ps.main;
                main.loop = true;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                ps.Clear(true);
                ps.Play(true);
                started++;
            }

            Logger.LogInfo($"[NewtsKitchen] Borrowed cooked pickup VFX: {pickupSystem.name}/{loopSource.name}, particleSystems={started}, scale=({foodAuraScaleXZ.Value},{foodAuraScaleY.Value},{foodAuraScaleXZ.Value}), anchor={aura.position}");
            // Returns true only if at least one system started. Otherwise AddCookedPickupAura logs
            // that the aura is unavailable.
            return started > 0;
        }

        /// <summary>
        /// Finds the first IInteractable behaviour on the station whose type has an instance
        /// GetContextString(Interactor) returning string, and postfixes that method. The patch
        /// applies to every object of that type, which is why the postfix re-checks for
        /// KitchenMarker.
        /// </summary>
        private void TryPatchContextText(GameObject station)
        {
            if (contextPatchAttempted)
            {
                return;
            }

            // The flag is set before the attempt, so a failed attempt is not retried on later
            // visits.
            contextPatchAttempted = true;
            try
            {
                MethodInfo postfixMethod = typeof(Plugin).GetMethod(
                    nameof(ContextTextPostfix), BindingFlags.Static | BindingFlags.NonPublic);

                foreach (MonoBehaviour behaviour in station.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!behaviour || !(behaviour is IInteractable))
                    {
                        continue;
                    }

                    MethodInfo contextMethod = behaviour.GetType().GetMethod(
                        "GetContextString",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new[] { typeof(Interactor) },
                        null);

                    if (contextMethod == null || contextMethod.ReturnType != typeof(string))
                    {
                        continue;
                    }

                    contextHarmony.Patch(contextMethod,
                        postfix: new HarmonyMethod(postfixMethod));
                    Logger.LogInfo($"[NewtsKitchen] Dynamic Lunar price prompt attached to {contextMethod.DeclaringType.FullName}");
                    return;
                }

                Logger.LogWarning("[NewtsKitchen] Could not locate cooking interactable context method; vanilla prompt retained.");
            }
            catch (Exception e)
            {
                Logger.LogWarning($"[NewtsKitchen] Custom prompt unavailable; vanilla prompt preserved. {e.Message}");
            }
        }

        /// <summary>
        /// Replaces the prompt only for marked stations in the Bazaar. Other objects sharing the
        /// patched type keep their original text.
        /// </summary>
        private static void ContextTextPostfix(object __instance, ref string __result)
        {
            Component station = __instance as Component;
            if (!station || !IsBazaar() || !station.GetComponent<KitchenMarker>())
            {
                return;
            }

            if (_instance == null)
            {
                return;
            }

            if (!NetworkServer.active && !_instance.hasHostKitchenState)
            {
                // Until the authoritative snapshot arrives, avoid showing and
                // estimating from a stale default.
                __result = "Grilling Goober: Syncing kitchen prices...";
                return;
            }

            // On a client with a snapshot these are the host's cap and fee. On the host they are
            // computed locally.
            int limit = _instance.GetSharedCookingLimit();
            // When the cap is disabled the limit is int.MaxValue, so in practice the closed text
            // does not appear.
            if (_instance.completedCooks >= limit)
            {
                __result = $"Grilling Goober: Kitchen Closed ({limit} cooks used)";
                return;
            }

            int price = _instance.CurrentCost();
            __result = $"Grilling Goober: Cook Items ({price} Lunar Coins)";
        }

        /// <summary>
        /// Fee for the next cook. A client with a snapshot uses the host's value. Otherwise it is
        /// ceil(max(0,start) * max(1,multiplier)^completedCooks) computed in double. With 5 and 2.5
        /// after three cooks: 5*15.625=78.125, so the fee is 79.
        /// </summary>
        private int CurrentCost()
        {
            if (!NetworkServer.active && hasHostKitchenState)
            {
                return hostNextFee;
            }

            double baseCost = Math.Max(0, startingCost.Value);
            double multiplier = Math.Max(1.0, costMultiplier.Value);
            double price = Math.Ceiling(baseCost * Math.Pow(multiplier, Math.Max(0, completedCooks)));
            if (double.IsNaN(price) || double.IsInfinity(price)) return int.MaxValue;
            // Large cook counts give prices beyond the int range, which are clamped to
            // int.MaxValue instead of wrapping.
            return (int)Math.Min(int.MaxValue, price);
        }

        /// <summary>
        /// A client with a snapshot returns the host's cap. Otherwise a per-player setting of 0 or
        /// less means no cap (int.MaxValue), and any other value gives perPlayer times the peak
        /// player count. Calling it also updates mostPlayersThisVisit, so it is not read-only.
        /// </summary>
        private int GetSharedCookingLimit()
        {
            if (!NetworkServer.active && hasHostKitchenState)
            {
                return hostCookLimit;
            }

            int perPlayer = Mathf.Max(0, cookingLimitPerPlayer.Value);
            if (perPlayer <= 0) return int.MaxValue;
            int currentPlayers = 1;
            try
            {
                // Counts NetworkUser instances, at least 1. If reading the list throws, the count
                // stays at 1.
                currentPlayers = Mathf.Max(1, NetworkUser.readOnlyInstancesList.Count);
            }
            catch (Exception e)
            {
                if (verbose.Value) Logger.LogWarning($"[NewtsKitchen] Player count unavailable: {e.Message}");
            }

            // The allowance grows with the most players seen this visit and
            // deliberately never shrinks after someone leaves.
            if (currentPlayers > mostPlayersThisVisit)
            {
                mostPlayersThisVisit = currentPlayers;
                if (NetworkServer.active && verbose.Value)
                {
                    Logger.LogInfo($"[NewtsKitchen] Shared cooking allowance: {perPlayer} cooks/player x {mostPlayersThisVisit} players = {(long)perPlayer * mostPlayersThisVisit} cooks this Bazaar visit.");
                }
            }

            // Computed in long so the product cannot overflow before clamping. Example: 3 per
            // player with four users seen, two of whom later leave, gives 3*4=12.
            long limit = (long)perPlayer * Math.Max(1, mostPlayersThisVisit);
            return limit < int.MaxValue ? (int)limit : int.MaxValue;
        }

        private bool CanCookMore()
        {
            // Never authorize the cap on a client until the host's current
            // snapshot has arrived.
            return (NetworkServer.active || hasHostKitchenState)
                && completedCooks < GetSharedCookingLimit();
        }

        /// <summary>
        /// Null components, other scenes and unmarked stations all return false, sending the hooks
        /// down the vanilla path.
        /// </summary>
        private static bool IsOurKitchen(Component component)
        {
            return component && IsBazaar() && component.GetComponent<KitchenMarker>() != null;
        }

        /// <summary>
        /// Looks up the NetworkUser controlling the interactor's body. A null interactor or no user
        /// counts as unable to pay. CurrentCost never returns a negative value, so the cast to
        /// ulong keeps the price's value.
        /// </summary>
        private bool CanAfford(Interactor interactor, int price, out NetworkUser user)
        {
            user = interactor ? Util.LookUpBodyNetworkUser(interactor.gameObject) : null;
            if (user)
            {
                return user.lunarCoins >= (ulong)price;
            }
            return false;
        }

        /// <summary>
        /// First gate: for this kitchen, the picker menu opens only when another cook fits under
        /// the cap and the activator holds the current fee. On a client without a snapshot,
        /// CanCookMore is false, so the menu stays shut.
        /// </summary>
        private void InterceptMenuOpen(On.RoR2.PickupPickerController.orig_OnInteractionBegin orig,
            PickupPickerController self, Interactor activator)
        {
            if (!IsOurKitchen(self))
            {
                orig.Invoke(self, activator);
                return;
            }

            if (!CanCookMore())
            {
                if (verbose.Value)
                {
                    Logger.LogInfo(Prefix +
                        (NetworkServer.active || hasHostKitchenState
                            ? $"Denied cooking menu: shared limit {completedCooks}/{GetSharedCookingLimit()} reached."
                            : "Cooking menu waiting for server state."));
                }
                // The player gets no message here; only the verbose log records the denial.
                return;
            }

            int price = CurrentCost();
            if (!CanAfford(activator, price, out _))
            {
                if (verbose.Value) Logger.LogInfo($"{Prefix}Denied cooking menu: not enough Lunar Coins, price={price}");
                return;
            }

            orig.Invoke(self, activator);
        }

        /// <summary>
        /// Server gate on confirming a recipe. It rechecks the cap and whether the prompt's current
        /// participant can pay the current fee, since either may have changed while the menu was
        /// open. Returning without calling orig drops the confirm.
        /// </summary>
        private void GuardConfirm(On.RoR2.CraftingController.orig_OnConfirmServer orig, CraftingController self)
        {
            if (!NetworkServer.active || !IsOurKitchen(self))
            {
                orig.Invoke(self);
                return;
            }

            if (!CanCookMore())
            {
                Logger.LogInfo($"{Prefix}Rejected recipe confirm: shared cooking limit reached ({completedCooks}/{GetSharedCookingLimit()}).");
                return;
            }

            // The payer is traced from prompt to participant master to body to Interactor. Any
            // missing link makes CanAfford fail and the confirm is rejected.
            NetworkUIPromptController prompt = self.GetComponent<NetworkUIPromptController>();
            CharacterMaster master = prompt ? prompt.currentParticipantMaster : null;
            GameObject body = master ? master.GetBodyObject() : null;
            Interactor interactor = body ? body.GetComponent<Interactor>() : null;
            if (!CanAfford(interactor, CurrentCost(), out _))
            {
                Logger.LogInfo($"{Prefix}Rejected recipe confirm (Lunar Coin fee unavailable).");
                return;
            }

            orig.Invoke(self);
        }

        /// <summary>
        /// Server gate and accounting. After the cap and fee checks it confirms the actor's
        /// inventory holds every ingredient, runs the native method, and charges only if the counts
        /// fell by at least the recipe amounts. It then counts the cook, broadcasts the new state,
        /// schedules the delayed pickup spawn and optionally posts a chat line.
        /// </summary>
        private void InterceptCooking(On.RoR2.MealPrepController.orig_BeginCookingServer orig,
            MealPrepController self, Interactor actor, PickupIndex[] ingredients, PickupIndex reward, int quantity)
        {
            if (!NetworkServer.active || !IsOurKitchen(self))
            {
                orig.Invoke(self, actor, ingredients, reward, quantity);
                return;
            }

            if (!CanCookMore())
            {
                Logger.LogInfo($"{Prefix}Cook canceled: team has used " +
                    $"{completedCooks}/{GetSharedCookingLimit()} successful cooks this visit.");
                return;
            }

            int fee = CurrentCost();
            if (!CanAfford(actor, fee, out NetworkUser user))
            {
                Logger.LogWarning($"{Prefix}Cook canceled: insufficient Lunar Coins at confirmation.");
                return;
            }

            // The fee is charged to the actor passed to this method, looked up again by CanAfford
            // above.
            CharacterBody body = actor ? actor.GetComponent<CharacterBody>() : null;
            Inventory inventory = body ? body.inventory : null;
            if (!inventory || ingredients == null || ingredients.Length == 0 || quantity < 1 || reward == PickupIndex.none)
            {
                Logger.LogWarning($"{Prefix}Cook canceled: invalid actor, recipe input, or result.");
                return;
            }

            // Ingredients are tallied per ItemIndex, so duplicates add up. Example: [A, A, B]
            // needs A=2 and B=1.
            Dictionary<ItemIndex, int> needed = new Dictionary<ItemIndex, int>();
            foreach (PickupIndex pickup in ingredients)
            {
                PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup);
                // A single non-item ingredient cancels the whole cook before anything is changed.
                if (pickupDef == null || pickupDef.itemIndex == ItemIndex.None)
                {
                    Logger.LogWarning($"{Prefix}Recipe contains non-item ingredient; safely canceled in v0.1.");
                    return;
                }
                if (!needed.ContainsKey(pickupDef.itemIndex)) needed[pickupDef.itemIndex] = 0;
                needed[pickupDef.itemIndex]++;
            }
            foreach (KeyValuePair<ItemIndex, int> requirement in needed)
            {
                if (inventory.GetItemCount(requirement.Key) < requirement.Value)
                {
                    Logger.LogWarning($"{Prefix}Cook canceled: ingredients changed while menu was open.");
                    return;
                }
            }
            // Counts taken just before the native call, for comparison afterwards.
            Dictionary<ItemIndex, int> before = needed.ToDictionary(p => p.Key, p => inventory.GetItemCount(p.Key));

            try
            {
                // Let the native craft perform validation, input consumption
                // and result resolution.
                orig.Invoke(self, actor, ingredients, reward, quantity);
            }
            catch (Exception e)
            {
                Logger.LogError($"{Prefix}Vanilla BeginCookingServer threw. No Lunar Coins charged: {e}");
                return;
            }

            // Example: A held 5 beforehand and the recipe needs 2, so consumption counts as done
            // when A is 3 or fewer afterwards.
            bool consumedInputs = needed.All(requirement =>
                inventory.GetItemCount(requirement.Key) <= before[requirement.Key] - requirement.Value);
            if (!consumedInputs)
            {
                Logger.LogWarning($"{Prefix}Native craft did not immediately remove the expected items. No fee or manual reward applied; leaving vanilla state intact for safety.");
                return;
            }

            // The fee is charged only after the native call, so a throw or unconsumed inputs leave
            // the player's coins untouched.
            user.DeductLunarCoins((uint)fee);
            // Incremented before broadcasting, so clients receive the new count and the next,
            // higher fee together.
            completedCooks++;
            BroadcastKitchenState();
            if (verbose.Value)
            {
                Logger.LogInfo($"{Prefix}Confirmed cook #{completedCooks}/{GetSharedCookingLimit()}: fee={fee} nextFee={CurrentCost()} reward={reward} quantity={quantity}");
            }
            // The customer's position is captured now and used later to aim. With no actor, a
            // point 4 m along ShopFacing from the station is used instead.
            Vector3 customerPosition = actor ? actor.transform.position : self.transform.position + ShopFacing() * 4f;
            StartCoroutine(FinishCookingAfterDelay(self, reward, quantity, customerPosition));
            if (flavorText.Value)
            {
                // Random.Range with int bounds excludes the upper bound, so each of the 13 tokens
                // can be picked.
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = sayings[UnityEngine.Random.Range(0, sayings.Length)]
                });
            }
        }

        /// <summary>
        /// Starts from the station pivot raised by OutputHeight and pushed OutputForwardDistance
        /// along direction. If solid stone colliders are recorded, X and Z instead sit beyond their
        /// combined box, and Y clears the box top by at least 0.15 m.
        /// </summary>
        private Vector3 GetClearCookedPickupOrigin(MealPrepController mealPrep, Vector3 direction)
        {
            Vector3 fallback = mealPrep.transform.position + Vector3.up * outputHeight.Value +
                direction * outputForwardDistance.Value;
            KitchenMarker marker = mealPrep.GetComponent<KitchenMarker>();
            if (!marker) return fallback;

            Bounds stone = new Bounds();
            bool found = false;
            foreach (Collider collider in marker.SolidStoneColliders)
            {
                if (!collider || !collider.enabled) continue;
                if (!found) { stone = collider.bounds; found = true; }
                else stone.Encapsulate(collider.bounds);
            }
            // With no enabled solid collider, for example when SolidStatue is off, the simple
            // pivot-based point is used.
            if (!found) return fallback;

            // Example: half-widths 1.2 in X and 0.8 in Z with direction (0.6, 0, 0.8) give 2.0 and
            // 1.0, so the exit is 1.0. Adding 0.65 clearance gives 1.65, and the distance becomes
            // max(1.85, 1.65)=1.85.
            float exitDistance = Mathf.Infinity;
            // Measure from the real collider center along the chosen outward
            // release vector, then add the requested clearance.
            if (Mathf.Abs(direction.x) > 0.0001f)
            {
                float face = direction.x > 0f ? stone.max.x : stone.min.x;
                exitDistance = Mathf.Min(exitDistance, (face - stone.center.x) / direction.x);
            }
            if (Mathf.Abs(direction.z) > 0.0001f)
            {
                float face = direction.z > 0f ? stone.max.z : stone.min.z;
                exitDistance = Mathf.Min(exitDistance, (face - stone.center.z) / direction.z);
            }
            // A direction with no usable X or Z component leaves exitDistance infinite, and the
            // fallback point is used.
            if (float.IsInfinity(exitDistance) || float.IsNaN(exitDistance)) return fallback;

            // Side clearance is at least 0.15, and the distance never falls below
            // OutputForwardDistance.
            float distance = Mathf.Max(Mathf.Max(0f, outputForwardDistance.Value),
                Mathf.Max(0f, exitDistance) + Mathf.Max(0.15f, pickupSideClearance.Value));
            Vector3 clearOrigin = stone.center + direction * distance;
            fallback.x = clearOrigin.x;
            fallback.z = clearOrigin.z;
            // Keeps the higher of the configured release height and the box top plus clearance.
            fallback.y = Mathf.Max(fallback.y,
                stone.max.y + Mathf.Max(0.15f, pickupTopClearance.Value));
            if (verbose.Value)
            {
                Logger.LogInfo($"{Prefix}Pickup release cleared stone: colliderBounds={stone} exitDistance={exitDistance:F2} origin={fallback} launchDirection={direction}");
            }
            return fallback;
        }

        // Authentic Bazaar result path: exact non-Command generic pickup.
        private IEnumerator FinishCookingAfterDelay(MealPrepController mealPrep, PickupIndex reward,
            int amount, Vector3 customerPosition)
        {
            // Host only. Waits one physics step, returns the station's state machine to its main
            // state, waits the clamped delay, picks a horizontal launch direction, and drops the
            // reward as pickup droplets.
            yield return new WaitForFixedUpdate();
            if (!NetworkServer.active || !mealPrep || !IsBazaar())
            {
                yield break;
            }

            EntityStateMachine stateMachine = mealPrep.GetComponent<EntityStateMachine>();
            if (stateMachine)
            {
                // SetNextStateToMain is called on the station's EntityStateMachine when one
                // exists.
                stateMachine.SetNextStateToMain();
            }

            float delay = Mathf.Clamp(cookingDelay.Value, 0f, 10f);
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }
            // Re-checked after the delay because the station may be gone or the scene changed
            // while waiting.
            if (!NetworkServer.active || !mealPrep || !IsBazaar())
            {
                yield break;
            }

            // The base direction is ShopFacing turned by FallbackDropYawCorrection, which with
            // defaults is 40+35=75 degrees compass.
            Vector3 forward = Quaternion.AngleAxis(fallbackDropYawCorrection.Value, Vector3.up) * ShopFacing();
            if (aimOutputAtCustomer.Value)
            {
                // Aim at the customer only when they stand roughly in front.
                Vector3 customerDirection = customerPosition - mealPrep.transform.position;
                customerDirection.y = 0f;
                // The customer must be more than 0.5 m away horizontally and within 80 degrees of
                // the base direction. Otherwise the base direction is kept.
                if (customerDirection.sqrMagnitude > 0.25f &&
                    Vector3.Angle(customerDirection, forward) <= 80f)
                {
                    forward = customerDirection.normalized;
                }
            }
            // Positive degrees turn right relative to the statue's front.
            forward = Quaternion.AngleAxis(outputYawOffset.Value, Vector3.up) * forward;
            // Flattened and normalized so only the horizontal part of the direction sets the
            // release point and forward speed.
            forward.y = 0f;
            forward.Normalize();
            Vector3 origin = GetClearCookedPickupOrigin(mealPrep, forward);

            // One droplet per unit of quantity, clamped to 1..30. All droplets share the same
            // origin and velocity, by default 7 up plus 10.25 along forward.
            for (int i = 0; i < Mathf.Clamp(amount, 1, 30); i++)
            {
                Vector3 launchVelocity = Vector3.up * outputUpSpeed.Value +
                    forward * outputForwardSpeed.Value;

                // Each droplet carries a new UniquePickup of the reward with
                // ignoreArtifactBasedPickupReplacements set.
                UniquePickup result = new UniquePickup(reward)
                {
                    ignoreArtifactBasedPickupReplacements = true
                };
                PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
                {
                    pickup = result,
                    position = origin,
                    rotation = Quaternion.identity
                }, origin, launchVelocity);
            }

            if (verbose.Value)
            {
                Logger.LogInfo($"{Prefix}Exact non-Command cooked pickup spawned after {delay}s: {reward} launchDirection={forward} target={customerPosition}");
            }
        }
    }
}
