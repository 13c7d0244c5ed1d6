/*
 * Attaches a changeable list of colliders to a game object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NewtsKitchen
{
    public sealed class KitchenMarker : MonoBehaviour
    {
        /// <summary>
        /// Readonly fixes only the list reference; entries can still be added or removed.
        /// </summary>
        public readonly List<Collider> SolidStoneColliders = new List<Collider>();
    }
}
