// The start: the loader's and the game's part only. The plug-in's own log shows each step.
using BepInEx.Bootstrap;
using ConnectedDoors;
using Dawn;
using Unity.Netcode;
using UnityEngine;

Chainloader.Load(typeof(PocketRoomLibPlugin), typeof(PocketRoomsPlugin), typeof(DawnLibPlugin), typeof(Plugin));

new GameObject("NetworkManager").AddComponent<NetworkManager>();
StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
new GameObject("Terminal").AddComponent<Terminal>();

// Both doors bought, then placed by the round.
foreach (DawnUnlockableItemInfo info in DawnLib.Unlockables)
{
    info.Item.hasBeenUnlockedByPlayer = true;
}
round.LoadUnlockables();
MonoBehaviour.RunFrames(5);

// Door 1 goes into storage; the 15-frame poll notices.
foreach (ConnectedDoorLink link in Object.FindObjectsOfType<ConnectedDoorLink>())
{
    if (link.index == 1)
    {
        link.ship!.disableObject = true;
    }
}
MonoBehaviour.RunFrames(15);
