/*
 * Reports whether one player is dancing and what the dance is, checking TooManyEmotes first, then
 * LethalEmotesAPI, then the game's own emote flag. Neither mod is referenced directly. Each is
 * found through BepInEx's plugin table and read by reflection, set up lazily on the first call to
 * Ler or Integracoes. Ler stops at the first source that reports a dance, so later sources are not
 * consulted. A failed setup or a read that throws turns that integration off for good, because its
 * Iniciado flag stays true and the setup never runs again.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace DinguPet;

/// <summary>
/// Lê o emote que o jogador está fazendo agora: TooManyEmotes, LethalEmotesAPI ou o emote do próprio jogo.
/// </summary>
public static class Emotes
{
    /// <summary>Quais integrações de dança foram achadas.</summary>
    public static string Integracoes
    {
        get
        {
            // Reading this property runs the same one-time setup as Ler, so it can report the
            // integrations before any player is read.
            if (!tmeIniciado) IniciarTME();
            if (!leaIniciado) IniciarLEA();
            return "dança: TooManyEmotes=" + (tmeLigado ? "sim" : "não") + ", LethalEmotesAPI=" + (leaLigado ? "sim" : "não");
        }
    }

    // o plugin NÃO depende do TooManyEmotes nem do LethalEmotesAPI: o acesso por
    // reflexão é carregado no primeiro jogador lido e, se a versão instalada não tem o que
    // procuramos, desliga o pedaço e o Dingu dança com o clipe base
    private static bool tmeIniciado, tmeLigado;
    /// <summary>
    /// tmeNome, tmePose and tmeAnda are optional. tmeLigado does not require them, so Ler
    /// null-checks each before use.
    /// </summary>
    private static System.Reflection.FieldInfo tmeMapa, tmeFazendo, tmeAnimator, tmeEmote, tmeNome, tmePose, tmeAnda;

    private static bool leaIniciado, leaLigado;
    /// <summary>
    /// leaNomeClip and leaAnda are optional in the same way and are null-checked in Ler.
    /// </summary>
    private static System.Reflection.FieldInfo leaMapa, leaClip, leaNomeClip, leaEsqueleto, leaAnda;

    /// <summary>
    /// Looked up once on the first game emote and then cached. It only changes the fonte label.
    /// </summary>
    private static bool mbe, mbeConferido; // MuchBetterEmotes instalado

    /// <summary>Assembly do plugin carregado com esse GUID: a da instância registrada ou, sem ela,
    /// a carregada do mesmo caminho do DLL. Não achou: null.</summary>
    private static System.Reflection.Assembly AssemblyDe(string guid)
    {
        // A GUID missing from the plugin table means the mod is not installed, so the result is
        // null with no warning.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var info) || info == null) return null;
        var inst = info.Instance;
        if (inst != null) return inst.GetType().Assembly;

        // casamento por CAMINHO, não por nome
        var local = info.Location;
        if (string.IsNullOrEmpty(local)) return null;
        foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
        {
            // Dynamic assemblies have no file on disk, and Location can throw for some assemblies,
            // so both are skipped rather than failing the whole search.
            if (asm.IsDynamic) continue;
            string dll;
            try { dll = asm.Location; } catch { continue; }
            // Both paths are made absolute and compared ignoring case, so different spellings of
            // the same DLL path still match.
            if (!string.IsNullOrEmpty(dll) && string.Equals(System.IO.Path.GetFullPath(dll),
                    System.IO.Path.GetFullPath(local), System.StringComparison.OrdinalIgnoreCase))
                return asm;
        }
        Plugin.Log.LogWarning($"[Dingu] dança: {guid} está carregado, mas o DLL dele não foi achado ({local})");
        return null;
    }

    /// <summary>TooManyEmotes: EmoteControllerPlayer.allPlayerEmoteControllers (estático),
    /// EmoteController.isPerformingEmote/animator/performingEmote e UnlockableEmote.emoteName/isPose/
    /// canMoveWhileEmoting. Se faltar algo, desliga e o Dingu dança com o clipe base</summary>
    private static void IniciarTME()
    {
        // Set before anything that can fail, so a missing mod or an exception never causes a retry
        // on the next call.
        tmeIniciado = true;
        try
        {
            var tmeAsm = AssemblyDe("FlipMods.TooManyEmotes");
            if (tmeAsm == null) return; // tmeLigado já é falso (campo começa assim)
            var tEPC = tmeAsm.GetType("TooManyEmotes.EmoteControllerPlayer");
            var tEC = tmeAsm.GetType("TooManyEmotes.EmoteController");
            var tUE = tmeAsm.GetType("TooManyEmotes.UnlockableEmote");
            tmeMapa = tEPC?.GetField("allPlayerEmoteControllers", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            tmeFazendo = tEC?.GetField("isPerformingEmote");
            tmeAnimator = tEC?.GetField("animator");
            tmeEmote = tEC?.GetField("performingEmote");
            tmeNome = tUE?.GetField("emoteName");
            tmePose = tUE?.GetField("isPose");
            tmeAnda = tUE?.GetField("canMoveWhileEmoting");
            // The map must be an IDictionary because Ler reads it only through
            // IDictionary.Contains and the indexer.
            tmeLigado = tmeMapa != null && tmeFazendo != null && tmeAnimator != null && tmeEmote != null
                        && typeof(System.Collections.IDictionary).IsAssignableFrom(tmeMapa.FieldType);
            Plugin.Log.LogInfo("[Dingu] dança: TooManyEmotes " + (tmeLigado
                ? "ligado" : "achado, mas a API mudou: fica só o clipe base"));
        }
        catch (System.Exception e) { Desligar(ref tmeLigado, "TooManyEmotes", e); }
    }

    /// <summary>LethalEmotesAPI: BoneMapper.playersToMappers (estático), currentClip/currentClipName/
    /// emoteSkeletonAnimator/autoWalk.</summary>
    private static void IniciarLEA()
    {
        leaIniciado = true;
        try
        {
            var leaAsm = AssemblyDe("com.weliveinasociety.CustomEmotesAPI");
            if (leaAsm == null) return;
            var tBM = leaAsm.GetType("BoneMapper");
            leaMapa = tBM?.GetField("playersToMappers", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            leaClip = tBM?.GetField("currentClip");
            leaNomeClip = tBM?.GetField("currentClipName");
            leaEsqueleto = tBM?.GetField("emoteSkeletonAnimator");
            leaAnda = tBM?.GetField("autoWalk");
            // leaNomeClip and leaAnda are left out of this check. A dance can still be detected
            // without its name or walk flag.
            leaLigado = leaMapa != null && leaClip != null && leaEsqueleto != null
                        && typeof(System.Collections.IDictionary).IsAssignableFrom(leaMapa.FieldType);
            Plugin.Log.LogInfo("[Dingu] dança: LethalEmotesAPI " + (leaLigado
                ? "ligado" : "achado, mas a API mudou: fica só o clipe base"));
        }
        catch (System.Exception e) { Desligar(ref leaLigado, "LethalEmotesAPI", e); }
    }

    /// <summary>Avisa e desliga a integração</summary>
    private static void Desligar(ref bool ligado, string nome, System.Exception e)
    {
        // The warning is also logged when the integration was already off, as long as an exception
        // is given. The flag ends false either way.
        if (ligado || e != null)
            Plugin.Log.LogWarning($"[Dingu] dança: integração com {nome} desligada ({e?.GetType().Name}: {e?.Message}); ele dança com o clipe base");
        ligado = false;
    }

    /// <summary>Estado do emote que o jogador dança agora (default = não dança)</summary>
    public static EmoteInfo Ler(PlayerControllerB p)
    {
        // With the default value, dancando is false, meaning "not dancing"; every early return
        // below hands this back.
        var r = default(EmoteInfo);
        if (p == null) return r;

        if (!tmeIniciado) IniciarTME();
        if (!leaIniciado) IniciarLEA();

        // TooManyEmotes
        if (tmeLigado)
        {
            try
            {
                // TooManyEmotes keys its map by the PlayerControllerB itself, while
                // LethalEmotesAPI below keys by the player's GameObject.
                if (tmeMapa.GetValue(null) is System.Collections.IDictionary mapa && mapa.Contains(p))
                {
                    var ec = mapa[p];
                    // "is true" only matches a boxed true, so a null or non-bool value counts as
                    // not dancing.
                    if (ec != null && tmeFazendo.GetValue(ec) is true)
                    {
                        var emote = tmeEmote.GetValue(ec);
                        r.dancando = true;
                        r.fonte = "TooManyEmotes";
                        // Missing optional fields leave nome null and pose/anda false instead of
                        // disabling the integration.
                        r.nome = emote != null && tmeNome != null ? tmeNome.GetValue(emote) as string : null;
                        r.pose = emote != null && tmePose != null && tmePose.GetValue(emote) is true;
                        r.anda = emote != null && tmeAnda != null && tmeAnda.GetValue(emote) is true;
                        r.humanoide = tmeAnimator.GetValue(ec) as Animator;
                        return r;
                    }
                }
            }
            catch (System.Exception e) { Desligar(ref tmeLigado, "TooManyEmotes", e); }
        }

        // LethalEmotesAPI
        if (leaLigado)
        {
            try
            {
                if (leaMapa.GetValue(null) is System.Collections.IDictionary mapa)
                {
                    var chave = p.gameObject;
                    if (mapa.Contains(chave))
                    {
                        var bm = mapa[chave];
                        // A player counts as dancing only while currentClip holds an
                        // AnimationClip. A null clip means the mapper exists but is idle.
                        if (bm != null && leaClip.GetValue(bm) is AnimationClip)
                        {
                            r.dancando = true;
                            r.fonte = "LethalEmotesAPI";
                            r.nome = leaNomeClip != null ? leaNomeClip.GetValue(bm) as string : null;
                            r.anda = leaAnda != null && leaAnda.GetValue(bm) is true;
                            r.humanoide = leaEsqueleto.GetValue(bm) as Animator;
                            return r;
                        }
                    }
                }
            }
            catch (System.Exception e) { Desligar(ref leaLigado, "LethalEmotesAPI", e); }
        }

        // Reached only when neither mod reported a dance for this player.
        if (p.performingEmote) // emote do próprio jogo
        {
            if (!mbeConferido)
            {
                mbeConferido = true;
                mbe = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.seeya.muchbetteremotes");
            }
            r.dancando = true;
            r.fonte = mbe ? "jogo/MuchBetterEmotes" : "jogo";
            // The name comes from the body animator's "emoteNumber" integer, so a value of 2 gives
            // "emote 2". If the read throws, nome stays null.
            try { if (p.playerBodyAnimator != null) r.nome = "emote " + p.playerBodyAnimator.GetInteger("emoteNumber"); } catch { }
        }
        return r;
    }
}
