// Stand-in for Pocket Rooms and its library: the room and teleport components, and the two plug-ins,
// Pocket Rooms' holding blank placeholder furniture.
using BepInEx;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Pocket Rooms' Awake builds one placeholder furniture prefab under an inactive holder, with a
/// RoomTeleport on its door and another on its exit room, and lists it as the "Pocket Room"
/// unlockable.
/// </summary>
public class RoomTeleport : NetworkBehaviour
{
    public bool isExit;
    public Transform entrancePoint;
    public Transform exitPoint;
}

public class PocketRoom : MonoBehaviour
{
}

[BepInPlugin("MelanieMelicious.pocketRoomLib", "Pocket Room Library", "1.0.0")]
public class PocketRoomLibPlugin : BaseUnityPlugin
{
}

[BepInPlugin("MelanieMelicious.pocketRoom", "Pocket Rooms", "1.0.0")]
public class PocketRoomsPlugin : BaseUnityPlugin
{
    public UnlockableItem[] unlockList;

    private void Awake()
    {
        // An inactive holder keeps the furniture prefab asleep while its copies spawn active.
        GameObject holder = new GameObject("PocketRooms_Prefabs");
        holder.SetActive(false);
        GameObject root = Child("PocketRoom", holder);
        root.AddComponent<NetworkObject>();
        root.AddComponent<PocketRoom>();
        root.AddComponent<AutoParentToShip>();
        root.AddComponent<PlaceableShipObject>();

        GameObject door = Child("Door", root);
        RoomTeleport entrance = door.AddComponent<RoomTeleport>();
        entrance.entrancePoint = Child("EntrancePoint", door).transform;
        door.AddComponent<Collider>();
        door.AddComponent<InteractTrigger>();

        GameObject room = Child("Room", root);
        RoomTeleport exit = room.AddComponent<RoomTeleport>();
        exit.isExit = true;
        exit.entrancePoint = Child("ExitPoint", room).transform;

        unlockList = new UnlockableItem[] { new UnlockableItem { unlockableName = "Pocket Room", prefabObject = root } };
    }

    private static GameObject Child(string name, GameObject parent)
    {
        GameObject child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }
}
