// Stand-in for DawnLib: keeps the network prefabs and unlockables it is given, and adds those
// unlockables to the game's list when StartOfRound wakes.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Dawn
{
    public class NamespacedKey<T>
    {
        public string Namespace { get; private set; }
        public string Key { get; private set; }

        public static NamespacedKey<T> From(string @namespace, string key)
        {
            return new NamespacedKey<T> { Namespace = @namespace, Key = key };
        }
    }

    public class DawnUnlockableItemInfo
    {
        public NamespacedKey<DawnUnlockableItemInfo> Key;
        public UnlockableItem Item;
        public int Cost;
    }

    public class UnlockableInfoBuilder
    {
        internal int cost;

        public UnlockableInfoBuilder SetCost(int cost)
        {
            this.cost = cost;
            return this;
        }
    }

    public static class DawnLib
    {
        public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        public static readonly List<DawnUnlockableItemInfo> Unlockables = new List<DawnUnlockableItemInfo>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            NetworkPrefabs.Add(prefab);
        }

        public static void DefineUnlockable(NamespacedKey<DawnUnlockableItemInfo> key, UnlockableItem item, Action<UnlockableInfoBuilder> callback)
        {
            UnlockableInfoBuilder builder = new UnlockableInfoBuilder();
            callback(builder);
            Unlockables.Add(new DawnUnlockableItemInfo { Key = key, Item = item, Cost = builder.cost });
        }
    }

    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "1.0.0")]
    public class DawnLibPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.github.teamxiaolan.dawnlib").PatchAll(typeof(StartOfRoundAwakePatch));
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    internal static class StartOfRoundAwakePatch
    {
        [HarmonyPostfix]
        private static void AddUnlockables(StartOfRound __instance)
        {
            List<UnlockableItem> unlockables = __instance.unlockablesList.unlockables;
            foreach (DawnUnlockableItemInfo info in DawnLib.Unlockables)
            {
                if (!unlockables.Contains(info.Item))
                {
                    unlockables.Add(info.Item);
                }
            }
        }
    }
}
