using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace NewtsKitchen.Tests
{
    public class BazaarTests
    {
        /// <summary>
        /// This is the world-space bottom of the visual's one mesh renderer. Single throws when the
        /// visual holds no renderer or more than one, which also fails the test.
        /// </summary>
        private static float MeshBottom(Component station) =>
            station.transform.Find("NK_StoneGooberVisual").GetComponentsInChildren<MeshRenderer>(true).Single().bounds.min.y;

        /// <summary>
        /// These are the checks shared by host and client: a KitchenMarker, a hidden chef model, a
        /// disabled speech controller and the stone visual child.
        /// </summary>
        private static void AssertDecorated(MealPrepController station)
        {
            Assert.NotNull(station.GetComponent<KitchenMarker>());
            Assert.False(station.transform.Find("mdlChef").gameObject.activeSelf);
            Assert.False(station.GetComponent<CharacterSpeechController>().enabled);
            Assert.NotNull(station.transform.Find("NK_StoneGooberVisual"));
        }

        [Fact]
        public void HostSpawnsAndDecoratesTheStation()
        {
            Host.Load();
            RoR2.Run.Begin(GameContent.DLC3);
            SceneManager.LoadScene("bazaar");
            // No station exists after 2.4 seconds of frames, but one exists after 0.2 more, which
            // pins the setup delay between those two times.
            Engine.Run(2.4f);
            Assert.Empty(Object.FindObjectsOfType<MealPrepController>());
            Engine.Run(0.2f);

            MealPrepController station = Object.FindObjectsOfType<MealPrepController>().Single();
            // The third argument is the number of decimal places compared.
            Assert.Equal(0f, Vector3.Distance(Host.Kitchen, station.transform.position), 3);
            Assert.Equal(130f, station.transform.rotation.eulerAngles.y, 2);
            // The stub's NetworkServer.Spawn numbers identities from 1, so a nonzero id shows that
            // the station went through Spawn.
            Assert.NotEqual(0u, station.GetComponent<NetworkIdentity>().netId.Value);
            AssertDecorated(station);

            Transform visual = station.transform.Find("NK_StoneGooberVisual");
            // The statue that is not under the station is the reference for the visual's scale and
            // facing.
            Transform source = Object.FindObjectsOfType<Transform>().First(t => t.name == "mdlNewtStatue" && !t.IsChildOf(station.transform));
            Assert.Equal(1.32f, visual.localScale.x / source.localScale.x, 3);
            Assert.Equal(-25.10f, MeshBottom(station), 3);
            // Upright: the stone's up stays the world's up.
            Assert.Equal(0f, Vector3.Angle(source.rotation * Vector3.forward, visual.rotation * Vector3.forward), 2);

            MeshCollider solid = (MeshCollider)station.GetComponent<KitchenMarker>().SolidStoneColliders.Single();
            Assert.True(solid.enabled && !solid.isTrigger);
            Assert.Equal("World", LayerMask.LayerToName(solid.gameObject.layer));
            // The solid collider's bottom matches the visible mesh's bottom, and every collider
            // copied under the visual is disabled, so only the marker's collider blocks.
            Assert.Equal(visual.GetComponentsInChildren<MeshRenderer>(true).Single().bounds.min.y, solid.bounds.min.y, 3);
            Assert.All(visual.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));

            SphereCollider area = station.transform.Find("NK_InteractionArea").GetComponent<SphereCollider>();
            Assert.True(area.isTrigger);
            Assert.Equal(2.55f, area.radius);

            Transform aura = station.transform.Find("NK_GrillingGoober_CookedPickupAura");
            Light light = aura.GetComponentsInChildren<Light>(true).Single();
            Assert.Equal(LightType.Point, light.type);
            Assert.Equal(10.5f, light.range);
            ParticleSystem loop = aura.GetComponentsInChildren<ParticleSystem>(true).Single();
            Assert.True(loop.isPlaying && loop.main.loop && loop.gameObject.activeInHierarchy);
            Assert.Equal(ParticleSystemScalingMode.Hierarchy, loop.main.scalingMode);
        }

        [Fact]
        public void ClientDecoratesTheReplicatedStationAndSpawnsNothing()
        {
            Host.Load(server: false);
            RoR2.Run.Begin(GameContent.DLC3);
            SceneManager.LoadScene("bazaar");
            // A client spawns nothing, so the station is replicated directly, with a chosen id, at
            // the kitchen's position and facing.
            GameHost.ReplicateStation(new NetworkInstanceId(7), Host.Kitchen, Quaternion.Euler(0f, 130f, 0f));
            Engine.Run(3f);

            AssertDecorated(Object.FindObjectsOfType<MealPrepController>().Single());
        }

        [Fact]
        public void ExpansionOffOmitsTheKitchen()
        {
            Host.Load();
            // With the expansion off, no station is returned and the log records that the kitchen
            // was omitted.
            Assert.Null(Host.Visit(dlc3: false));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("kitchen omitted"));
        }

        [Fact]
        public void WithoutAFloorTheStatueIsLoweredByTheFallback()
        {
            Host.Load();
            RoR2.Run.Begin(GameContent.DLC3);
            SceneManager.LoadScene("bazaar");
            // The only collider named BazaarFloor is destroyed before setup runs, so the station
            // has no floor to stand on.
            Object.Destroy(Object.FindObjectsOfType<MeshCollider>().Single(c => c.name == "BazaarFloor").gameObject);
            Engine.Run(3f);

            // The pivot's height, less GroundFallbackLowering and GroundEmbedDepth.
            Assert.Equal(-24.90f - 0.65f - 0.10f, MeshBottom(Object.FindObjectsOfType<MealPrepController>().Single()), 3);
        }

        [Fact]
        public void PluginLoadedInAnActiveBazaarSetsItUpAfterTheBootstrapDelay()
        {
            Host.Load(before: () =>
            {
                RoR2.Run.Begin(GameContent.DLC3);
                SceneManager.LoadScene("bazaar");
            });
            // Loaded inside a running bazaar, the plug-in sets up later than after a normal scene
            // load: no station at 4.4 seconds, one by 4.6.
            Engine.Run(4.4f);
            Assert.Empty(Object.FindObjectsOfType<MealPrepController>());
            Engine.Run(0.2f);

            AssertDecorated(Object.FindObjectsOfType<MealPrepController>().Single());
        }

        [Fact]
        public void EachSceneLoadResetsTheVisit()
        {
            Host.Load();
            MealPrepController station = Host.Visit();
            Interactor player = Host.Join(40, 0, 1);
            Host.Cook(station, player, 0, 1);
            Assert.Equal("Grilling Goober: Cook Items (13 Lunar Coins)", Host.Prompt(station, player));

            // Cooking raised the cost the prompt shows, and a fresh load of the bazaar must bring
            // it back to 5 coins for the same player.
            SceneManager.LoadScene("bazaar");
            Engine.Run(3f);
            Assert.Equal("Grilling Goober: Cook Items (5 Lunar Coins)",
                Host.Prompt(Object.FindObjectsOfType<MealPrepController>().Single(), player));
        }
    }
}
