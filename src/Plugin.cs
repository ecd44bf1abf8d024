/*
 * Sets the mod up when its component wakes. It binds each setting to a ConfigEntry, loads the
 * "dingupet" bundle from the plug-in's folder, groups its audio clips by folder and sorts them by
 * name, then creates the Dingu unlockable, which places the altar prefab, and the input. Last, it
 * applies every Harmony patch in the assembly. If the bundle is missing, Awake stops before the
 * unlockable, input and patches exist. The two patches here depend on that setup: one adds the
 * unlockable as a StartOfRound wakes, and the other registers both prefabs with the network
 * manager when GameNetworkManager starts. The static helpers give other code sound takes, a bone
 * search by name and the blocked-item check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace DinguPet;

/// <summary>
/// O plug-in que o BepInEx carrega: liga as configurações, carrega o bundle (os prefabs do Dingu e
/// do altar e os sons, em grupos por pasta), cria o desbloqueável "Dingu" e a tecla, e aplica os
/// patches.
/// </summary>
[BepInPlugin(Guid, "DinguPet", Versao)]
[HarmonyPatch]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also the Harmony ID, so every patch of this mod is applied under this name.
    /// </summary>
    public const string Guid = "DinguPet";
    public const string Versao = "1.0.0";

    /// <summary>
    /// Null until Awake sets it first thing.
    /// </summary>
    public static ManualLogSource Log;

    /// <summary>
    /// Set only in Awake. Other code reads each setting through Value.
    /// </summary>
    public static ConfigEntry<float> stopDistance, teleportDistance, walkSpeed, trotSpeed, runSpeed, stuckSeconds;
    public static ConfigEntry<bool> heavySlowdown, dropItemsInShip, itemLostAtTakeoff;
    public static ConfigEntry<float> heavyMultiplier;
    public static ConfigEntry<float> tripMinutes, getUpAloneSeconds, helpUpSeconds;
    public static ConfigEntry<float> chantMinSeconds, chantMaxSeconds, footstepsVolume, voiceVolume, effectsVolume;
    public static ConfigEntry<VoiceStyle> voiceStyle;
    public static ConfigEntry<bool> danceEnabled, snoreOnAltar;
    public static ConfigEntry<float> danceFrontDistance, danceIntensity, wakeDelay;
    /// <summary>
    /// Private; read only through ItemBloqueado.
    /// </summary>
    private static ConfigEntry<string> blockedItems;

    /// <summary>
    /// Null when the bundle lacks the asset, since LoadAsset then returns null.
    /// </summary>
    public static GameObject DinguPrefab, AltarPrefab;
    public static UnlockableItem Unlockable;
    public static DinguInput Input;

    /// <summary>Os takes de cada grupo de sons (a pasta no bundle), em ordem de nome.</summary>
    private static readonly Dictionary<string, List<AudioClip>> sons = new Dictionary<string, List<AudioClip>>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        Log = Logger;

        stopDistance = Config.Bind("Follow", "Stop distance", 2.5f, "Distance (m) at which Dingu stops beside his guide");
        teleportDistance = Config.Bind("Follow", "Teleport distance", 40f, "Farther than this (m) from his guide, Dingu teleports behind him");
        walkSpeed = Config.Bind("Follow", "Walk speed", 3.5f, "Walking speed (m/s)");
        trotSpeed = Config.Bind("Follow", "Trot speed", 5.5f, "Speed (m/s) with his guide over 7 m away");
        runSpeed = Config.Bind("Follow", "Run speed", 8f, "Speed (m/s) with his guide over 14 m away");
        stuckSeconds = Config.Bind("Follow", "Stuck seconds", 4f, "Seconds without getting anywhere before he teleports behind his guide");
        heavySlowdown = Config.Bind("Items", "Heavy slowdown", true, "Heavy items (weight over 1.5) slow Dingu down");
        heavyMultiplier = Config.Bind("Items", "Heavy multiplier", 0.75f, "Speed multiplier while carrying a heavy item");
        dropItemsInShip = Config.Bind("Items", "Drop items in ship", true, "Coming into the ship with an item, Dingu drops it there by himself");
        itemLostAtTakeoff = Config.Bind("Items", "Item lost at takeoff", false, "An item he carries outside the ship at takeoff is left behind (off: it goes to the altar)");
        blockedItems = Config.Bind("Items", "Blocked items", "", "Items Dingu won't carry, by name, separated by commas");
        tripMinutes = Config.Bind("Falls", "Trip minutes", 8f, "Average minutes of walking between two trips (0: never)");
        getUpAloneSeconds = Config.Bind("Falls", "Get up alone seconds", 20f, "Seconds on his back before he gets up alone (0: only with help)");
        helpUpSeconds = Config.Bind("Falls", "Help up seconds", 1.5f, "Seconds a player holds [E] to help him up");
        chantMinSeconds = Config.Bind("Voice", "Chant min seconds", 45f, "Shortest wait between two murmurs or lectures");
        chantMaxSeconds = Config.Bind("Voice", "Chant max seconds", 120f, "Longest wait between two murmurs or lectures (0: never)");
        voiceStyle = Config.Bind("Voice", "Voice style", VoiceStyle.Voice, "Voice: a line for each event; Organ: the generic takes only");
        footstepsVolume = Config.Bind("Sound", "Footsteps volume", 0.6f, "Volume of his footsteps");
        voiceVolume = Config.Bind("Sound", "Voice volume", 1f, "Volume of his voice");
        effectsVolume = Config.Bind("Sound", "Effects volume", 0.8f, "Volume of the bell, falls, jaw and altar sounds");
        snoreOnAltar = Config.Bind("Sound", "Snore on altar", true, "Dingu snores while asleep on his altar");
        danceEnabled = Config.Bind("Dance", "Dance enabled", true, "Dingu dances in front of his guide while the guide emotes standing still");
        danceFrontDistance = Config.Bind("Dance", "Dance front distance", 1.6f, "Distance (m) in front of the guide where he dances");
        danceIntensity = Config.Bind("Dance", "Dance intensity", 1f, "How much he imitates the guide's gestures (0 to 2)");
        wakeDelay = Config.Bind("Altar", "Wake delay", 4f, "Seconds after the doors open before he wakes, if the ship hasn't landed yet (negative: only once landed)");
        Log.LogInfo($"[Dingu] configurações em {Config.ConfigFilePath}");

        // The bundle must sit in the same folder as the plug-in's own file.
        string pasta = Path.GetDirectoryName(Info.Location);
        AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(pasta, "dingupet"));
        if (bundle == null)
        {
            Log.LogError($"[Dingu] bundle 'dingupet' não achado em {pasta}");
            // Returning here leaves the prefabs, sounds, unlockable, input and patches unset, so
            // the mod does nothing more.
            return;
        }
        DinguPrefab = bundle.LoadAsset<GameObject>("Dingu");
        AltarPrefab = bundle.LoadAsset<GameObject>("Altar");
        // Cleared so that a second Awake does not add every take twice.
        sons.Clear();
        foreach (string caminho in bundle.GetAllAssetNames())
        {
            AudioClip clipe = bundle.LoadAsset<AudioClip>(caminho);
            // Assets that are not audio come back null and are skipped.
            if (clipe == null) continue;
            // The group is the clip's immediate folder. For example, "assets/x/steps/take1.wav"
            // falls in "steps". Lookups ignore case.
            string grupo = Path.GetFileName(Path.GetDirectoryName(caminho));
            if (!sons.TryGetValue(grupo, out List<AudioClip> takes)) sons[grupo] = takes = new List<AudioClip>();
            takes.Add(clipe);
        }
        // Sorted by name, ordinally, so an index given to Som always picks the same take.
        foreach (List<AudioClip> takes in sons.Values) takes.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
        Log.LogInfo($"[Dingu] bundle: Dingu={DinguPrefab != null}, Altar={AltarPrefab != null}, {sons.Values.Sum(t => t.Count)} sons em {sons.Count} grupos");

        // Type 1 and placeable, like the game's furniture. Placing it places the altar.
        Unlockable = new UnlockableItem { unlockableName = "Dingu", unlockableType = 1, prefabObject = AltarPrefab, IsPlaceable = true };
        Input = new DinguInput();
        var harmony = new Harmony(Guid);
        // Covers the whole assembly, including the two patches below.
        harmony.PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"[Dingu] patches aplicados em {harmony.GetPatchedMethods().Count()} métodos");
    }

    // A lista de desbloqueáveis do jogo só conhece o Dingu se alguém o põe lá, antes do Start que o procura.
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    private static void RegistrarDesbloqueavel(StartOfRound __instance)
    {
        // The Contains check keeps one entry when several rounds wake on the same list. In the
        // example world the list holds the Orange suit and the Cupboard, so Dingu becomes index 2.
        if (!__instance.unlockablesList.unlockables.Contains(Unlockable)) __instance.unlockablesList.unlockables.Add(Unlockable);
    }

    // Prefabs que a rede não conhece não nascem nos clientes.
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    [HarmonyPostfix]
    private static void RegistrarPrefabs()
    {
        // These calls use the prefabs Awake loaded, so they rely on Awake having run first.
        NetworkManager.Singleton.AddNetworkPrefab(DinguPrefab);
        NetworkManager.Singleton.AddNetworkPrefab(AltarPrefab);
    }

    /// <summary>Um take do grupo de sons; -1 sorteia. Null quando o grupo não tem takes.</summary>
    public static AudioClip Som(string grupo, int indice = -1)
    {
        if (!sons.TryGetValue(grupo, out List<AudioClip> takes) || takes.Count == 0) return null;
        // A negative index draws a take at random (the upper bound is excluded). A non-negative
        // one wraps: index 5 with 3 takes gives take 2.
        return takes[indice < 0 ? UnityEngine.Random.Range(0, takes.Count) : indice % takes.Count];
    }

    public static int QuantosSons(string grupo) => sons.TryGetValue(grupo, out List<AudioClip> takes) ? takes.Count : 0;

    /// <summary>Procura um osso pelo nome em toda a descendência; null de verdade quando não há.</summary>
    public static Transform AcharFundo(Transform raiz, string nome)
    {
        foreach (Transform filho in raiz)
        {
            if (filho.name == nome) return filho;
            Transform achado = AcharFundo(filho, nome);
            if (achado is not null) return achado;
        }
        return null;
    }

    /// <summary>O item está na lista "Blocked items" (pelo nome, sem diferenciar maiúsculas).</summary>
    public static bool ItemBloqueado(GrabbableObject item)
    {
        // A null item, null properties or an empty name is never blocked.
        string nome = item != null && item.itemProperties != null ? item.itemProperties.itemName : null;
        // For example, "Engine, bottle" blocks the Engine and the Bottle. An empty setting splits
        // into one empty entry, which matches no name.
        return !string.IsNullOrEmpty(nome)
            && blockedItems.Value.Split(',').Any(b => string.Equals(b.Trim(), nome, StringComparison.OrdinalIgnoreCase));
    }
}
