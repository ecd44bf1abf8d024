// Stand-in for the game's network layer (Unity.Netcode): this process is the host. Objects spawn
// and despawn (a clone spawns only from a registered network prefab), references resolve while
// spawned, and ServerRpc/ClientRpc methods run as plain calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        private readonly HashSet<GameObject> prefabs = new HashSet<GameObject>();
        /// <summary>
        /// Both are fixed to true here, whereas in Unity Netcode they depend on how the
        /// NetworkManager was started.
        /// </summary>
        public bool IsServer => true;
        public bool IsHost => true;

        private void Awake() => Singleton = this;

        public void AddNetworkPrefab(GameObject prefab) => prefabs.Add(prefab);

        internal void CheckSpawnable(GameObject g)
        {
            if (g.source != null && !prefabs.Contains(g.source))
                throw new InvalidOperationException($"{g.name} is not a registered network prefab: no client could spawn it");
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager.Singleton.CheckSpawnable(gameObject);
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        // destroyed on the host: gone for every client too
        private void OnDestroy() => IsSpawned = false;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference
    {
        private readonly NetworkObject target;
        /// <summary>
        /// This stub keeps any object, spawned or not. Netcode's constructor throws for a null or
        /// unspawned object and stores only its id.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { target = networkObject; }
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = target != null && target.IsSpawned ? target : null;
            return networkObject != null;
        }
    }
}
