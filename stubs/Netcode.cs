// Stand-in for Unity Netcode: network objects with their prefab id, network behaviours and the
// manager's table of network prefabs.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        // Non-public, as in Netcode; the plug-in sets it through reflection.
        internal uint GlobalObjectIdHash;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public readonly Dictionary<uint, GameObject> NetworkPrefabs = new Dictionary<uint, GameObject>();

        private void Awake()
        {
            Singleton = this;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            NetworkPrefabs[prefab.GetComponent<NetworkObject>().GlobalObjectIdHash] = prefab;
        }
    }
}
