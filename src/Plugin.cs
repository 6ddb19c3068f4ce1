/*
 * Builds two store doors at load: the first networked Pocket Rooms furniture piece with an
 * entrance teleport is cloned twice. Each clone is stripped to that door, given a fixed network
 * hash and a ConnectedDoorLink, then registered with DawnLib at the configured price. Harmony
 * patches keep the doors usable: before StartOfRound.Awake and before LoadUnlockables any
 * destroyed door prefab is rebuilt from the saved template. After Terminal.Awake and before
 * LoadUnlockables, each door's position in the game's unlockables list is written into its
 * prefab's placement components as its unlockable ID. Doors and template carry state between these
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ConnectedDoors
{
    [BepInPlugin(ModInfo.GUID, ModInfo.NAME, ModInfo.VERSION)]
    [BepInDependency(ModInfo.PocketRoomLibGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ModInfo.PocketRoomsGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ModInfo.DawnLibGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Null until Awake runs; the Info, Warn and Error helpers drop their messages while it is.
        /// </summary>
        internal static ManualLogSource? Log;

        internal static readonly List<DoorEntry> Doors = new List<DoorEntry>();

        /// <summary>
        /// Kept so that a destroyed prefab can later be rebuilt from the same source.
        /// </summary>
        private static UnlockableItem? template;
        private static GameObject? holder;

        private ConfigEntry<int>? price;

        private void Awake()
        {
            Log = Logger;

            price = Config.Bind("General", "Price", 0, "Price of each connected door in the terminal store. 0 = free.");

            // Any failure in building or patching is caught here, so the plugin logs an error
            // instead of failing to load; doors already added before the failure stay in Doors.
            try
            {
                // Negative prices are clamped, so a configured -5 gives cost 0.
                BuildDoors(Math.Max(0, price.Value));

                Harmony harmony = new Harmony(ModInfo.GUID);
                TryPatch(harmony, typeof(StartOfRoundAwakePatch));
                TryPatch(harmony, typeof(TerminalAwakePatch));
                TryPatch(harmony, typeof(LoadUnlockablesPatch));

                Info(ModInfo.NAME + " " + ModInfo.VERSION + " loaded: " + Doors.Count + " doors registered.");
            }
            catch (Exception e)
            {
                Error(ModInfo.NAME + " could not start, no doors were added: " + e);
            }
        }

        private static void TryPatch(Harmony harmony, Type patchClass)
        {
            try
            {
                // A failing patch class only logs a warning, so the other patch classes are still
                // applied.
                harmony.PatchAll(patchClass);
            }
            catch (Exception e)
            {
                Warn("Could not apply " + patchClass.Name + " (the doors are still registered): " + e.Message);
            }
        }

        private static void BuildDoors(int cost)
        {
            // template is assigned before any door is added, so whenever Doors has entries,
            // template is set.
            template = FindTemplate();
            Info("Using the door of '" + template.unlockableName + "' (" + template.prefabObject!.name + ") as the model.");

            // Exactly two doors, with indexes 0 and 1; ConnectedDoorLink pairs doors by that
            // index.
            for (int i = 0; i < 2; i++)
            {
                DoorEntry door = CreateDoor(i, template);
                Doors.Add(door);
                DawnBridge.Register(door.Prefab!, door.Item!, door.Name, cost);
                Info("Registered '" + door.Name + "' (price " + cost + ").");
            }
        }

        // Every door is a clone of one of the Pocket Rooms furniture pieces.
        private static UnlockableItem FindTemplate()
        {
            if (!Chainloader.PluginInfos.TryGetValue(ModInfo.PocketRoomsGuid, out PluginInfo? info) || info.Instance == null)
            {
                throw new InvalidOperationException("The Pocket Rooms plugin is not loaded.");
            }

            object pocketRooms = info.Instance;
            // The furniture array is read by reflection from the instance field unlockList, public
            // or not; a missing field or an empty array throws.
            FieldInfo? field = pocketRooms.GetType().GetField("unlockList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            UnlockableItem[]? furniture = field?.GetValue(pocketRooms) as UnlockableItem[];
            if (furniture == null || furniture.Length == 0)
            {
                throw new InvalidOperationException("Pocket Rooms did not provide its furniture list (unsupported Pocket Rooms version?).");
            }

            // The first item whose root has a NetworkObject and whose children hold a non-exit
            // teleport is chosen; null items and prefabs are skipped, and if nothing matches the
            // throw below means Awake adds no doors.
            foreach (UnlockableItem item in furniture)
            {
                if (item == null || item.prefabObject == null)
                {
                    continue;
                }

                GameObject root = item.prefabObject;
                if (root.GetComponent<NetworkObject>() == null)
                {
                    continue;
                }
                if (FindDoorTeleport(root) != null)
                {
                    return item;
                }
            }

            throw new InvalidOperationException("No usable door was found in the Pocket Rooms furniture.");
        }

        // The door of a Pocket Room is seen from outside the room, so its entrance is the trigger the
        // player walks into; the trigger inside the room only brings the player back out.
        private static RoomTeleport? FindDoorTeleport(GameObject root)
        {
            // Inactive children are searched too, and the first teleport not flagged as an exit in
            // hierarchy order is returned.
            RoomTeleport[] teleports = root.GetComponentsInChildren<RoomTeleport>(true);
            for (int i = 0; i < teleports.Length; i++)
            {
                if (!teleports[i].isExit)
                {
                    return teleports[i];
                }
            }
            return null;
        }

        // Dawn and Netcode keep references to these prefabs, so they must never be destroyed.
        // A permanently inactive holder keeps them out of the scene.
        private static void EnsureHolder()
        {
            if (holder != null)
            {
                return;
            }

            holder = new GameObject("ConnectedDoors_PrefabHolder");
            // HideAndDontSave hides the holder and keeps it from being destroyed on scene loads,
            // and deactivating it keeps every clone beneath it inactive in the hierarchy.
            holder.hideFlags = HideFlags.HideAndDontSave;
            holder.SetActive(false);
        }

        private static string DoorName(int index)
        {
            return "connecteddoor" + index;
        }

        // Only the part of the clone that is the door as it is seen from outside a room is kept.
        private static GameObject BuildPrefab(int index, UnlockableItem source)
        {
            EnsureHolder();

            // Because the clone sits under the inactive holder, its components, including the
            // ConnectedDoorLink added below, get no OnEnable here, so the prefab itself never
            // joins the live door list.
            GameObject clone = UnityEngine.Object.Instantiate(source.prefabObject!, holder!.transform);
            clone.hideFlags = HideFlags.HideAndDontSave;
            clone.name = "ConnectedDoor" + index;

            RoomTeleport? teleport = FindDoorTeleport(clone);
            if (teleport == null)
            {
                throw new InvalidOperationException("The door teleport went missing while cloning.");
            }

            // Climbs from the teleport to the direct child of the clone root that holds it, e.g.
            // clone/Door/Trigger gives Door; a teleport on the root itself climbs past the root to
            // null and throws.
            Transform door = teleport.transform;
            while (door != null && door.parent != clone.transform)
            {
                door = door.parent;
            }
            if (door == null)
            {
                throw new InvalidOperationException("The door teleport is not inside a door object.");
            }

            PocketRoom? pocketRoomInfo = clone.GetComponent<PocketRoom>();
            if (pocketRoomInfo != null)
            {
                UnityEngine.Object.DestroyImmediate(pocketRoomInfo);
            }

            Transform root = clone.transform;
            // Walks the children backwards because each DestroyImmediate removes a child at once
            // and shifts later indexes; afterwards only the door child remains, so the log below
            // reports 1 kept.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform child = root.GetChild(i);
                if (child != door)
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }

            InteractTrigger? interact = door.GetComponentInChildren<InteractTrigger>(true);
            if (interact != null)
            {
                interact.hoverTip = "Go through : [LMB]";
                interact.disabledHoverTip = "Nothing on the other side";
            }

            NetworkObject? netObj = clone.GetComponent<NetworkObject>();
            if (netObj == null)
            {
                throw new InvalidOperationException("The door prefab has no NetworkObject.");
            }
            // The hash comes from a fixed string such as "ConnectedDoors/connecteddoor0", so it is
            // the same on every machine running the plugin and differs between the two doors.
            SetNetworkObjectHash(netObj, StableHash(ModInfo.DawnNamespace + "/" + DoorName(index)));

            // These are the references ConnectedDoorLink.Link works with; walkTrigger is the
            // Collider on the teleport's own object, and when ship is null the door never counts
            // as stored.
            ConnectedDoorLink link = clone.AddComponent<ConnectedDoorLink>();
            link.index = index;
            link.teleport = teleport;
            link.walkTrigger = teleport.GetComponent<Collider>();
            link.interact = interact;
            link.ship = clone.GetComponent<AutoParentToShip>();

            int behaviours = clone.GetComponentsInChildren<NetworkBehaviour>(true).Length;
            Info(clone.name + ": " + behaviours + " network behaviours, " + root.childCount + " child object(s) kept.");

            return clone;
        }

        private static DoorEntry CreateDoor(int index, UnlockableItem source)
        {
            string name = DoorName(index);

            GameObject prefab = BuildPrefab(index, source);

            UnlockableItem item = new UnlockableItem();
            // Copies every public instance field from the template; reference-typed fields end up
            // shared with the template, not duplicated.
            foreach (FieldInfo field in typeof(UnlockableItem).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                field.SetValue(item, field.GetValue(source));
            }
            item.unlockableName = name;
            item.prefabObject = prefab;
            // Each reset is looked up by name and skipped if the field does not exist, so the new
            // item starts with these flags false and without the template's shop selection node.
            SetFieldIfPresent(item, "shopSelectionNode", null);
            SetFieldIfPresent(item, "alreadyUnlocked", false);
            SetFieldIfPresent(item, "hasBeenUnlockedByPlayer", false);
            SetFieldIfPresent(item, "inStorage", false);
            SetFieldIfPresent(item, "hasBeenMoved", false);

            return new DoorEntry
            {
                Index = index,
                Name = name,
                Prefab = prefab,
                Item = item
            };
        }

        private static void SetFieldIfPresent(object target, string fieldName, object? value)
        {
            FieldInfo? field = target.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Public and non-public instance fields are searched; a missing field is ignored
            // without error.
            if (field != null)
            {
                field.SetValue(target, value);
            }
        }

        private static void SetNetworkObjectHash(NetworkObject netObj, uint hash)
        {
            // If the field is not found, the exception aborts BuildDoors before the first door is
            // added, and Awake's handler leaves the plugin without doors.
            FieldInfo? field = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null)
            {
                throw new MissingFieldException("NetworkObject.GlobalObjectIdHash was not found (unsupported Netcode version?).");
            }
            field.SetValue(netObj, hash);
        }

        internal static uint StableHash(string text)
        {
            // Computes 32-bit FNV-1a: start from the offset basis, then for each UTF-16 character
            // XOR it in and multiply by the FNV prime, wrapping modulo 2^32; "a" gives 0xE40C292C.
            uint hash = 2166136261u;
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                hash = hash * 16777619u;
            }
            // A zero result is replaced by 1, so the returned hash is never 0.
            return hash == 0 ? 1u : hash;
        }

        internal static void EnsureDoorsAlive(string when)
        {
            foreach (DoorEntry door in Doors)
            {
                // Unity's overloaded null check makes a destroyed prefab compare equal to null, so
                // this finds prefabs destroyed since registration.
                if (door.Prefab != null)
                {
                    continue;
                }

                Error("'" + door.Name + "' lost its prefab before " + when + " (something destroyed it). Rebuilding it so the game can still start.");
                try
                {
                    // template is non-null here because BuildDoors sets it before adding any entry
                    // to Doors.
                    GameObject rebuilt = BuildPrefab(door.Index, template!);
                    door.Prefab = rebuilt;
                    door.Item!.prefabObject = rebuilt;
                    try
                    {
                        // The rebuilt prefab is added to Netcode only if a NetworkManager already
                        // exists, and a failure there is logged without undoing the rebuild.
                        if (NetworkManager.Singleton != null)
                        {
                            NetworkManager.Singleton.AddNetworkPrefab(rebuilt);
                        }
                    }
                    catch (Exception e)
                    {
                        Warn("Could not register the rebuilt '" + door.Name + "' with Netcode: " + e.Message);
                    }
                }
                catch (Exception e)
                {
                    Error("Could not rebuild '" + door.Name + "': " + e);
                }
            }
        }

        internal static void AssignUnlockableIds(string when)
        {
            StartOfRound? round = StartOfRound.Instance;
            // Returns without work when the round or its unlockables list is not available yet.
            if (round == null || round.unlockablesList == null)
            {
                return;
            }

            List<UnlockableItem> unlockables = round.unlockablesList.unlockables;
            foreach (DoorEntry door in Doors)
            {
                if (door.Prefab == null)
                {
                    continue;
                }

                // The ID is the item's position in the round's list, e.g. index 37 becomes
                // unlockableID 37 on every PlaceableShipObject and AutoParentToShip under the
                // prefab; an item not found is warned about and left unchanged.
                int id = unlockables.IndexOf(door.Item!);
                if (id < 0)
                {
                    Warn("'" + door.Name + "' is not in the unlockables list (" + when + "); was it registered by DawnLib?");
                    continue;
                }

                foreach (PlaceableShipObject placeable in door.Prefab.GetComponentsInChildren<PlaceableShipObject>(true))
                {
                    placeable.unlockableID = id;
                }
                foreach (AutoParentToShip auto in door.Prefab.GetComponentsInChildren<AutoParentToShip>(true))
                {
                    auto.unlockableID = id;
                }

                Info("'" + door.Name + "' has unlockable id " + id + " (" + when + ").");
            }
        }

        internal static void Info(string text)
        {
            if (Log != null)
            {
                Log.LogInfo(text);
            }
        }

        internal static void Warn(string text)
        {
            if (Log != null)
            {
                Log.LogWarning(text);
            }
        }

        internal static void Error(string text)
        {
            if (Log != null)
            {
                Log.LogError(text);
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    internal static class StartOfRoundAwakePatch
    {
        /// <summary>
        /// First priority so that the rebuild check runs ahead of lower-priority prefixes on
        /// StartOfRound.Awake.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        private static void CheckPrefabs()
        {
            // Exceptions are caught here so that a failed check does not propagate into
            // StartOfRound.Awake.
            try
            {
                Plugin.EnsureDoorsAlive("StartOfRound.Awake");
            }
            catch (Exception e)
            {
                Plugin.Error(ModInfo.NAME + " prefab check failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(Terminal), "Awake")]
    internal static class TerminalAwakePatch
    {
        /// <summary>
        /// As a postfix, the IDs are assigned after Terminal.Awake has finished.
        /// </summary>
        [HarmonyPostfix]
        private static void AssignIds()
        {
            try
            {
                Plugin.AssignUnlockableIds("after Terminal.Awake");
            }
            catch (Exception e)
            {
                Plugin.Error(ModInfo.NAME + " could not assign unlockable ids: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "LoadUnlockables")]
    internal static class LoadUnlockablesPatch
    {
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        private static void AssignIds()
        {
            try
            {
                // The rebuild check runs again before the IDs are assigned, so a prefab destroyed
                // after StartOfRound.Awake is rebuilt and still receives its ID.
                Plugin.EnsureDoorsAlive("StartOfRound.LoadUnlockables");
                Plugin.AssignUnlockableIds("before LoadUnlockables");
            }
            catch (Exception e)
            {
                Plugin.Error(ModInfo.NAME + " could not assign unlockable ids: " + e);
            }
        }
    }
}
