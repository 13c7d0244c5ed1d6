/*
 * Checks how the kitchen state travels between host and client through R2API messages. The host
 * broadcasts snapshots of cooks, limit and fee, and answers requests naming its own station.
 * Clients request a snapshot on a timer and show a waiting prompt until one arrives. Messages are
 * counted in the outbox by destination, and received snapshots are applied to the client's
 * station.
 */
using System.Linq;
using BepInEx.Logging;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

namespace NewtsKitchen.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// The network id that the snapshots and client stations in these tests share.
        /// </summary>
        private static readonly NetworkInstanceId KitchenId = new NetworkInstanceId(7);

        private static int Sent(NetworkDestination to) => NetworkingAPI.Outbox.Count(m => m.to == to);

        // A client's visit: the host's station arrives replicated, and the client decorates it.
        private static MealPrepController ClientVisit(NetworkInstanceId netId)
        {
            Host.Load(server: false);
            RoR2.Run.Begin(GameContent.DLC3);
            SceneManager.LoadScene("bazaar");
            GameObject station = GameHost.ReplicateStation(netId, Host.Kitchen, Quaternion.Euler(0f, 130f, 0f));
            Engine.Run(2.6f);
            return station.GetComponent<MealPrepController>();
        }

        // A snapshot that arrives at the client as from the host.
        private static void Snapshot(int cooks, int limit, int fee) =>
            new KitchenStateSync(KitchenId, cooks, limit, fee).Send(NetworkDestination.Clients);

        [Fact]
        public void HostSnapshotSetsTheClientsPrompt()
        {
            Host.Load();
            MealPrepController hostStation = Host.Visit();
            Host.Cook(hostStation, Host.Join(40, 0), 0);
            // The last broadcast after one paid cook, holding the raised fee of 13.
            byte[] snapshot = NetworkingAPI.Outbox.Last(m => m.to == NetworkDestination.Clients).bytes;

            MealPrepController station = ClientVisit(hostStation.GetComponent<NetworkIdentity>().netId);
            Interactor player = Host.Join(40);
            // Before any snapshot, the client cannot know the price and says so.
            Assert.Equal("Grilling Goober: Syncing kitchen prices...", Host.Prompt(station, player));
            NetworkingAPI.Receive(snapshot);
            Assert.Equal("Grilling Goober: Cook Items (13 Lunar Coins)", Host.Prompt(station, player));
        }

        [Fact]
        public void ClientAsksEveryTwoSecondsUntilTheFirstSnapshotThenEveryTen()
        {
            ClientVisit(KitchenId);
            // The visit itself sends the first request.
            Assert.Equal(1, Sent(NetworkDestination.Server));
            Engine.Run(2.4f);
            // No answer yet, so another request follows within 2.4 seconds.
            Assert.Equal(2, Sent(NetworkDestination.Server));

            Snapshot(0, 3, 5);
            Engine.Run(11f);
            // After the snapshot, requests slow down: only one more within 11 seconds, and the
            // next by the twelfth.
            Assert.Equal(3, Sent(NetworkDestination.Server));
            Engine.Run(1f);
            Assert.Equal(4, Sent(NetworkDestination.Server));
        }

        [Fact]
        public void ClientIgnoresALateLowerSnapshotAndClampsNegatives()
        {
            MealPrepController station = ClientVisit(KitchenId);
            Interactor player = Host.Join(40);
            Snapshot(2, 6, 32);
            // Its cook count of 1 is below the 2 already shown, so it is treated as stale and the
            // fee stays at 32.
            Snapshot(1, 6, 13);
            Assert.Equal("Grilling Goober: Cook Items (32 Lunar Coins)", Host.Prompt(station, player));

            // A negative limit and fee are clamped to 0, so 3 cooks against a limit of 0 closes
            // the kitchen.
            Snapshot(3, -1, -5);
            // The count shown here is the clamped limit of 0, not the snapshot's 3 cooks.
            Assert.Equal("Grilling Goober: Kitchen Closed (0 cooks used)", Host.Prompt(station, player));
            station.GetComponent<PickupPickerController>().OnInteractionBegin(player);
            Assert.False(station.GetComponent<PickupPickerController>().menuOpen);
        }

        [Fact]
        public void HostAnswersRequestsForItsOwnKitchenOnly()
        {
            Host.Load();
            NetworkInstanceId netId = Host.Visit().GetComponent<NetworkIdentity>().netId;
            int before = Sent(NetworkDestination.Clients);
            // A request naming a station one id past the host's own gets no reply.
            new KitchenStateRequest(new NetworkInstanceId(netId.Value + 1)).Send(NetworkDestination.Server);
            Assert.Equal(before, Sent(NetworkDestination.Clients));
            new KitchenStateRequest(netId).Send(NetworkDestination.Server);
            Assert.Equal(before + 1, Sent(NetworkDestination.Clients));
        }

        [Fact]
        public void HostRebroadcastsWhenAJoinRaisesTheLimit()
        {
            Host.Load();
            Host.Visit();
            int before = Sent(NetworkDestination.Clients);
            // The first join sends no new snapshot.
            Host.Join(0);
            Engine.Run(1.1f);
            Assert.Equal(before, Sent(NetworkDestination.Clients));
            Host.Join(0);
            Engine.Run(1.1f);
            // The second join does, and its logged limit is 6, three cooks for each of the two
            // players.
            Assert.Equal(before + 1, Sent(NetworkDestination.Clients));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("Broadcast kitchen state: 0/6 cooks"));
        }
    }
}
