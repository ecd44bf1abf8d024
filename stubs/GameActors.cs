// Stand-in for the game's actors (global namespace, GameNetcodeStuff): the enemy base class that
// thinks every AIIntervalTime and walks to its destination, grabbable items that follow what holds
// them and fall to the floor, players, entrances, interact triggers, the HUD's tips and walkie-talkies.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInHangarShipRoom;
        public bool isHoldingObject, isTypingChat, inTerminalMenu, performingEmote;
        public GrabbableObject currentlyHeldObjectServer;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public QuickMenuManager quickMenuManager;

        private void Update()
        {
            Collider room = StartOfRound.Instance != null ? StartOfRound.Instance.shipInnerRoomBounds : null;
            isInHangarShipRoom = room != null && room.bounds.Contains(transform.position + Vector3.up * 0.5f);
        }

        /// <summary>
        /// placeObject, parentObjectTo and placePosition are ignored here, so the item always drops
        /// to the floor below. In the game, placeObject puts the item at placePosition under
        /// parentObjectTo.
        /// </summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null,
            Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            isHoldingObject = false;
            currentlyHeldObjectServer = null;
            item.isHeld = false;
            item.playerHeldBy = null;
            item.parentObject = null;
            StartOfRound sor = StartOfRound.Instance;
            item.transform.SetParent(isInHangarShipRoom ? sor.elevatorTransform : sor.propsContainer, true);
            item.isInShipRoom = item.isInElevator = isInHangarShipRoom;
            item.FallToGround();
        }
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class Item : ScriptableObject
{
    public string itemName;
    public float weight = 1f;
    public bool twoHanded;
    public float verticalOffset;
    public Vector3 positionOffset, rotationOffset;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Transform parentObject;
    public PlayerControllerB playerHeldBy;
    public bool isHeld, isPocketed, isHeldByEnemy, grabbableToEnemies = true, deactivated;
    public bool hasHitGround = true, isInFactory, isInShipRoom, isInElevator;
    public float fallTime = 1f;
    public int floorYRot = -1;
    /// <summary>Where a fall starts and ends, in the parent's space.</summary>
    public Vector3 startFallingPosition, targetFloorPosition;

    public virtual void GrabItemFromEnemy(EnemyAI enemy) => playerHeldBy = null;
    public virtual void DiscardItemFromEnemy() => isHeldByEnemy = false;

    public void EnablePhysics(bool enable)
    {
        foreach (Collider c in GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger)) c.enabled = enable;
    }

    /// <summary>The floor under a point (under the item by default), raised by the item's offset.</summary>
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position + Vector3.up * 0.15f;
        return Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, 268437761, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * itemProperties.verticalOffset : startPosition;
    }

    public void FallToGround()
    {
        fallTime = 0f;
        hasHitGround = false;
        Transform p = transform.parent;
        startFallingPosition = p != null ? p.InverseTransformPoint(transform.position) : transform.position;
        Vector3 floor = GetItemFloorPosition();
        targetFloorPosition = p != null ? p.InverseTransformPoint(floor) : floor;
    }

    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
            transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
            return;
        }
        if (hasHitGround) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        hasHitGround = fallTime >= 1f;
    }
}

public class ExtensionLadderItem : GrabbableObject { }

public class WalkieTalkie : GrabbableObject
{
    private static readonly List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public bool isBeingUsed;
    public AudioSource thisAudio;

    private void Awake() => allWalkieTalkies.Add(this);

    /// <summary>A sound made near a player is heard from every walkie-talkie in use.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (WalkieTalkie w in allWalkieTalkies.Where(w => w != null && w.isBeingUsed && w.thisAudio != audioSource))
            w.thisAudio.PlayOneShot(clip, vol);
    }
}

public class EnemyAI : NetworkBehaviour
{
    public NavMeshAgent agent;
    public Transform eye;
    public AudioSource creatureSFX, creatureVoice;
    public Animator creatureAnimator;
    public float AIIntervalTime = 0.2f;
    public bool inSpecialAnimation, isEnemyDead, isOutside, isInsidePlayerShip, moveTowardsDestination, removedPowerLevel;
    public Vector3 destination, prevDestination, serverPosition;
    public int enemyHP = 3;
    public float stunNormalizedTimer;
    private float untilNextInterval;

    public virtual void Awake() => serverPosition = transform.position;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        RoundManager.Instance.SpawnedEnemies.Add(this);
        RoundManager.Instance.numberOfEnemiesInScene++;
    }

    public virtual void Update()
    {
        if (!IsServer || inSpecialAnimation || isEnemyDead) return;
        untilNextInterval -= Time.deltaTime;
        if (untilNextInterval > 0f) return;
        untilNextInterval = AIIntervalTime;
        DoAIInterval();
    }

    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination) agent.SetDestination(destination);
        SyncPositionToClients();
    }

    /// <summary>
    /// checkForPath is ignored and true is always returned. In the game, a set checkForPath first
    /// computes a NavMesh path and returns false, leaving the enemy's destination unchanged, when
    /// no path reaches the position.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        moveTowardsDestination = true;
        destination = position;
        return true;
    }

    /// <summary>
    /// This only records the position. The game's version also sends the enemy's position to the
    /// clients.
    /// </summary>
    public void SyncPositionToClients() => serverPosition = transform.position;
    public void SetEnemyOutside(bool outside = false) => isOutside = outside;

    public void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool onlyOwnMesh = false)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = enable;
    }

    public void SetItemInElevatorNonPlayer(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject item)
    {
        item.isInShipRoom = droppedInShipRoom;
        item.isInElevator = droppedInElevator;
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        enemyHP -= force;
    /// <summary>
    /// The destroy argument is ignored here and the object stays spawned. In the game, a set
    /// destroy also despawns the enemy.
    /// </summary>
    public virtual void KillEnemy(bool destroy = false) => isEnemyDead = true;
    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null) =>
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
    public virtual void HitFromExplosion(float distance) => HitEnemy(2);
    public override void OnDestroy() => RoundManager.Instance?.SpawnedEnemies.Remove(this);
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public int numberOfEnemiesInScene;

    private void Awake() => Instance = this;
}

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public EntranceTeleport exitScript;

    /// <summary>Pairs this door with the one of the same id on the other side.</summary>
    public bool FindExitPoint()
    {
        exitScript = FindObjectsOfType<EntranceTeleport>()
            .FirstOrDefault(e => e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding);
        return exitScript != null;
    }
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "Use : [E]", holdTip = "";
    public Sprite hoverIcon, disabledHoverIcon;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public InteractEvent onInteract = new InteractEvent();

    /// <summary>The player's press, or the end of his hold when holdInteraction is set.</summary>
    public void Interact(Transform playerTransform) => onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    private void Awake() => Instance = this;

    /// <summary>
    /// This only writes the text to the log and ignores useSave and prefsKey. The game shows the
    /// tip on the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Debug.Log($"tip: {headerText}: {bodyText}");
}
