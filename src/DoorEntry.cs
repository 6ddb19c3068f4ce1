/*
 * Holds one door's index, key name, prefab and store unlockable.
 */
using UnityEngine;

namespace ConnectedDoors
{
    internal class DoorEntry
    {
        public int Index;
        public string? Name;
        public GameObject? Prefab;
        public UnlockableItem? Item;
    }
}
