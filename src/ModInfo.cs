/*
 * Holds the plugin's identity for BepInEx, the GUIDs of its three hard dependencies, and the
 * namespace used for DawnLib keys and network hashes.
 */
namespace ConnectedDoors
{
    internal static class ModInfo
    {
        public const string GUID = "ConnectedDoors.PocketRoomAddon";
        public const string NAME = "Connected Doors";
        public const string VERSION = "1.0.1";

        public const string PocketRoomsGuid = "MelanieMelicious.pocketRoom";
        public const string PocketRoomLibGuid = "MelanieMelicious.pocketRoomLib";
        public const string DawnLibGuid = "com.github.teamxiaolan.dawnlib";

        public const string DawnNamespace = "ConnectedDoors";
    }
}
