/*
 * Keeps a static list of enabled doors and re-pairs all of them whenever a door is enabled or
 * disabled, and every 15 frames per door. Each door takes as partner the first listed door with
 * another index that is not in storage. It then either points its teleport exit at that partner's
 * entrance and turns its walk trigger and prompt on, or points the exit back at its own entrance
 * and turns both off. Storage is read from the ship-parenting component's disableObject flag,
 * which raises no enable or disable event, so the periodic refresh is what notices it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ConnectedDoors
{
    // Every door prefab carries one of these. The entrance of each door is pointed at the other door as
    // soon as the other one exists in the world, and is cut off otherwise, which also covers storing it.
    public class ConnectedDoorLink : MonoBehaviour
    {
        public int index;
        public RoomTeleport? teleport;
        public Collider? walkTrigger;
        public InteractTrigger? interact;
        public AutoParentToShip? ship;

        // OnEnable on birth, OnDisable on death, so no full-scene search is needed.
        private static readonly List<ConnectedDoorLink> Live = new List<ConnectedDoorLink>();
        private int frame;
        /// <summary>
        /// Nullable so that the first Link call always logs, whatever its result.
        /// </summary>
        private bool? lastConnected;

        private void OnEnable()
        {
            // The check keeps the door from ever being listed twice.
            if (!Live.Contains(this))
            {
                Live.Add(this);
            }
            Plugin.Info("Door " + index + " appeared.");
            RefreshAll();
        }

        private void OnDisable()
        {
            Live.Remove(this);
            // Refreshing after removal lets the remaining door drop its link to this one at once.
            RefreshAll();
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        private void Update()
        {
            frame++;
            // The counter is kept per door, so with two live doors RefreshAll runs twice in every
            // 15 frames.
            if (frame % 15 == 0)
            {
                RefreshAll();
            }
        }

        private bool IsStored()
        {
            return ship != null && ship.disableObject;
        }

        private static void RefreshAll()
        {
            for (int i = 0; i < Live.Count; i++)
            {
                ConnectedDoorLink door = Live[i];

                ConnectedDoorLink? partner = null;
                for (int j = 0; j < Live.Count; j++)
                {
                    ConnectedDoorLink other = Live[j];
                    // Comparing index means two copies of the same door never pair; with doors 0
                    // and 1 both placed and unstored, each picks the other.
                    if (other != door && other.index != door.index && !other.IsStored())
                    {
                        partner = other;
                        break;
                    }
                }

                door.Link(partner);
            }
        }

        private void Link(ConnectedDoorLink? partner)
        {
            if (teleport == null)
            {
                return;
            }

            bool connected = partner != null && partner.teleport != null && partner.teleport.entrancePoint != null
                && teleport.entrancePoint != null && !IsStored();

            // When unlinked, the exit is set to the door's own entrance rather than left on an old
            // partner.
            teleport.exitPoint = connected ? partner!.teleport!.entrancePoint : teleport.entrancePoint;

            if (walkTrigger != null)
            {
                walkTrigger.enabled = connected;
            }
            if (interact != null)
            {
                interact.interactable = connected;
            }

            if (lastConnected != connected)
            {
                lastConnected = connected;
                Plugin.Info(connected
                    ? "Door " + index + " is now connected to door " + partner!.index + "."
                    : "Door " + index + " has no door to connect to (the other door is not placed or is in storage).");
            }
        }
    }
}
