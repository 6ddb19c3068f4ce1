// Stand-in for the game's own classes that the plug-in touches: unlockables, the round that spawns
// them, the terminal, and the parts of ship furniture.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode
{
}

public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public TerminalNode shopSelectionNode;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
    public bool inStorage;
    public bool hasBeenMoved;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public UnlockablesList unlockablesList;

    private void Awake()
    {
        Instance = this;
        if (unlockablesList == null)
        {
            unlockablesList = new UnlockablesList();
        }
    }

    // Spawns each bought unlockable that is not in storage from its prefab. Not inlined, so patches
    // on it always run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadUnlockables()
    {
        foreach (UnlockableItem item in unlockablesList.unlockables.ToArray())
        {
            if (item.hasBeenUnlockedByPlayer && !item.inStorage && item.prefabObject != null)
            {
                Object.Instantiate(item.prefabObject);
            }
        }
    }
}

public class Terminal : NetworkBehaviour
{
    // The store is set up here in the game; the stand-in only has to wake so hooks on it run.
    private void Awake()
    {
    }
}

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip;
    public string disabledHoverTip;
    public bool interactable = true;
}

public class AutoParentToShip : NetworkBehaviour
{
    public int unlockableID = -1;
    public bool disableObject;
}

public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID = -1;
}
