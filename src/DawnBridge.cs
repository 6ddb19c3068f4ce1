/*
 * Registers a door prefab with DawnLib as a network prefab and defines it as an unlockable under
 * the mod's namespace and key, at the given cost.
 */
using Dawn;
using UnityEngine;

namespace ConnectedDoors
{
    internal static class DawnBridge
    {
        internal static void Register(GameObject prefab, UnlockableItem item, string key, int cost)
        {
            DawnLib.RegisterNetworkPrefab(prefab);

            DawnLib.DefineUnlockable(NamespacedKey<DawnUnlockableItemInfo>.From(ModInfo.DawnNamespace, key), item, delegate (UnlockableInfoBuilder builder)
            {
                builder.SetCost(cost);
            });
        }
    }
}
