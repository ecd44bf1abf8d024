// The small world the host builds: the ship (coming down from orbit), the moon's ground, the main
// entrance and its pair inside the factory, four player slots with their body rigs, and scrap on the
// ground near the ship; and what the players do in it.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TooManyEmotes;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace Example;

/// <summary>
/// The players are addressed by slot 0 to 3 across Players, walkingTo and spines. Host calls Step
/// once on every frame, before the game loop runs.
/// </summary>
public sealed class World
{
    /// <summary>
    /// Layer of the ship's walls and floor. Step's ground ray uses the mask 1 | (1 &lt;&lt; 8),
    /// which covers layer 0 (the moon and factory floors) and this layer.
    /// </summary>
    private const int Room = 8;
    private const float WalkSpeed = 4f;
    /// <summary>
    /// The top face is at y 0 (centre -0.5, height 1), and the ground spans 200 by 100 m.
    /// </summary>
    private static readonly Bounds Moon = new Bounds(new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 100f));
    /// <summary>
    /// The top face is at y -100, under the inside entrance at (40, -100, 0).
    /// </summary>
    private static readonly Bounds Factory = new Bounds(new Vector3(40f, -100.5f, 0f), new Vector3(60f, 1f, 60f));
    /// <summary>The Company's walkable ground is by its building, far from where the ship lands.</summary>
    private static readonly Bounds CompanyDesk = new Bounds(new Vector3(0f, -0.5f, 80f), new Vector3(20f, 1f, 10f));

    public readonly StartOfRound Round;
    public readonly PlayerControllerB[] Players = new PlayerControllerB[4];
    /// <summary>
    /// Case-insensitive, so "grab 1 bottle" finds "Bottle".
    /// </summary>
    public readonly Dictionary<string, GrabbableObject> Items = new Dictionary<string, GrabbableObject>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each slot's target, or null. WalkTo sets it and Step clears it on arrival.
    /// </summary>
    private readonly Vector3?[] walkingTo = new Vector3?[4];
    /// <summary>
    /// The hip bone of each slot, kept so Step can sway it while the player emotes.
    /// </summary>
    private readonly Transform[] spines = new Transform[4];

    public World(bool tooManyEmotes, bool lethalEmotes)
    {
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();

        var ship = new GameObject("HangarShip");
        ship.transform.position = new Vector3(0f, 20f, 0f);
        Box(ship, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(10f, 0.2f, 6f), Room, false);
        Box(ship, "WallBack", new Vector3(-5.1f, 1.5f, 0f), new Vector3(0.2f, 3f, 6.4f), Room, false);
        Box(ship, "WallLeft", new Vector3(0f, 1.5f, -3.1f), new Vector3(10.4f, 3f, 0.2f), Room, false);
        Box(ship, "WallRight", new Vector3(0f, 1.5f, 3.1f), new Vector3(10.4f, 3f, 0.2f), Room, false);
        Box(ship, "WallDoorLeft", new Vector3(5.1f, 1.5f, -2f), new Vector3(0.2f, 3f, 2f), Room, false);
        Box(ship, "WallDoorRight", new Vector3(5.1f, 1.5f, 2f), new Vector3(0.2f, 3f, 2f), Room, false);
        // The room bounds are triggers on layer 2. Step's ray misses them twice over: through its
        // mask and through QueryTriggerInteraction.Ignore. The strict bounds, 9 by 5 m, sit inside
        // the 10 by 6 m room.
        BoxCollider room = Box(ship, "ShipInnerRoomBounds", new Vector3(0f, 1.5f, 0f), new Vector3(10f, 3f, 6f), 2, true);
        BoxCollider strict = Box(ship, "ShipStrictInnerRoomBounds", new Vector3(0f, 1.5f, 0f), new Vector3(9f, 3f, 5f), 2, true);
        GameObject cupboard = Child(ship, "Cupboard", new Vector3(-4f, 0f, -2.3f));
        // 4000 samples at 8000 Hz make a half-second clip.
        cupboard.AddComponent<PlaceableShipObject>().placeObjectSFX = AudioClip.Create("PlaceFurniture", 4000, 1, 8000, false);
        cupboard.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
        cupboard.AddComponent<InteractTrigger>().hoverIcon = new Sprite { name = "HandIcon" };

        Box(new GameObject("Moon"), "Ground", Moon.center, Moon.size, 0, false);
        Box(new GameObject("Factory"), "FactoryFloor", Factory.center, Factory.size, 0, false);
        // The factory floor is always walkable. Land only switches between the moon and the
        // Company ground.
        NavMesh.Walkable.Add(Factory);
        // Both doors have entranceId 0, which makes them a pair. The outside point is 1.5 m toward
        // the ship, and the inside point is 1.5 m the other way.
        Entrance("MainEntrance", new Vector3(40f, 0f, 0f), new Vector3(-1.5f, 0f, 0f), true);
        Entrance("MainEntranceInside", new Vector3(40f, -100f, 0f), new Vector3(1.5f, 0f, 0f), false);
        var props = new GameObject("PropsContainer");

        var list = ScriptableObject.CreateInstance<UnlockablesList>();
        list.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit", unlockableType = 0 });
        list.unlockables.Add(new UnlockableItem { unlockableName = "Cupboard", unlockableType = 1, IsPlaceable = true, hasBeenUnlockedByPlayer = true });
        var round = new GameObject("StartOfRound");
        // The StartOfRound is built inactive, so every field below and all players are set before
        // it wakes in SetActive(true). Its Awake, and any postfix on it, sees a finished world.
        round.SetActive(false);
        Round = round.AddComponent<StartOfRound>();
        Round.elevatorTransform = ship.transform;
        Round.shipInnerRoomBounds = room;
        Round.shipStrictInnerRoomBounds = strict;
        Round.shipDoorNode = Child(ship, "ShipDoorNode", new Vector3(5f, 0f, 0f)).transform;
        Round.middleOfShipNode = Child(ship, "MiddleOfShipNode", Vector3.zero).transform;
        Round.propsContainer = props.transform;
        Round.unlockablesList = list;
        // Sets the moon level and ground before the round wakes.
        Land(false);
        // The round holds this same array, which the next line fills in place.
        Round.allPlayerScripts = Players;
        for (int i = 0; i < Players.Length; i++) Players[i] = Player(i, tooManyEmotes, lethalEmotes);
        Players[0].isPlayerControlled = true;
        Players[0].playerUsername = "Host";
        GameNetworkManager.Instance.localPlayerController = Players[0];
        round.SetActive(true);

        // Scrap sits on the ground outside the ship, 8 to 10 m along x from its origin. Each item
        // is registered in Items by name.
        Scrap<GrabbableObject>("Bottle", 1.1f, new Vector3(8f, 0f, 2f), new Vector3(0.1f, 0.3f, 0.1f), props);
        Scrap<GrabbableObject>("Engine", 1.9f, new Vector3(8f, 0f, -2f), new Vector3(0.5f, 0.4f, 0.6f), props);
        // The "Heavy slowdown" setting describes items over 1.5 as heavy. Of these three, only the
        // Engine at 1.9 is.
        Scrap<ExtensionLadderItem>("Ladder", 1.3f, new Vector3(10f, 0f, 0f), new Vector3(0.4f, 0.15f, 2.6f), props);
    }

    private static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent.transform, false);
        g.transform.localPosition = local;
        return g;
    }

    /// <summary>
    /// The child sits at the parent's origin and only the collider is offset. Centre and size are
    /// therefore in the parent's space.
    /// </summary>
    private static BoxCollider Box(GameObject parent, string name, Vector3 center, Vector3 size, int layer, bool trigger)
    {
        GameObject g = Child(parent, name, Vector3.zero);
        g.layer = layer;
        BoxCollider c = g.AddComponent<BoxCollider>();
        c.center = center;
        c.size = size;
        c.isTrigger = trigger;
        return c;
    }

    private static void Entrance(string name, Vector3 at, Vector3 point, bool outside)
    {
        var g = new GameObject(name);
        g.transform.position = at;
        g.AddComponent<NetworkObject>().Spawn();
        EntranceTeleport e = g.AddComponent<EntranceTeleport>();
        e.entranceId = 0;
        e.isEntranceToBuilding = outside;
        e.entrancePoint = Child(g, "EntrancePoint", point).transform;
    }

    private void Scrap<T>(string name, float weight, Vector3 at, Vector3 size, GameObject props) where T : GrabbableObject
    {
        GameObject g = Child(props, name, at);
        g.AddComponent<NetworkObject>().Spawn();
        MeshRenderer r = g.AddComponent<MeshRenderer>();
        // Lifts the box by half its height so it stands on the item's origin. For example, the
        // Engine's 0.4 m box is centred at 0.2 m.
        r.meshCenter = new Vector3(0f, size.y / 2f, 0f);
        r.meshSize = size;
        T item = g.AddComponent<T>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name;
        item.itemProperties.weight = weight;
        Items[name] = item;
    }

    private PlayerControllerB Player(int slot, bool tooManyEmotes, bool lethalEmotes)
    {
        var g = new GameObject("Player" + slot);
        // Placed through the ship's transform, so the players stand in a row inside the ship 20 m
        // up. Slot 0 is at z -1.5 and slot 3 at z 1.5.
        g.transform.position = Round.elevatorTransform.TransformPoint(new Vector3(-2f, 0f, -1.5f + slot));
        g.AddComponent<NetworkObject>().Spawn();
        PlayerControllerB p = g.AddComponent<PlayerControllerB>();
        p.playerUsername = "Player #" + slot;
        p.quickMenuManager = g.AddComponent<QuickMenuManager>();
        p.gameplayCamera = Child(g, "Camera", new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
        p.playerBodyAnimator = Child(g, "BodyAnimator", Vector3.zero).AddComponent<Animator>();
        // Declares the integer that Host.Emote sets when no emote mod is loaded.
        p.playerBodyAnimator.controllerParameters = "emoteNumber:Int";

        // the game's metarig: the hips ("spine") hold the thighs and the rest of the body
        GameObject spine = Child(Child(Child(g, "ScavengerModel", Vector3.zero), "metarig", Vector3.zero), "spine", new Vector3(0f, 0.95f, 0f));
        spines[slot] = spine.transform;
        Child(Child(spine, "thigh.L", new Vector3(-0.12f, -0.05f, 0f)), "foot.L", new Vector3(0f, -0.85f, 0.05f));
        Child(Child(spine, "thigh.R", new Vector3(0.12f, -0.05f, 0f)), "foot.R", new Vector3(0f, -0.85f, 0.05f));
        GameObject chest = Child(spine, "spine.003", new Vector3(0f, 0.45f, 0f));
        Child(chest, "spine.004", new Vector3(0f, 0.25f, 0f));
        Child(Child(chest, "arm.L_upper", new Vector3(-0.2f, 0.05f, 0f)), "hand.L", new Vector3(-0.05f, -0.55f, 0.05f));
        // hand.R is the bone Host.Grab parents items to.
        Child(Child(chest, "arm.R_upper", new Vector3(0.2f, 0.05f, 0f)), "hand.R", new Vector3(0.05f, -0.55f, 0.05f));

        // Each emote mod gets its own skeleton. With both mods loaded, both components are added.
        if (tooManyEmotes) g.AddComponent<EmoteControllerPlayer>().animator = Humanoid(g);
        if (lethalEmotes) g.AddComponent<BoneMapper>().emoteSkeletonAnimator = Humanoid(g);
        return p;
    }

    /// <summary>The humanoid skeleton an emote mod animates, mapped onto the player's rig.</summary>
    private static Animator Humanoid(GameObject player)
    {
        Animator a = Child(player, "EmoteSkeleton", Vector3.zero).AddComponent<Animator>();
        var map = new (HumanBodyBones, string)[]
        {
            (HumanBodyBones.Hips, "spine"), (HumanBodyBones.Chest, "spine.003"), (HumanBodyBones.Head, "spine.004"),
            (HumanBodyBones.LeftUpperArm, "arm.L_upper"), (HumanBodyBones.RightUpperArm, "arm.R_upper"),
            (HumanBodyBones.LeftHand, "hand.L"), (HumanBodyBones.RightHand, "hand.R"),
            (HumanBodyBones.LeftUpperLeg, "thigh.L"), (HumanBodyBones.RightUpperLeg, "thigh.R"),
            (HumanBodyBones.LeftFoot, "foot.L"), (HumanBodyBones.RightFoot, "foot.R")
        };
        foreach ((HumanBodyBones bone, string name) in map) a.MapBone(bone, DinguPet.Plugin.AcharFundo(player.transform, name));
        return a;
    }

    /// <summary>The moon the ship goes to: its level and walkable ground.</summary>
    public void Land(bool company)
    {
        // Every Land makes a new level object: ID 3 for the Company, 0 for the moon.
        Round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        Round.currentLevel.levelID = company ? 3 : 0;
        Round.currentLevel.sceneName = company ? "CompanyBuilding" : "Level1Experimentation";
        // Both grounds are removed before one is added, so repeated landings leave only the chosen
        // ground walkable.
        NavMesh.Walkable.Remove(Moon);
        NavMesh.Walkable.Remove(CompanyDesk);
        NavMesh.Walkable.Add(company ? CompanyDesk : Moon);
    }

    /// <summary>
    /// Only stores the target. The movement happens over the following frames in Step.
    /// </summary>
    public void WalkTo(int slot, Vector3 target) => walkingTo[slot] = target;

    public void Face(int slot, Vector3 point)
    {
        Transform t = Players[slot].transform;
        Vector3 d = point - t.position;
        d.y = 0f;
        // Height is ignored. A target less than 1 mm away horizontally (squared length 1e-6) gives
        // no direction to face, so the rotation is left alone.
        if (d.sqrMagnitude > 1e-6f) t.rotation = Quaternion.LookRotation(d);
    }

    /// <summary>The players' own movement for one frame: walking where told, and an emote's sway.</summary>
    public void Step(float dt)
    {
        for (int i = 0; i < Players.Length; i++)
        {
            PlayerControllerB p = Players[i];
            if (walkingTo[i] is Vector3 goal)
            {
                Vector3 to = goal - p.transform.position;
                to.y = 0f;
                // At 4 m/s a 0.02 s frame covers 0.08 m. A goal 0.05 m away is reached in this
                // frame, and the player snaps exactly onto it.
                if (to.magnitude <= WalkSpeed * dt) walkingTo[i] = null;
                else Face(i, goal);
                Vector3 next = p.transform.position + (walkingTo[i] == null ? to : to.normalized * WalkSpeed * dt);
                // The ray starts 1 m above the next spot and reaches 2 m down, so ground up to 1 m
                // higher or lower is followed. With no ground hit, the height stays as it was.
                if (Physics.Raycast(next + Vector3.up, Vector3.down, out RaycastHit floor, 2f, 1 | (1 << Room), QueryTriggerInteraction.Ignore))
                    next.y = floor.point.y;
                p.transform.position = next;
            }
            // Any of the three emote sources counts as emoting.
            bool emoting = p.performingEmote || p.GetComponent<EmoteControllerPlayer>()?.isPerformingEmote == true
                           || p.GetComponent<BoneMapper>()?.currentClip != null;
            // Sways the hips by 0.02 m at 2 Hz (sin(4πt) repeats every 0.5 s), and puts them back
            // at 0.95 m when not emoting.
            spines[i].localPosition = new Vector3(0f, 0.95f + (emoting ? 0.02f * Mathf.Sin(Time.time * 4f * Mathf.PI) : 0f), 0f);
        }
    }
}
