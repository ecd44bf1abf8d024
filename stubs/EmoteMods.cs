// Stand-ins for the two emote mods that DinguPet reads by reflection, TooManyEmotes and
// LethalEmotesAPI: only the fields it reads, each mod's plug-in class under the GUID it registers
// with (in this same assembly as its types), and each controller registering itself for its player.
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace TooManyEmotes
{
    [BepInPlugin("FlipMods.TooManyEmotes", "TooManyEmotes", "2.2.0")]
    public class Plugin : BaseUnityPlugin { }

    public class UnlockableEmote
    {
        public string emoteName;
        public bool isPose, canMoveWhileEmoting;
    }

    public class EmoteController : MonoBehaviour
    {
        public bool isPerformingEmote;
        public Animator animator;
        public UnlockableEmote performingEmote;
    }

    public class EmoteControllerPlayer : EmoteController
    {
        public static Dictionary<PlayerControllerB, EmoteControllerPlayer> allPlayerEmoteControllers =
            new Dictionary<PlayerControllerB, EmoteControllerPlayer>();

        private void Awake() => allPlayerEmoteControllers[GetComponent<PlayerControllerB>()] = this;
    }
}

[BepInPlugin("com.weliveinasociety.CustomEmotesAPI", "Custom Emotes API", "1.0.0")]
public class CustomEmotesAPI : BaseUnityPlugin { }

public class BoneMapper : MonoBehaviour
{
    public static Dictionary<GameObject, BoneMapper> playersToMappers = new Dictionary<GameObject, BoneMapper>();
    public AnimationClip currentClip;
    public string currentClipName;
    public Animator emoteSkeletonAnimator;
    public bool autoWalk;

    private void Awake() => playersToMappers[gameObject] = this;
}
