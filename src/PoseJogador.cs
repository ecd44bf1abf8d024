/*
 * Resolves eleven bone Transforms of a player's body, trying a humanoid Animator's bone map first
 * and falling back to a breadth-first search of the player's hierarchy for the Lethal metarig.
 * Results are cached in static dictionaries per Animator and per player until Esquecer clears
 * both.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace DinguPet;

/// <summary>Os 11 ossos do corpo do jogador: humanoide (nomes do Unity) ou metarig do Lethal.</summary>
public class PoseJogador
{
    public Transform quadril, peito, cabeca, ombroE, ombroD, maoE, maoD, coxaE, coxaD, peE, peD;

    /// <summary>
    /// Uses Unity's object-to-bool conversion, so a destroyed bone counts as missing just like a
    /// null one.
    /// </summary>
    private bool Completa => quadril && peito && cabeca && ombroE && ombroD && maoE && maoD
                          && coxaE && coxaD && peE && peD;

    private static readonly System.Collections.Generic.Dictionary<Animator, PoseJogador> humanoides
        = new System.Collections.Generic.Dictionary<Animator, PoseJogador>();
    private static readonly System.Collections.Generic.Dictionary<PlayerControllerB, PoseJogador> metarigs
        = new System.Collections.Generic.Dictionary<PlayerControllerB, PoseJogador>();

    public static PoseJogador De(PlayerControllerB p, Animator humanoide)
    {
        if (humanoide != null)
        {
            // guardado por Animator: o esqueleto é achado UMA vez, não a cada frame
            Transform B(HumanBodyBones osso) => humanoide.GetBoneTransform(osso);
            // A cached entry is reused only if it is not null and its hips still exist. A cached
            // null is computed again on every call.
            if (humanoides.TryGetValue(humanoide, out var guardada) && guardada != null && guardada.quadril) return guardada;
            PoseJogador pose = null;
            if (humanoide.isHuman)
            {
                pose = new PoseJogador
                {
                    quadril = B(HumanBodyBones.Hips),
                    peito = B(HumanBodyBones.Chest) ?? B(HumanBodyBones.UpperChest) ?? B(HumanBodyBones.Spine),
                    cabeca = B(HumanBodyBones.Head),
                    ombroE = B(HumanBodyBones.LeftUpperArm), ombroD = B(HumanBodyBones.RightUpperArm),
                    maoE = B(HumanBodyBones.LeftHand), maoD = B(HumanBodyBones.RightHand),
                    coxaE = B(HumanBodyBones.LeftUpperLeg), coxaD = B(HumanBodyBones.RightUpperLeg),
                    peE = B(HumanBodyBones.LeftFoot), peD = B(HumanBodyBones.RightFoot)
                };
                // An incomplete humanoid skeleton is dropped, and the code falls through to the
                // metarig search below.
                if (!pose.Completa) pose = null;
            }
            humanoides[humanoide] = pose;
            if (pose != null) return pose;
        }
        if (p == null) return null;
        // Same reuse rule as the humanoid cache: a null or destroyed entry triggers a fresh
        // search, and its result (even null) is stored.
        if (metarigs.TryGetValue(p, out var m) && m != null && m.quadril) return m;
        m = DoMetarig(p.transform);
        metarigs[p] = m;
        return m;
    }

    /// <summary>metarig do Lethal Company: acha o "spine" com as coxas e, a partir dele, os demais ossos</summary>
    private static PoseJogador DoMetarig(Transform raiz)
    {
        Transform spine = null;
        // Looks names up below spine at call time, so it is only meaningful after the search below
        // has set spine.
        Transform A(string nome) => Plugin.AcharFundo(spine, nome);
        var fila = new System.Collections.Generic.Queue<Transform>();
        fila.Enqueue(raiz);
        // Breadth-first, so the shallowest Transform named "spine" with a direct "thigh.L" child
        // is taken as the hips.
        while (fila.Count > 0 && !spine)
        {
            var t = fila.Dequeue();
            if (t.name == "spine" && t.Find("thigh.L")) spine = t;
            foreach (Transform c in t) fila.Enqueue(c);
        }
        if (!spine) return null;
        var pose = new PoseJogador
        {
            quadril = spine, peito = A("spine.003"), cabeca = A("spine.004"),
            ombroE = A("arm.L_upper"), ombroD = A("arm.R_upper"),
            maoE = A("hand.L"), maoD = A("hand.R"),
            coxaE = A("thigh.L"), coxaD = A("thigh.R"), peE = A("foot.L"), peD = A("foot.R")
        };
        // Any of the eleven bones missing makes the whole pose null.
        return pose.Completa ? pose : null;
    }

    /// <summary>Troca o corpo do jogador: o que foi memorizado não vale mais</summary>
    public static void Esquecer() { humanoides.Clear(); metarigs.Clear(); }
}
