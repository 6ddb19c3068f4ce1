/*
 * Checks the Connected Doors plug-in: what it registers, when loading is refused or fails, how
 * placed doors link and unlink, and how it keeps unlockable ids and prefabs right through a round.
 * The constructor clears the shared static scene, loader and registries before each test. Each
 * test then loads the dependencies and the plug-in through Chainloader, builds a round with
 * StartRound and spawns doors with Place. Results are read from the scene and from the log text
 * captured from Console. Tests run one at a time because all of this state is static.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Dawn;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConnectedDoors.Tests
{
    // Each test starts from an empty scene and loader, and reads what the plug-in logs.
    public class ConnectedDoorsTests : IDisposable
    {
        private const string ConfigPath = "BepInEx/config/ConnectedDoors.PocketRoomAddon.cfg";
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();

        public ConnectedDoorsTests()
        {
            // Destroying each root also destroys its children and calls OnDisable and OnDestroy on
            // behaviours that were awake, so the previous test's doors and plug-ins stop reacting;
            // the loader's manager object goes too, and since a destroyed object compares equal to
            // null, the next Load makes a new one.
            foreach (GameObject root in GameObject.All.Where(g => g.transform.parent == null).ToArray())
            {
                Object.DestroyImmediate(root);
            }
            // Given no id, UnpatchAll removes the patches of every Harmony instance, not only one
            // named tests, so plug-ins loaded again patch each game method once.
            new Harmony("tests").UnpatchAll();
            // Emptied so the hard-dependency check in Chainloader.Load starts with nothing loaded.
            Chainloader.PluginInfos.Clear();
            DawnLib.Unlockables.Clear();
            DawnLib.NetworkPrefabs.Clear();
            // Plugin.Doors is static and would otherwise keep the previous test's doors.
            Plugin.Doors.Clear();
            // Without this file the plug-in's price falls back to its default.
            if (File.Exists(ConfigPath))
            {
                File.Delete(ConfigPath);
            }
            // Every ManualLogSource writes through Console, so log collects what the loader and
            // the plug-in print; Dispose restores the real output.
            Console.SetOut(log);
        }

        public void Dispose()
        {
            Console.SetOut(console);
        }

        [Theory]
        [InlineData(25, 25)]
        [InlineData(-5, 0)]
        public void LoadRegistersTwoDoorsAtTheConfiguredPrice(int configured, int expected)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, "[General]\nPrice = " + configured + "\n");
            UnlockableItem template = LoadDependencies().unlockList[0];
            // The template is marked bought, stored and moved so the checks below show that none
            // of these flags reach the doors.
            template.alreadyUnlocked = template.hasBeenUnlockedByPlayer = template.inStorage = template.hasBeenMoved = true;
            Chainloader.Load(typeof(Plugin));

            Assert.Contains("Using the door of 'Pocket Room'", log.ToString());
            // In the second case the configured -5 shows up as price 0 in the log and in each
            // Cost.
            Assert.Contains("Registered 'connecteddoor1' (price " + expected + ").", log.ToString());
            Assert.Contains("loaded: 2 doors registered.", log.ToString());
            Assert.Equal(new[] { "connecteddoor0", "connecteddoor1" }, DawnLib.Unlockables.Select(u => u.Key.Key));
            for (int i = 0; i < 2; i++)
            {
                GameObject prefab = DawnLib.NetworkPrefabs[i];
                UnlockableItem item = DawnLib.Unlockables[i].Item;
                Assert.Equal(expected, DawnLib.Unlockables[i].Cost);
                Assert.Same(prefab, item.prefabObject);
                Assert.False(item.alreadyUnlocked || item.hasBeenUnlockedByPlayer || item.inStorage || item.hasBeenMoved);
                Assert.Equal(1, prefab.transform.childCount);
                Assert.Equal("Door", prefab.transform.GetChild(0).gameObject.name);
                Assert.Null(prefab.GetComponent<PocketRoom>());
                Assert.Equal(i, prefab.GetComponent<ConnectedDoorLink>().index);
                InteractTrigger interact = prefab.GetComponentInChildren<InteractTrigger>(true);
                Assert.Equal("Go through : [LMB]", interact.hoverTip);
                Assert.Equal("Nothing on the other side", interact.disabledHoverTip);
                // The network id is StableHash of ConnectedDoors/connecteddoor plus the index,
                // ConnectedDoors/connecteddoor1 for the second door, so it comes out the same on
                // every run.
                Assert.Equal(Plugin.StableHash("ConnectedDoors/connecteddoor" + i), prefab.GetComponent<NetworkObject>().GlobalObjectIdHash);
            }
        }

        [Theory]
        [InlineData(typeof(PocketRoomLibPlugin))]
        [InlineData(typeof(PocketRoomsPlugin))]
        [InlineData(typeof(DawnLibPlugin))]
        public void LoaderRefusesThePluginWithoutADependency(Type leftOut)
        {
            // The three dependencies always come before Plugin, so its refusal is caused by the
            // one left out and not by load order.
            Chainloader.Load(new[] { typeof(PocketRoomLibPlugin), typeof(PocketRoomsPlugin), typeof(DawnLibPlugin), typeof(Plugin) }.Where(t => t != leftOut).ToArray());

            Assert.Contains("Could not load [Connected Doors", log.ToString());
            Assert.False(Chainloader.PluginInfos.ContainsKey(ModInfo.GUID));
            // No Plugin component was added, so its Awake never ran and nothing was registered.
            Assert.Empty(Object.FindObjectsOfType<Plugin>());
            Assert.Empty(DawnLib.Unlockables);
        }

        [Theory]
        [InlineData("no furniture")]
        [InlineData("no NetworkObject")]
        [InlineData("no entrance teleport")]
        public void StartFailsWithoutUsableFurniture(string fault)
        {
            PocketRoomsPlugin pocketRooms = LoadDependencies();
            GameObject furniture = pocketRooms.unlockList[0].prefabObject;
            if (fault == "no furniture")
            {
                pocketRooms.unlockList = new UnlockableItem[0];
            }
            else if (fault == "no NetworkObject")
            {
                Object.DestroyImmediate(furniture.GetComponent<NetworkObject>());
            }
            else
            {
                // For this case the first RoomTeleport under the furniture, inactive ones
                // included, is made an exit.
                furniture.GetComponentInChildren<RoomTeleport>(true).isExit = true;
            }
            Chainloader.Load(typeof(Plugin));

            Assert.Contains("could not start, no doors were added", log.ToString());
            // A failed start leaves neither an unlockable nor a network prefab registered.
            Assert.Empty(DawnLib.Unlockables);
            Assert.Empty(DawnLib.NetworkPrefabs);
        }

        [Fact]
        public void PlacedDoorsLinkAndAStoredDoorLeavesDeadEnds()
        {
            LoadAll();
            // Place orders by index, so doors[0] has index 0 and doors[1] has index 1.
            ConnectedDoorLink[] doors = Place(StartRound(), 0, 1);
            Assert.Equal(2, doors.Length);
            AssertLinked(doors[0], doors[1]);
            AssertLinked(doors[1], doors[0]);
            // Only placed copies get linked; the teleport on each prefab keeps a null exit point.
            foreach (GameObject prefab in DawnLib.NetworkPrefabs)
            {
                Assert.Null(prefab.GetComponent<ConnectedDoorLink>().teleport!.exitPoint);
            }

            // Storing door 1 changes only its AutoParentToShip flag; RunFrames calls nothing but
            // Update, so the plug-in picks this up during these fifteen Update calls.
            doors[1].ship!.disableObject = true;
            MonoBehaviour.RunFrames(15);
            AssertDeadEnd(doors[0]);
            AssertDeadEnd(doors[1]);

            doors[1].ship!.disableObject = false;
            MonoBehaviour.RunFrames(15);
            AssertLinked(doors[0], doors[1]);
            AssertLinked(doors[1], doors[0]);
        }

        [Fact]
        public void CopiesOfOneDoorNeverLinkAndARemovedDoorCutsTheLink()
        {
            LoadAll();
            StartOfRound round = StartRound();
            Place(round, 0);
            // Door 0 stays bought through every Place call and LoadUnlockables spawns every bought
            // item each time, so this leaves two copies of index 0; the next call leaves three of
            // index 0 and one of index 1.
            ConnectedDoorLink[] copies = Place(round, 0);
            Assert.Equal(2, copies.Length);
            AssertDeadEnd(copies[0]);
            AssertDeadEnd(copies[1]);

            ConnectedDoorLink other = Place(round, 1).Single(d => d.index == 1);
            // copies[0], the first copy placed, links with door 1 even though other copies of
            // index 0 exist.
            AssertLinked(copies[0], other);
            Object.DestroyImmediate(other.gameObject);
            // No frames run after DestroyImmediate, so the link is cut while the door is being
            // destroyed, not by the per-frame check.
            AssertDeadEnd(copies[0]);
            AssertDeadEnd(copies[1]);
        }

        [Fact]
        public void DoorsGetTheirUnlockableIdsBeforeTheySpawn()
        {
            LoadAll();
            // The two extra items hold ids 0 and 1, so the doors, appended after them when the
            // round wakes, get ids 2 and 3.
            StartOfRound round = StartRound(new UnlockableItem(), new UnlockableItem());

            Assert.Contains("'connecteddoor0' has unlockable id 2 (after Terminal.Awake).", log.ToString());
            Assert.Equal(new[] { 2, 3 }, Plugin.Doors.Select(d => d.Prefab!.GetComponent<PlaceableShipObject>().unlockableID));
            ConnectedDoorLink[] doors = Place(round, 0, 1);
            Assert.Equal(new[] { 2, 3 }, doors.Select(d => d.GetComponent<PlaceableShipObject>().unlockableID));
            Assert.Equal(new[] { 2, 3 }, doors.Select(d => d.ship!.unlockableID));

            // Once door 1's item leaves the list it has no id to find, and the prefab keeps the 3
            // it had before.
            round.unlockablesList.unlockables.Remove(Plugin.Doors[1].Item!);
            round.LoadUnlockables();
            Assert.Contains("'connecteddoor1' is not in the unlockables list (before LoadUnlockables)", log.ToString());
            Assert.Equal(3, Plugin.Doors[1].Prefab!.GetComponent<AutoParentToShip>().unlockableID);
        }

        [Fact]
        public void DestroyedPrefabIsRebuiltWithTheSameHash()
        {
            LoadAll();
            // A network manager has to exist so the rebuilt prefab can be registered under the old
            // hash.
            new GameObject("NetworkManager").AddComponent<NetworkManager>();
            uint hash = Plugin.Doors[0].Prefab!.GetComponent<NetworkObject>().GlobalObjectIdHash;
            // The destroyed prefab compares equal to null while Plugin.Doors still holds the
            // reference.
            Object.DestroyImmediate(Plugin.Doors[0].Prefab);
            StartOfRound round = StartRound();

            Assert.Contains("'connecteddoor0' lost its prefab before StartOfRound.Awake", log.ToString());
            GameObject rebuilt = Plugin.Doors[0].Prefab!;
            // The overloaded != treats a destroyed object as null, which Assert.NotNull would not
            // catch.
            Assert.True(rebuilt != null);
            Assert.Same(rebuilt, Plugin.Doors[0].Item!.prefabObject);
            Assert.Equal(hash, rebuilt!.GetComponent<NetworkObject>().GlobalObjectIdHash);
            Assert.Same(rebuilt, NetworkManager.Singleton.NetworkPrefabs[hash]);
            Assert.Equal(0, Place(round, 0).Single().index);
        }

        [Fact]
        public void StableHashIsFnv1a()
        {
            // A change to StableHash would change every door's GlobalObjectIdHash, which the first
            // test derives from it.
            Assert.Equal(0xE40C292Cu, Plugin.StableHash("a"));
        }

        private static PocketRoomsPlugin LoadDependencies()
        {
            Chainloader.Load(typeof(PocketRoomLibPlugin), typeof(PocketRoomsPlugin), typeof(DawnLibPlugin));
            return (PocketRoomsPlugin)Chainloader.PluginInfos[ModInfo.PocketRoomsGuid].Instance;
        }

        private static void LoadAll()
        {
            LoadDependencies();
            Chainloader.Load(typeof(Plugin));
        }

        // A round whose unlockables list already holds the given items, then the terminal.
        private static StartOfRound StartRound(params UnlockableItem[] others)
        {
            GameObject roundObject = new GameObject("StartOfRound");
            // The object stays inactive while StartOfRound is added, so its Awake and the DawnLib
            // postfix that appends the doors wait until the given items are in the list;
            // SetActive(true) then wakes it.
            roundObject.SetActive(false);
            StartOfRound round = roundObject.AddComponent<StartOfRound>();
            round.unlockablesList = new UnlockablesList();
            round.unlockablesList.unlockables.AddRange(others);
            roundObject.SetActive(true);
            // The terminal wakes after the round, the order the plug-in's log line about ids after
            // Terminal.Awake relies on in DoorsGetTheirUnlockableIdsBeforeTheySpawn.
            new GameObject("Terminal").AddComponent<Terminal>();
            return round;
        }

        // Buys the given doors, lets the round spawn them, and returns every placed door by index.
        private static ConnectedDoorLink[] Place(StartOfRound round, params int[] indices)
        {
            foreach (DoorEntry door in Plugin.Doors)
            {
                // Doors not listed are set unbought, but copies spawned by earlier calls stay in
                // the scene.
                door.Item!.hasBeenUnlockedByPlayer = indices.Contains(door.Index);
            }
            round.LoadUnlockables();
            // Returns every door in the scene, not only the ones spawned by this call; OrderBy is
            // stable, so doors with the same index keep the order they were created in.
            return Object.FindObjectsOfType<ConnectedDoorLink>().OrderBy(d => d.index).ToArray();
        }

        private static void AssertLinked(ConnectedDoorLink door, ConnectedDoorLink partner)
        {
            // A linked door exits at its partner's entrance with both triggers on; a dead end
            // exits where it enters with both triggers off.
            Assert.Same(partner.teleport!.entrancePoint, door.teleport!.exitPoint);
            Assert.True(door.walkTrigger!.enabled);
            Assert.True(door.interact!.interactable);
        }

        private static void AssertDeadEnd(ConnectedDoorLink door)
        {
            Assert.Same(door.teleport!.entrancePoint, door.teleport.exitPoint);
            Assert.False(door.walkTrigger!.enabled);
            Assert.False(door.interact!.interactable);
        }
    }
}
