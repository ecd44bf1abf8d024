// The host: loads the plug-ins as the mod loader does (the emote mods named first, then DinguPet),
// builds the world, and runs each command, the game loop going at 50 frames a second.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using DinguPet;
using GameNetcodeStuff;
using TooManyEmotes;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example;

public sealed class Host
{
    /// <summary>
    /// One frame in seconds. Wait turns seconds into frames by dividing by it, so "wait 1" runs 50
    /// frames.
    /// </summary>
    public const float FrameTime = 0.02f;
    private readonly Action<string> print;
    /// <summary>
    /// Lower-cased names from "mod" lines given before the world exists. Start only looks for "tme"
    /// and "lea".
    /// </summary>
    private readonly HashSet<string> mods = new HashSet<string>();
    /// <summary>The protocol version each joined player's copy reports (null: an older copy).</summary>
    private readonly Dictionary<int, int?> joined = new Dictionary<int, int?>();
    /// <summary>
    /// Stays null until the first command that is not "mod". Run uses that null as its sign that
    /// nothing has started yet.
    /// </summary>
    private World world;
    /// <summary>
    /// The last DinguAI.Current that Wait saw, so the reports go out once for each new instance and
    /// not on every frame.
    /// </summary>
    private DinguAI awake;

    /// <summary>
    /// Sets process-wide state before anything loads. Invariant culture makes every printed number
    /// use '.' as the decimal mark. Settings go under the folder's BepInEx/config, saves go to the
    /// folder, and Debug output goes to the same sink as the host's own lines. Random seed 1 makes
    /// random draws, such as Plugin.Som's takes, repeat on every run of the same commands.
    /// </summary>
    public Host(string folder, Action<string> print)
    {
        this.print = print;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        UnityEngine.Debug.Sink = print;
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
        Application.persistentDataPath = folder;
        UnityEngine.Random.InitState(1);
    }

    /// <summary>
    /// The plug-in is put into Chainloader.PluginInfos under its GUID before its component is
    /// added, so it is already registered when the component starts. Location is the file the
    /// plug-in's folder is taken from.
    /// </summary>
    private static void Load(Type type, string location)
    {
        BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
        var info = new PluginInfo { Metadata = meta, Location = location };
        Chainloader.PluginInfos[meta.GUID] = info;
        info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
    }

    /// <summary>
    /// Order matters here. The emote mods go first, then every plug-in type in DinguPet.dll, and
    /// only then the World. The world's StartOfRound wakes inside the World constructor, and
    /// DinguPet's Awake postfix on it must already be patched in to add the Dingu unlockable.
    /// </summary>
    private void Start()
    {
        // The emote mods are compiled into the host, so they report the stubs assembly's path as
        // their location.
        string stubs = typeof(GameObject).Assembly.Location;
        if (mods.Contains("tme")) Load(typeof(TooManyEmotes.Plugin), stubs);
        if (mods.Contains("lea")) Load(typeof(CustomEmotesAPI), stubs);
        Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DinguPet.dll"));
        // Takes every type in the DLL that derives from BaseUnityPlugin and carries BepInPlugin.
        foreach (Type t in plugin.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            Load(t, plugin.Location);
        world = new World(mods.Contains("tme"), mods.Contains("lea"));
        // the first frames start everything, and what the save spawns
        Wait(2 * FrameTime);
    }

    public void Run(string line)
    {
        // Drops everything after '#', then splits on any whitespace (a null separator array). For
        // example, "goto 1 8 0 2 # bottle" becomes ["goto","1","8","0","2"].
        string[] w = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        try
        {
            // "mod TME" is stored as "tme". Once the world exists, a "mod" line falls through to
            // Command and is reported as an unknown command.
            if (w[0] == "mod" && world == null) mods.Add(w[1].ToLowerInvariant());
            else
            {
                if (world == null) Start();
                Command(w);
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is KeyNotFoundException || e is ArgumentException)
        {
            print($"error: {line.Trim()}: {e.Message}");
        }
    }

    /// <summary>
    /// Slots run 0 to 3. Any other number throws IndexOutOfRangeException, which Run prints.
    /// </summary>
    private PlayerControllerB P(string slot) => world.Players[int.Parse(slot)];
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 V(string[] w, int at) => new Vector3(F(w[at]), F(w[at + 1]), F(w[at + 2]));
    /// <summary>
    /// Matches names case-insensitively and returns -1 when nothing matches. That index reaches the
    /// RPCs unchanged.
    /// </summary>
    private int Unlockable(string name) => world.Round.unlockablesList.unlockables.FindIndex(u => string.Equals(u.unlockableName, name, StringComparison.OrdinalIgnoreCase));

    private void Command(string[] w)
    {
        StartOfRound round = world.Round;
        // Read once before the switch, so "join", "e" and "show" see the Dingu as he was before
        // this command ran.
        DinguAI dingu = DinguAI.Current;
        switch (w[0])
        {
            case "wait": Wait(F(w[1])); break;
            case "buy": round.BuyShipUnlockableServerRpc(Unlockable(w[1])); break;
            case "store": round.StoreShipObjectServerRpc(Unlockable(w[1])); break;
            case "land":
                // Only "land company" picks the Company. A bare "land" or any other word picks the
                // moon.
                world.Land(w.Length > 1 && w[1] == "company");
                round.StartGame();
                break;
            case "takeoff": round.ShipLeave(); break;
            case "save": GameNetworkManager.Instance.SaveGameValues(); break;
            case "load": round.LoadUnlockables(); break;
            case "reset": GameNetworkManager.Instance.ResetSavedGameValues(); break;
            case "join":
                PlayerControllerB p = P(w[1]);
                p.isPlayerControlled = true;
                p.isPlayerDead = false;
                p.playerUsername = w[2];
                // For example, "join 2 name 3" stores version 3. Without a fourth word the value
                // is null, so Report sends nothing for that slot.
                joined[int.Parse(w[1])] = w.Length > 3 ? int.Parse(w[3]) : (int?)null;
                // If Dingu is already up, the report goes out now. Otherwise Wait sends it when he
                // spawns.
                if (dingu != null) Report(dingu, int.Parse(w[1]));
                break;
            case "die":
                P(w[1]).isPlayerDead = true;
                P(w[1]).isPlayerControlled = false;
                break;
            case "leave":
                P(w[1]).isPlayerControlled = false;
                joined.Remove(int.Parse(w[1]));
                break;
            case "local": GameNetworkManager.Instance.localPlayerController = P(w[1]); break;
            case "goto": world.WalkTo(int.Parse(w[1]), V(w, 2)); break;
            case "face": world.Face(int.Parse(w[1]), V(w, 2)); break;
            case "enter":
            case "exit":
                PlayerControllerB walker = P(w[1]);
                // "enter" takes the first door with isEntranceToBuilding true (the outside one)
                // and moves the player to its exit's entrance point. "exit" takes the inside door
                // instead. FindExitPoint runs before exitScript is read.
                EntranceTeleport door = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding == (w[0] == "enter"));
                door.FindExitPoint();
                walker.transform.position = door.exitScript.entrancePoint.position;
                walker.isInsideFactory = w[0] == "enter";
                break;
            case "grab": Grab(P(w[1]), world.Items[w[2]]); break;
            case "e":
                if (dingu == null) throw new ArgumentException("Dingu is asleep, nothing to press");
                Press(dingu.interact, P(w[1]));
                break;
            case "altar":
                if (DinguAltar.Instancia == null) throw new ArgumentException("there is no altar");
                Press(DinguAltar.Instancia.transform.Find("Botao").GetComponent<InteractTrigger>(), P(w[1]));
                break;
            case "key":
                // the key is pressed on that player's own machine
                PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
                // Makes that player the local one only for the key press, so the input handling
                // sees the press as theirs. The previous local player is put back afterwards.
                GameNetworkManager.Instance.localPlayerController = P(w[1]);
                InputSystem.Press("<Keyboard>/j");
                GameNetworkManager.Instance.localPlayerController = local;
                break;
            case "emote": Emote(P(w[1]), w[2]); break;
            case "stop": Emote(P(w[1]), null); break;
            case "bone":
                Transform body = P(w[1]).transform;
                // The offset is in the player's own space. For example, "bone 1 hand.R 0 2 0.5"
                // puts the right hand 2 m up and 0.5 m forward of player 1's root.
                DinguPet.Plugin.AcharFundo(body, w[2]).position = body.TransformPoint(V(w, 3));
                break;
            case "hit":
                if (dingu == null) throw new ArgumentException("Dingu is asleep, nothing to hit");
                dingu.HitEnemy(1, P(w[1]), true);
                break;
            case "show": Show(dingu); break;
            default: throw new ArgumentException("unknown command");
        }
    }

    /// <summary>Runs the game loop for that many seconds.</summary>
    private void Wait(float seconds)
    {
        // Rounds to whole frames and runs at least one. For example, 1 s gives 50 frames, and 0.01
        // s gives Math.Round(0.5) = 0, raised to 1. In each frame the players move before the game
        // loop runs.
        for (int n = Mathf.Max(1, (int)Math.Round(seconds / FrameTime)); n > 0; n--)
        {
            world.Step(FrameTime);
            GameLoop.Frame(FrameTime);
            // every joined copy's own Dingu starts when he spawns: it reports its version and asks for his state
            if (DinguAI.Current != awake && (awake = DinguAI.Current) != null && awake.IsSpawned)
                foreach (int slot in joined.Keys) Report(awake, slot);
        }
    }

    private void Report(DinguAI dingu, int slot)
    {
        // Null means an older copy, which reports no version, so neither RPC is sent.
        if (joined[slot] is not int version) return;
        dingu.VersaoServerRpc(slot, version);
        dingu.PedirEstadoServerRpc();
    }

    /// <summary>A press of [E], held as long as the prompt asks.</summary>
    private void Press(InteractTrigger trigger, PlayerControllerB p)
    {
        // For a hold prompt, frames pass until the hold time is reached. A timeToHold of 1.5 s
        // takes about 75 frames. The null check runs on every frame, so a trigger that goes away
        // during the hold is never pressed.
        for (float held = 0f; trigger != null && trigger.holdInteraction && held < trigger.timeToHold; held += FrameTime) Wait(FrameTime);
        if (trigger != null) trigger.Interact(p.transform);
    }

    private void Grab(PlayerControllerB p, GrabbableObject item)
    {
        // Whatever the player holds is dropped first, so only one item is ever held.
        if (p.currentlyHeldObjectServer != null) p.DiscardHeldObject();
        // Items ride on the rig's right-hand bone, found by name.
        item.parentObject = DinguPet.Plugin.AcharFundo(p.transform, "hand.R");
        item.isHeld = true;
        item.hasHitGround = true;
        item.playerHeldBy = p;
        p.currentlyHeldObjectServer = item;
        p.isHoldingObject = true;
    }

    private void Emote(PlayerControllerB p, string emote)
    {
        // The first emote source present wins: TooManyEmotes, then LethalEmotes' BoneMapper, then
        // the game's own emoteNumber. On the last path the emote must be a number, so "emote 1
        // dance" throws FormatException, which Run prints.
        if (p.GetComponent<EmoteControllerPlayer>() is EmoteControllerPlayer tme)
        {
            tme.isPerformingEmote = emote != null;
            tme.performingEmote = emote != null ? new UnlockableEmote { emoteName = emote } : null;
        }
        else if (p.GetComponent<BoneMapper>() is BoneMapper lea)
        {
            lea.currentClip = emote != null ? new AnimationClip { name = emote } : null;
            lea.currentClipName = emote;
        }
        else
        {
            p.performingEmote = emote != null;
            p.playerBodyAnimator.SetInteger("emoteNumber", emote != null ? int.Parse(emote) : 0);
        }
    }

    /// <summary>
    /// Reads a private instance field by name through reflection, to show state the DinguAI class
    /// keeps private.
    /// </summary>
    private static object Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

    private void Show(DinguAI d)
    {
        if (d == null)
        {
            DinguAltar altar = DinguAltar.Instancia;
            Transform model = altar != null ? altar.transform.Find("Visual/DinguDormindo") : null;
            // When there is no altar, only "no altar" is added and the model is never looked at.
            print("show: Dingu is asleep" + (altar == null ? ", no altar" : $", altar at {altar.transform.position.ToString("F1")}"
                + (model.gameObject.activeSelf ? ", sleeping there" : "") + (model.GetComponent<AudioSource>().isPlaying ? ", snoring" : "")));
            return;
        }
        // A negative index means Dingu has no guide, and the line prints "none".
        int guide = (int)Field(d, "guiaIndice");
        bool dancing = d.creatureAnimator.GetBool(Animator.StringToHash("Dancando"));
        Renderer glass = d.creatureAnimator.GetComponentsInChildren<Renderer>().First(r => r.sharedMaterials.Length > 1);
        // The ratio of the green that ShownColor reports for material slot 1 to that material's
        // own emissive green. For example, 0.50 means half the base glow.
        float glow = glass.ShownColor(1, "_EmissiveColor").g / glass.sharedMaterials[1].GetColor("_EmissiveColor").g;
        // A claw bone's height above Dingu's root, to show whether the front paws are lifted while
        // dancing.
        float Paw(string name) => DinguPet.Plugin.AcharFundo(d.transform, name).position.y - d.transform.position.y;
        print(
            $"show: Dingu at {d.transform.position.ToString("F1")} {(d.isOutside ? "outside" : "inside")}{(d.isInsidePlayerShip ? " in the ship" : "")}, speed {d.VelocidadeVista:F1}, "
            + $"guide {(guide >= 0 ? world.Players[guide].playerUsername : "none")}, state {Field(d, "estado")}, "
            + $"stay {((bool)Field(d, "ficar") ? "yes" : "no")}, fallen {(d.Caido ? "yes" : "no")}, "
            + $"item {(d.heldItem != null ? d.heldItem.itemProperties.itemName : "none")}, dancing {(dancing ? "yes" : "no")} (glow {glow:F2}, front paws {Paw("pata.E1.garra"):F2}/{Paw("pata.D1.garra"):F2}), "
            + $"prompt \"{d.interact.hoverTip}\"");
    }
}
