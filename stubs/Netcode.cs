// Stand-in for Unity Netcode. There is no network here: a ClientRpc is a plain call, so one called
// on the host runs on the host's own copy; the host owns what it spawns, and a machine started as a
// client is not the server.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute
    {
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }

        private void Awake()
        {
            Singleton = this;
        }

        public bool StartHost()
        {
            IsServer = IsHost = IsClient = true;
            return true;
        }

        public bool StartClient()
        {
            IsClient = true;
            return true;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        public bool IsOwner => IsServer;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public virtual void OnDestroy()
        {
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            if (destroy)
            {
                Destroy(gameObject);
            }
        }
    }
}
