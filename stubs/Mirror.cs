// Stand-in for Mirror, the game's networking library, which no registry serves: the server's and
// client's spawn bookkeeping within one process. Nothing crosses a network; the host hands spawn
// messages to the client's handlers itself.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public delegate GameObject SpawnDelegate(Vector3 position, uint assetId);
    public delegate void UnSpawnDelegate(GameObject spawned);

    public class NetworkConnection { }

    public class NetworkIdentity : MonoBehaviour
    {
        public ulong sceneId;
        public uint netId;
        public uint assetId;
        public bool hasSpawned { get; private set; }
        public bool SpawnedFromInstantiate { get; private set; }
        internal void MarkSpawned(uint id, uint asset) { netId = id; assetId = asset; hasSpawned = true; }
    }

    public static class NetworkServer
    {
        private static uint nextNetId = 1;
        public static bool active;
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        /// <summary>Gives the object's identity a net id and this asset id and keeps it as spawned.</summary>
        public static void Spawn(GameObject obj, uint assetId, NetworkConnection ownerConnection)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (!active || identity == null || identity.hasSpawned)
            {
                Debug.LogError($"NetworkServer.Spawn refused {obj.name}: server inactive, no identity, or spawned already");
                return;
            }
            identity.MarkSpawned(nextNetId++, assetId);
            spawned[identity.netId] = identity;
        }
    }

    public static class NetworkClient
    {
        public static bool active;
        public static readonly Dictionary<uint, SpawnDelegate> spawnHandlers = new Dictionary<uint, SpawnDelegate>();
        public static readonly Dictionary<uint, UnSpawnDelegate> unspawnHandlers = new Dictionary<uint, UnSpawnDelegate>();

        public static void RegisterSpawnHandler(uint assetId, SpawnDelegate spawnHandler, UnSpawnDelegate unspawnHandler)
        {
            spawnHandlers[assetId] = spawnHandler;
            unspawnHandlers[assetId] = unspawnHandler;
        }
    }
}
