/*
 * Harmony hooks that prepare the Dingu pet and its altar when a round's ship starts, and keep a
 * purchase flag in each save file. The StartOfRound.Start prefix places the altar prefab's default
 * offset on the ship floor, links it to the "Dingu" unlockable, and fills in a placement sound,
 * key binding, mixer group and [E] hover icon that the prefabs lack. Saving writes the flag
 * through ES3. Loading reads it back, and undoes an unlock whose index carries no flag, removing
 * any altar already spawned. A save reset writes the flag as false.
 */
using System;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace DinguPet
{
    [HarmonyPatch]
    internal static class Patches
    {
        private const string ChaveComprado = "DinguPet_Comprado";

        // Antes do Start: altar no chão da nave, tecla, mixer e ícone do [E].
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPrefix]
        private static void StartOfRoundStart(StartOfRound __instance)
        {
            // Returning here also skips the key, mixer and icon steps below, not just the altar
            // setup.
            GameObject altar = Plugin.AltarPrefab;
            if (altar == null) return;
            AutoParentToShip auto = altar.GetComponent<AutoParentToShip>();
            PlaceableShipObject colocavel = altar.GetComponentInChildren<PlaceableShipObject>();
            // Each of the four steps has its own try/catch, so an exception in one is logged and
            // the later steps still run.
            try
            {
                Bounds sala = __instance.shipInnerRoomBounds.bounds;
                // The fallback floor is the bottom face of the ship room bounds. The raycast from
                // the room centre reaches extents.y + 2 and adds the Default layer (bit 1) to the
                // game's mask. When it hits, the hit point replaces the fallback.
                Vector3 chao = sala.center - Vector3.up * sala.extents.y;
                if (Physics.Raycast(sala.center, Vector3.down, out RaycastHit hit, sala.extents.y + 2f,
                        __instance.collidersAndRoomMask | 1, QueryTriggerInteraction.Ignore))
                    chao = hit.point;
                // The world-space floor point is converted into the elevator transform's local
                // space before it is stored as the offset.
                auto.positionOffset = __instance.elevatorTransform.InverseTransformPoint(chao);
                auto.rotationOffset = Vector3.zero;
                // FindIndex gives -1 when no unlockable is named "Dingu", and that -1 is stored as
                // is.
                int id = __instance.unlockablesList.unlockables.FindIndex(u => u.unlockableName == "Dingu");
                auto.unlockableID = id;
                // Only when the prefab has no placement sound: it takes the sound of the first
                // PlaceableShipObject in the scene that has one.
                if (colocavel.placeObjectSFX == null)
                {
                    // empresta o som de colocar de outro móvel
                    PlaceableShipObject outro = Object.FindObjectsOfType<PlaceableShipObject>()
                        .FirstOrDefault(p => p.placeObjectSFX != null);
                    if (outro != null) colocavel.placeObjectSFX = outro.placeObjectSFX;
                }
                Plugin.Log.LogInfo(string.Format("altar: unlockable #{0} (PlaceableShipObject #{1}), posição padrão {2} ",
                        id, colocavel.unlockableID, auto.positionOffset)
                    + string.Format("(chão {0}, sala {1}/{2}), som={3}",
                        chao, sala.center, sala.size, colocavel.placeObjectSFX ? colocavel.placeObjectSFX.name : "null"));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("altar: " + e);
            }

            try
            {
                if (Plugin.Input != null && !Plugin.Input.Ligar())
                    Plugin.Log.LogWarning("tecla Call Dingu ainda sem ação do InputUtils");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("tecla Call Dingu: " + e);
            }

            try
            {
                // Passing true includes inactive sources. Only sources already routed to a mixer
                // group are considered.
                var fontes = Object.FindObjectsOfType<AudioSource>(true)
                    .Where(x => x.outputAudioMixerGroup != null).ToList();
                // It prefers the first group whose name contains "sfx", ignoring case, and
                // otherwise the first whose name lacks "voice". If neither exists, the prefab
                // sources keep their own routing.
                AudioMixerGroup grupo = fontes.Select(x => x.outputAudioMixerGroup)
                        .FirstOrDefault(g => g.name.ToLowerInvariant().Contains("sfx"))
                    ?? fontes.Select(x => x.outputAudioMixerGroup)
                        .FirstOrDefault(g => !g.name.ToLowerInvariant().Contains("voice"));
                if (grupo != null)
                {
                    foreach (AudioSource s in Plugin.DinguPrefab.GetComponentsInChildren<AudioSource>(true))
                        s.outputAudioMixerGroup = grupo;
                    foreach (AudioSource s in Plugin.AltarPrefab.GetComponentsInChildren<AudioSource>(true))
                        s.outputAudioMixerGroup = grupo;
                }
                Plugin.Log.LogInfo("[Dingu] mixer dos sons: " + (grupo != null ? grupo.name : "nenhum (sai direto)"));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("mixer: " + e);
            }

            try
            {
                // Collects triggers with no hover icon from both prefabs, including inactive
                // children.
                var semIcone = Plugin.DinguPrefab.GetComponentsInChildren<InteractTrigger>(true)
                    .Concat(Plugin.AltarPrefab.GetComponentsInChildren<InteractTrigger>(true))
                    .Where(t => t.hoverIcon == null).ToList();
                if (semIcone.Count > 0)
                {
                    // o ícone mais usado na cena
                    Sprite icone = Object.FindObjectsOfType<InteractTrigger>()
                        .Where(t => t.hoverIcon != null)
                        .GroupBy(t => t.hoverIcon)
                        .OrderByDescending(g => g.Count())
                        .Select(g => g.Key)
                        .FirstOrDefault();
                    foreach (InteractTrigger t in semIcone)
                    {
                        t.hoverIcon = icone;
                        t.disabledHoverIcon = icone;
                    }
                    Plugin.Log.LogInfo(string.Format("[Dingu] ícone do [E] ({0}): {1}",
                        semIcone.Count, icone != null ? icone.name : "null"));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("ícone do [E]: " + e);
            }
        }

        /// <summary>
        /// A Dingu kept in storage still counts as bought, not only one that is unlocked.
        /// </summary>
        private static bool DinguComprado()
        {
            return Plugin.Unlockable != null
                && (Plugin.Unlockable.hasBeenUnlockedByPlayer || Plugin.Unlockable.inStorage);
        }

        // Save sem a marca de compra: o índice era de outro desbloqueável, tira o altar.
        [HarmonyPatch(typeof(StartOfRound), "LoadUnlockables")]
        [HarmonyPostfix]
        private static void DepoisDeCarregarDesbloqueaveis(StartOfRound __instance)
        {
            try
            {
                UnlockableItem item = Plugin.Unlockable;
                // Nothing changes unless the unlockable currently looks bought.
                if (item == null || !DinguComprado()) return;
                string arquivo = GameNetworkManager.Instance.currentSaveFileName;
                // The default false applies when the key is absent, so a save written without the
                // flag takes the removal path.
                if (ES3.Load<bool>(ChaveComprado, arquivo, false)) return;
                int indice = __instance.unlockablesList.unlockables.IndexOf(item);
                Plugin.Log.LogWarning(string.Format("[Dingu] o save '{0}' marcava o índice #{1} (de antes do DinguPet, era outro desbloqueável): ", arquivo, indice)
                    + "o Dingu NÃO foi comprado neste save, tirando o altar");
                // Clears the unlock, storage and placement state so the altar is treated as never
                // bought.
                item.hasBeenUnlockedByPlayer = false;
                item.inStorage = false;
                item.hasBeenMoved = false;
                item.placedPosition = Vector3.zero;
                item.placedRotation = Vector3.zero;
                // The entry is removed from the dictionary first. A spawned network object is
                // despawned with destroy, and any other object is destroyed locally.
                if (indice >= 0 && __instance.SpawnedShipUnlockables.TryGetValue(indice, out GameObject obj))
                {
                    __instance.SpawnedShipUnlockables.Remove(indice);
                    NetworkObject rede = obj != null ? obj.GetComponent<NetworkObject>() : null;
                    if (rede != null && rede.IsSpawned)
                        rede.Despawn(true);
                    else if (obj != null)
                        Object.Destroy(obj);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Dingu] save (carregar): " + e);
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
        [HarmonyPostfix]
        private static void DepoisDeSalvar(GameNetworkManager __instance)
        {
            try
            {
                // Only the host writes the flag, and challenge files are skipped. The stored value
                // is the purchase state at save time.
                if (!__instance.isHostingGame || StartOfRound.Instance == null || StartOfRound.Instance.isChallengeFile) return;
                ES3.Save<bool>(ChaveComprado, DinguComprado(), __instance.currentSaveFileName);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Dingu] save (gravar): " + e);
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues")]
        [HarmonyPostfix]
        private static void DepoisDeZerarSave(GameNetworkManager __instance)
        {
            try
            {
                // Writing false means a reset file starts with the Dingu not bought, even if the
                // old index is unlocked later.
                if (__instance.isHostingGame)
                    ES3.Save<bool>(ChaveComprado, false, __instance.currentSaveFileName);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Dingu] save (zerar): " + e);
            }
        }
    }
}
