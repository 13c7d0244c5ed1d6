// ============================================================================
// INetMessage system.
//
// KitchenStateSync carries a snapshot of the kitchen's state.
// KitchenStateRequest is sent by a client to ask the server for the
// kitchen's current state.
// ============================================================================

using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace NewtsKitchen
{
    // -----------------------------------------------------------------------
    // Kitchen snapshot broadcast from server to all clients.
    // -----------------------------------------------------------------------
    public sealed class KitchenStateSync : INetMessage, ISerializableObject
    {
        // Must be a public parameterless constructor; R2API instantiates
        // these by reflection when it receives an inbound message.
        public KitchenStateSync() { }

        /// <summary>
        /// Callers must pass completed cooks before the limit; both are ints, so a swap compiles
        /// silently.
        /// </summary>
        public KitchenStateSync(NetworkInstanceId id, int completedCooks, int limit, int price)
        {
            kitchenId = id;
            completed = completedCooks;
            maximum = limit;
            nextFee = price;
        }

        /// <summary>
        /// Field order here must match Deserialize exactly; the reader consumes values positionally
        /// with no tags, so reordering either side corrupts every field after the change.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(kitchenId);
            writer.Write(completed);
            writer.Write(maximum);
            writer.Write(nextFee);
        }

        public void Deserialize(NetworkReader reader)
        {
            kitchenId = reader.ReadNetworkId();
            completed = reader.ReadInt32();
            maximum = reader.ReadInt32();
            nextFee = reader.ReadInt32();
        }

        /// <summary>
        /// Runs on the receiving client after Deserialize has filled every field.
        /// </summary>
        public void OnReceived()
        {
            // Hands the decoded snapshot to Plugin, keyed by the kitchen's network id.
            Plugin.ReceiveKitchenState(kitchenId, completed, maximum, nextFee);
        }

        private NetworkInstanceId kitchenId;
        private int completed;
        private int maximum;
        private int nextFee;
    }

    // -----------------------------------------------------------------------
    // Client asks the server for the current kitchen snapshot.
    // -----------------------------------------------------------------------
    public sealed class KitchenStateRequest : INetMessage, ISerializableObject
    {
        /// <summary>
        /// Public parameterless constructor so R2API can instantiate it by reflection for inbound
        /// messages.
        /// </summary>
        public KitchenStateRequest() { }

        public KitchenStateRequest(NetworkInstanceId id)
        {
            kitchenId = id;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(kitchenId);
        }

        public void Deserialize(NetworkReader reader)
        {
            kitchenId = reader.ReadNetworkId();
        }

        /// <summary>
        /// Runs on the server; the reply is Plugin's responsibility.
        /// </summary>
        public void OnReceived()
        {
            Plugin.HandleKitchenStateRequest(kitchenId);
        }

        private NetworkInstanceId kitchenId;
    }
}
