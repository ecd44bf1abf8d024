// Stand-in for the game's ship and save (global namespace): StartOfRound with the ship's phases (in
// orbit, coming down at 2 m/s with the doors enabled, landed, leaving) carrying the players aboard,
// the ship unlockables bought, stored and spawned, and GameNetworkManager saving and resetting them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class SelectableLevel : ScriptableObject
{
    public int levelID;
    public string sceneName;
}

public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public GameObject prefabObject;
    public bool IsPlaceable;
    public bool hasBeenUnlockedByPlayer, inStorage, hasBeenMoved;
    public Vector3 placedPosition, placedRotation;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID;
    public AudioClip placeObjectSFX;
}

/// <summary>Keeps a ship object at its offset in the ship, or out of the world while stored.</summary>
public class AutoParentToShip : MonoBehaviour
{
    public Vector3 positionOffset, rotationOffset;
    public int unlockableID = -1;
    public bool disableObject;

    private void Awake() => Follow();
    private void LateUpdate() => Follow();

    private void Follow()
    {
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (ship == null) return;
        if (disableObject)
        {
            transform.position = new Vector3(800f, -100f, 0f);
            return;
        }
        transform.position = ship.TransformPoint(positionOffset);
        transform.rotation = ship.rotation * Quaternion.Euler(rotationOffset);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Transform elevatorTransform, shipDoorNode, middleOfShipNode, propsContainer;
    public Collider shipInnerRoomBounds, shipStrictInnerRoomBounds;
    /// <summary>The layers Room (8) and Colliders (11), and with them Default (0).</summary>
    public int collidersAndRoomMask = (1 << 8) | (1 << 11);
    public int collidersAndRoomMaskAndDefault = 1 | (1 << 8) | (1 << 11);
    public UnlockablesList unlockablesList;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();
    public SelectableLevel currentLevel;
    public bool inShipPhase = true, shipIsLeaving, shipHasLanded, shipDoorsEnabled, isChallengeFile;
    /// <summary>The ship's height in orbit; it lands at height 0.</summary>
    public float orbitHeight = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (IsServer) LoadUnlockables();
    }

    /// <summary>The lever: the ship leaves orbit and comes down to the moon.</summary>
    public void StartGame()
    {
        inShipPhase = false;
        shipDoorsEnabled = true;
    }

    public void ShipLeave()
    {
        shipIsLeaving = true;
        shipHasLanded = false;
        shipDoorsEnabled = false;
    }

    private void Update()
    {
        Vector3 at = elevatorTransform.position;
        float goal = inShipPhase || shipIsLeaving ? orbitHeight : 0f;
        var step = new Vector3(0f, Mathf.MoveTowards(at.y, goal, 2f * Time.deltaTime) - at.y, 0f);
        if (step.y != 0f)
        {
            elevatorTransform.position = at + step;
            foreach (PlayerControllerB p in allPlayerScripts)
                if (p != null && p.isInHangarShipRoom) p.transform.position += step;
        }
        if (elevatorTransform.position.y != goal) return;
        if (shipIsLeaving)
        {
            shipIsLeaving = false;
            inShipPhase = true;
        }
        else if (!inShipPhase) shipHasLanded = true;
    }

    /// <summary>The terminal's purchase; a stored object comes back out of storage.</summary>
    public void BuyShipUnlockableServerRpc(int unlockableID)
    {
        // This is named as a ServerRpc but is a plain method here. It runs at once on whoever
        // calls it, with no check that the caller is the server. With Netcode's ServerRpc, a
        // client's call runs on the server.
        UnlockableItem u = unlockablesList.unlockables[unlockableID];
        if (u.hasBeenUnlockedByPlayer && !u.inStorage) return;
        u.hasBeenUnlockedByPlayer = true;
        u.inStorage = false;
        if (SpawnedShipUnlockables.TryGetValue(unlockableID, out GameObject g) && g != null)
            g.GetComponent<AutoParentToShip>().disableObject = false;
        else SpawnUnlockable(unlockableID);
    }

    /// <summary>Build mode's storage: the object stays spawned, out of the world.</summary>
    public void StoreShipObjectServerRpc(int unlockableID)
    {
        // Like the purchase above, this runs locally on the caller rather than being sent to the
        // server as an RPC.
        if (!SpawnedShipUnlockables.TryGetValue(unlockableID, out GameObject g) || g == null) return;
        unlockablesList.unlockables[unlockableID].inStorage = true;
        g.GetComponent<AutoParentToShip>().disableObject = true;
    }

    private void SpawnUnlockable(int unlockableID)
    {
        GameObject prefab = unlockablesList.unlockables[unlockableID].prefabObject;
        if (prefab == null) return;
        GameObject g = Instantiate(prefab, elevatorTransform.position, elevatorTransform.rotation);
        g.GetComponent<NetworkObject>().Spawn();
        SpawnedShipUnlockables[unlockableID] = g;
    }

    /// <summary>Puts the ship as the save file has it: what stands there now is taken away first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadUnlockables()
    {
        foreach (GameObject g in SpawnedShipUnlockables.Values.Where(g => g != null))
            g.GetComponent<NetworkObject>().Despawn();
        SpawnedShipUnlockables.Clear();
        string file = GameNetworkManager.Instance.currentSaveFileName;
        int[] bought = ES3.Load("UnlockedShipObjects", file, new int[0]);
        for (int i = 0; i < unlockablesList.unlockables.Count; i++)
        {
            UnlockableItem u = unlockablesList.unlockables[i];
            u.hasBeenUnlockedByPlayer = bought.Contains(i);
            u.inStorage = u.hasBeenUnlockedByPlayer && ES3.Load("ShipUnlockStored_" + u.unlockableName, file, false);
            if (u.hasBeenUnlockedByPlayer && !u.inStorage) SpawnUnlockable(i);
        }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => isHostingGame = NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        if (!isHostingGame) return;
        List<UnlockableItem> all = StartOfRound.Instance.unlockablesList.unlockables;
        int[] bought = Enumerable.Range(0, all.Count).Where(i => all[i].hasBeenUnlockedByPlayer || all[i].inStorage).ToArray();
        ES3.Save("UnlockedShipObjects", bought, currentSaveFileName);
        foreach (int i in bought) ES3.Save("ShipUnlockStored_" + all[i].unlockableName, all[i].inStorage, currentSaveFileName);
    }

    /// <summary>A fired crew starts over: nothing bought.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues()
    {
        if (isHostingGame) ES3.Save("UnlockedShipObjects", new int[0], currentSaveFileName);
    }
}
