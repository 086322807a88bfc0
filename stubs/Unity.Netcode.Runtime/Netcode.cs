// Stand-in for Unity.Netcode: one process that is the host. IsServer, IsHost, IsClient and IsOwner
// are true; ServerRpc/ClientRpc methods simply run when called; NetworkVariable<T> holds Value and
// raises OnValueChanged; NetworkObject.Spawn/Despawn register and remove the object.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        private static NetworkManager singleton;
        /// <summary>The host's manager, made on first use.</summary>
        public static NetworkManager Singleton
        {
            get
            {
                // The manager is made on first use here, whereas in Netcode Singleton stays null
                // until a NetworkManager component exists.
                if (!singleton) { singleton = new GameObject("NetworkManager").AddComponent<NetworkManager>(); DontDestroyOnLoad(singleton.gameObject); }
                return singleton;
            }
        }
        public bool IsListening => true;
        public bool IsServer => true;
        public bool IsHost => true;
        public bool IsClient => true;
        public ulong LocalClientId => 0;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong nextId = 1;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; set; }
        /// <summary>
        /// Spawn only assigns an id and registers the object. Unlike Netcode, it calls no
        /// OnNetworkSpawn on the object's behaviours, and Despawn likewise calls no
        /// OnNetworkDespawn.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) return;
            NetworkObjectId = nextId++;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnedObjects[NetworkObjectId] = this;
        }
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            NetworkManager.Singleton.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }
        public void ChangeOwnership(ulong clientId) => OwnerClientId = clientId;
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => true;
        public bool IsHost => true;
        public bool IsClient => true;
        public bool IsOwner => true;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        /// <summary>
        /// This is fixed at 0 even after ChangeOwnership, whereas in Netcode it reads the
        /// NetworkObject's owner.
        /// </summary>
        public ulong OwnerClientId => 0;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        private T value;
        /// <summary>
        /// Both permissions are ignored, so any caller may set Value.
        /// </summary>
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;
        }
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T old = this.value;
                this.value = value;
                OnValueChanged?.Invoke(old, value);
            }
        }
    }

    public struct NetworkObjectReference
    {
        private readonly ulong id;
        public NetworkObjectReference(NetworkObject networkObject) { id = networkObject.NetworkObjectId; }
        public static implicit operator NetworkObjectReference(NetworkObject o) => new NetworkObjectReference(o);
        public static implicit operator NetworkObjectReference(GameObject g) => new NetworkObjectReference(g.GetComponent<NetworkObject>());
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            (networkManager ?? NetworkManager.Singleton).SpawnedObjects.TryGetValue(id, out networkObject);
            return networkObject != null;
        }
    }

    public enum RpcDelivery { Reliable, Unreliable }
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; public RpcDelivery Delivery; }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { public RpcDelivery Delivery; }
    public struct ServerRpcParams { }
    public struct ClientRpcParams { }
}
