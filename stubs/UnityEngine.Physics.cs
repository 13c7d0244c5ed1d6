// Stand-in for the Unity engine's colliders, raycasts, renderers, particles and lights. Art is a
// blank placeholder: a mesh is a name and local bounds. Not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Bounds bounds;
    }

    public sealed class Shader : Object
    {
        public bool isSupported { get; set; } = true;
    }

    public sealed class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBounds => default;
        public Bounds bounds => LocalBounds.Through(transform);
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : default;
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one * 2f * radius);
    }

    public sealed class TerrainCollider : Collider { }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        // Hits each enabled collider whose world box the ray crosses, where the ray enters it.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            // The ray is tested against each collider's world axis-aligned box, not its true
            // shape, and a ray that starts inside a box hits it at the origin; Unity tests the
            // real shape and skips colliders that the ray starts inside.
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 ||
                    (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                Bounds b = c.bounds;
                float enter = 0f, exit = maxDistance;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    float o = Axis(origin, axis), d = Axis(dir, axis), lo = Axis(b.min, axis), hi = Axis(b.max, axis);
                    if (Math.Abs(d) < 1e-8f)
                    {
                        if (o < lo || o > hi) exit = -1f;
                        continue;
                    }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter <= exit)
                {
                    hits.Add(new RaycastHit { collider = c, point = origin + dir * enter });
                }
            }
            return hits.ToArray();
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, so layers past its end give an empty name; Unity
        /// reads all 32 layer names from the project's settings.
        /// </summary>
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Collide With Character Hull Only", "Ragdoll", "", "World", "Debris", "Pickups", "Projectile", "Interactable" };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Bounds localBounds { get; set; }
        public Bounds bounds => localBounds.Through(transform);
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer { }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public sealed class ParticleSystem : Component
    {
        private bool looping;
        private ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;

        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);

        public void Play(bool withChildren) => Each(withChildren, p => p.isPlaying = true);
        /// <summary>
        /// Clear here also stops the system, unlike Unity, where Clear only removes the live
        /// particles and a playing system keeps playing.
        /// </summary>
        public void Clear(bool withChildren) => Each(withChildren, p => p.isPlaying = false);

        private void Each(bool withChildren, Action<ParticleSystem> action)
        {
            foreach (ParticleSystem p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) action(p);
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public bool loop { get => system.looping; set => system.looping = value; }
            public ParticleSystemScalingMode scalingMode { get => system.scaling; set => system.scaling = value; }
        }
    }

    public enum LightType { Spot, Directional, Point, Area }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float range { get; set; }
        public float intensity { get; set; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;
        internal AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() => result;
    }

    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            new AsyncOperationHandle<T>(RoR2.GameContent.Load(key as string) is T asset ? asset : default);
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        private static uint lastId;
        public static bool active { get; set; }

        /// <summary>
        /// Only numbers the identity, counting from 1; unlike UNet, nothing is sent to clients.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity) identity.netId = new NetworkInstanceId(++lastId);
        }
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }

    public sealed class NetworkIdentity : Behaviour
    {
        public NetworkInstanceId netId { get; internal set; }
    }

    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    public sealed class NetworkWriter
    {
        private readonly List<byte> bytes = new List<byte>();
        public void Write(int value) => bytes.AddRange(BitConverter.GetBytes(value));
        /// <summary>
        /// Writes the id as a fixed four bytes, and ReadNetworkId reads it back the same way; UNet
        /// packs it into a variable-length integer.
        /// </summary>
        public void Write(NetworkInstanceId value) => bytes.AddRange(BitConverter.GetBytes(value.Value));
        public byte[] ToArray() => bytes.ToArray();
    }

    public sealed class NetworkReader
    {
        private readonly byte[] bytes;
        private int position;
        public NetworkReader(byte[] bytes) { this.bytes = bytes; }
        public int ReadInt32() { position += 4; return BitConverter.ToInt32(bytes, position - 4); }
        public NetworkInstanceId ReadNetworkId() { position += 4; return new NetworkInstanceId(BitConverter.ToUInt32(bytes, position - 4)); }
    }
}
