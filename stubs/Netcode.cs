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

        private void Awake()
        {
            Singleton = this;
        }

        public bool StartHost()
        {
            IsServer = true;
            return true;
        }

        // A client is not the server.
        public bool StartClient()
        {
            IsServer = false;
            return true;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => IsServer;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public virtual void OnDestroy()
        {
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        // With no network there is no one to send the object to: the host's copy is already live.
        public void Spawn()
        {
        }

        public void Despawn()
        {
            Destroy(gameObject);
        }
    }
}
