using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace DinguPet;

/// <summary>
/// O Dingu dançando junto com o jogador que ele está seguindo.
///
/// Liga o parâmetro Dancando do Animator quando há um jogador dançando e o Dingu está parado, e por
/// cima da animação imita os gestos desse jogador (lidos por <see cref="LeitorGestos"/>): pulo, giro,
/// corpo, pronoto, cabeça e patas, com as pernas plantadas onde estavam e os emissivos pulsando no
/// ritmo da dança. Também avisa o servidor quando o jogador local começa ou para de dançar.
/// </summary>
public class DinguDanca : MonoBehaviour
{
    /// <summary>
    /// Liga os gestos de um jogador. Só zera o leitor quando é outro jogador.
    /// </summary>
    public void Definir(int jogador)
    {
        // Calling again with the same player returns early, so repeated calls don't reset the
        // reader's reference every time.
        if (jogador == alvo)
        {
            return;
        }
        alvo = jogador;
        leitor.Zerar();
    }
    /// <summary>
    /// Any target makes this true, and -1 means none. Whether the Animator actually dances is
    /// decided in Update.
    /// </summary>
    public bool Dancando => alvo >= 0;

    private void Awake()
    {
        ai = GetComponent<DinguAI>();
        voz = GetComponent<DinguVoz>();
        modelo = transform.Find("Modelo");
        if (modelo != null)
        {
            modeloPos0 = modelo.localPosition;
            modeloRot0 = modelo.localRotation;
        }
        corpo = Plugin.AcharFundo(transform, "corpo");
        pronoto = Plugin.AcharFundo(transform, "pronoto");
        cabeca = Plugin.AcharFundo(transform, "cabeca");
        string[] pata = { "E1", "D1", "E2", "D2" };
        coxas = new Transform[4];
        pontas = new Transform[4];
        for (int i = 0; i < 4; i++)
        {
            coxas[i] = Plugin.AcharFundo(transform, "pata." + pata[i] + ".coxa");
            // A paw without a garra bone falls back to the tarso as its tip.
            pontas[i] = Plugin.AcharFundo(transform, "pata." + pata[i] + ".garra") ?? Plugin.AcharFundo(transform, "pata." + pata[i] + ".tarso");
        }
        // All six legs get the IK, and only the first four are also lifted as paws.
        string[] perna = { "E1", "D1", "E2", "D2", "E3", "D3" };
        femures = new Transform[6];
        tibias = new Transform[6];
        pes = new Transform[6];
        for (int i = 0; i < 6; i++)
        {
            femures[i] = Plugin.AcharFundo(transform, "pata." + perna[i] + ".femur");
            tibias[i] = Plugin.AcharFundo(transform, "pata." + perna[i] + ".tibia");
            pes[i] = Plugin.AcharFundo(transform, "pata." + perna[i] + ".garra");
        }
        rends = modelo != null ? modelo.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
    }

    private void OnDestroy()
    {
        PoseJogador.Esquecer();
    }

    private void Update()
    {
        // Nothing runs before the network object spawns, not even the emote report.
        if (ai == null || !ai.IsSpawned)
        {
            return;
        }

        // This runs before the Animator check, so the local emote is reported even without an
        // Animator.
        AvisarMeuEmote();

        Animator a = ai.creatureAnimator;
        if (a == null)
        {
            return;
        }

        // Uma vez só: confere se o Animator tem o parâmetro Dancando.
        if (!conferiuAnimator)
        {
            // The flag is set before the scan, so the warning is logged at most once per
            // component.
            conferiuAnimator = true;
            foreach (AnimatorControllerParameter p in a.parameters)
            {
                if (p.nameHash == pDancando)
                {
                    temDancando = true;
                }
            }
            if (!temDancando)
            {
                Plugin.Log.LogWarning("[Dingu] dança: o Animator não tem o parâmetro Dancando (bundle antigo?)");
            }
        }

        // The Dingu dances only while nearly still and not fallen, so moving stops the dance.
        bool quer = Dancando && !ai.Caido && ai.VelocidadeVista < 0.35f;
        if (temDancando && a.GetBool(pDancando) != quer)
        {
            a.SetBool(pDancando, quer);
        }
    }

    /// <summary>Manda pro servidor se o jogador local está dançando, e em qual emote</summary>
    private void AvisarMeuEmote()
    {
        if (Time.time < proximaLeitura)
        {
            return;
        }
        // The local emote is read at most ten times a second.
        proximaLeitura = Time.time + 0.1f;

        PlayerControllerB eu = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        StartOfRound sor = StartOfRound.Instance;
        if (eu == null || sor == null)
        {
            return;
        }
        // The key sent is the player's index in allPlayerScripts, the same index Definir takes.
        int chave = Array.IndexOf(sor.allPlayerScripts, eu);
        if (chave < 0)
        {
            return;
        }

        // A dead or uncontrolled player reports not dancing.
        EmoteInfo info = eu.isPlayerControlled && !eu.isPlayerDead ? Emotes.Ler(eu) : default;
        bool agora = info.dancando;
        if (agora == mandado)
        {
            // Going back to the last sent state cancels the pending change.
            mudouEm = -1f;
            return;
        }
        // Só manda a mudança depois que ela durar 0,3s: quem troca de emote seguido não enche a rede.
        if (mudouEm < 0f)
        {
            mudouEm = Time.time;
        }
        if (Time.time - mudouEm < 0.3f)
        {
            return;
        }
        mandado = agora;
        mudouEm = -1f;
        // The label holds the source and name, cut to 60 characters, and is empty when not
        // dancing.
        string descricao = agora ? info.fonte + " '" + (info.nome ?? "?") + "'" + (info.pose ? " (pose)" : "") + (info.anda ? " (anda)" : "") : "";
        if (descricao.Length > 60)
        {
            descricao = descricao.Substring(0, 60);
        }
        ai.DancaServerRpc(chave, agora, descricao);
    }

    private void LateUpdate()
    {
        if (ai == null || modelo == null)
        {
            return;
        }

        Animator a = ai.creatureAnimator;
        bool animavel = a != null && a.enabled;
        // This follows the Animator's own bool, so the overlay runs only when the dance state was
        // really set.
        float meta = Dancando && !ai.Caido && a != null && temDancando && a.GetBool(pDancando) ? 1f : 0f;
        // Full weight is reached in 0.35 s, and fading back out takes just as long.
        peso = Mathf.MoveTowards(peso, meta, Time.deltaTime / 0.35f); // entra e sai aos poucos
        if (peso <= 0f)
        {
            // At zero weight the pose and glow are restored once, and then nothing more runs.
            if (aplicou)
            {
                Restaurar();
            }
            return;
        }
        // With the Animator off or after five errors, the weight still moves but no pose is
        // applied.
        if (!animavel || erros >= 5)
        {
            return;
        }
        try
        {
            Imitar(a);
            // This is set only after Imitar finishes without throwing.
            aplicou = true;
        }
        catch (Exception e)
        {
            // Cinco erros e a imitação desliga até reiniciar o jogo, pra não encher o log.
            if (++erros == 5)
            {
                Plugin.Log.LogError("[Dingu] dança: 5 erros na imitação, desligada até reiniciar o jogo: " + e);
            }
            else
            {
                Plugin.Log.LogWarning("[Dingu] dança: " + e.Message);
            }
        }
    }

    private void Imitar(Animator a)
    {
        // A floor on dt keeps the smoothing and the reader away from zero steps.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        // At 0 no gesture is read, and the goal stays at rest.
        float k = Mathf.Clamp(Plugin.danceIntensity.Value, 0f, 2f);   // intensidade da imitação

        // 1) A meta: o gesto do jogador seguido. Sem leitura válida, a meta é o repouso.
        Gestos alvoG = default;
        PlayerControllerB[] jogs = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (k > 0f && jogs != null && alvo >= 0 && alvo < jogs.Length && jogs[alvo] != null)
        {
            PlayerControllerB jog = jogs[alvo];
            EmoteInfo info = Emotes.Ler(jog);
            PoseJogador pose = PoseJogador.De(jog, info.humanoide);
            if (pose != null && leitor.Ler(jog.transform, pose, info.pose, dt, out Gestos lido, out bool palma))
            {
                alvoG = lido;
                if (palma)
                {
                    if (voz != null)
                    {
                        voz.Estalo();
                    }
                    AudioClip estalo = Plugin.Som("mandibula");
                    if (estalo != null && ai.creatureSFX != null)
                    {
                        ai.creatureSFX.PlayOneShot(estalo, Plugin.effectsVolume.Value * 0.5f);
                    }
                }
            }
        }
        // The old turn is kept before the blend, since the Lerp below already moves atual.giro
        // linearly.
        float antes = atual.giro;
        // The easing doesn't depend on frame rate: at 60 fps each frame covers about 15% of the
        // gap.
        atual = Gestos.Lerp(atual, alvoG, 1f - Mathf.Exp(-10f * dt));
        // LerpAngle takes the short way round, and DeltaAngle keeps the turn within -180 to 180.
        atual.giro = Mathf.DeltaAngle(0f, Mathf.LerpAngle(antes, alvoG.giro, 1f - Mathf.Exp(-14f * dt)));

        float p = peso * k;                       // 0 fora da dança: nada disso liga
        // The turn follows only the fade weight, not the intensity setting.
        float giro = atual.giro * peso;

        // 2) Guarda onde cada pé do Dingu está no espaço do modelo, antes do giro e do pulo.
        for (int i = 0; i < 6; i++)
        {
            if (pes[i] != null)
            {
                pe0[i] = modelo.InverseTransformPoint(pes[i].position);
            }
        }
        // Both are set from the saved base each frame, so nothing builds up across frames.
        modelo.localRotation = Quaternion.AngleAxis(giro, Vector3.up) * modeloRot0;
        modelo.localPosition = modeloPos0 + Vector3.up * (atual.pulo * p);

        // 3) Corpo, pronoto e cabeça, nos eixos do Dingu já girado.
        Quaternion orientacao = transform.rotation * Quaternion.AngleAxis(giro, Vector3.up);
        Vector3 cima = orientacao * Vector3.up;
        Vector3 frente = orientacao * Vector3.forward;
        Vector3 lado = orientacao * Vector3.right;
        if (corpo != null)
        {
            // Rolar o torso
            corpo.position += cima * (atual.corpoY * p);
            Girar(corpo, frente, atual.corpoRolar * p);
        }
        if (pronoto != null)
        {
            Girar(pronoto, cima, atual.pronotoTorcer * p);
            Girar(pronoto, lado, atual.pronotoIncl * p);
            Girar(pronoto, frente, atual.pronotoLado * p);
        }
        if (cabeca != null)
        {
            // Concordar (cabeça pra frente), inclinar pro lado e negar
            Girar(cabeca, lado, atual.cabSim * p);
            Girar(cabeca, frente, atual.cabLado * p);
            Girar(cabeca, cima, atual.cabNao * p);
        }
        // 4) As pernas voltam pra onde os pés estavam.
        for (int i = 0; i < 6; i++)
        {
            if (femures[i] != null && tibias[i] != null && pes[i] != null)
            {
                Pernas.Plantar(femures[i], tibias[i], pes[i], modelo.TransformPoint(pe0[i]));
            }
        }

        // 5) As patas erguem e avançam como os braços e as pernas do jogador.
        float[] braco = { atual.bracoE, atual.bracoD, atual.meioE, atual.meioD };
        float[] frenteB = { atual.frenteE, atual.frenteD, 0f, 0f };
        for (int i = 0; i < 4; i++)
        {
            Transform coxa = coxas[i], ponta = pontas[i];
            if (coxa == null || ponta == null)
            {
                continue;
            }
            Vector3 r = ponta.position - coxa.position;     // a reta coxa→garra, sem a componente vertical
            // Removing the vertical part leaves the paw's horizontal reach.
            r -= cima * Vector3.Dot(r, cima);
            // A paw pointing almost straight up or down, under 1 cm sideways, has no usable axis.
            if (r.sqrMagnitude < 1e-4f)
            {
                continue;
            }
            // The axis across the reach lifts the paw, and the turn about up swings it forward,
            // mirrored by side.
            Girar(coxa, Vector3.Cross(r.normalized, cima).normalized, braco[i] * p);
            Girar(coxa, cima, LadoPata[i] * frenteB[i] * p);
        }

        // 6) O item que o Dingu estiver segurando acompanha o ponto onde está preso
        GrabbableObject item = ai.heldItem;
        if (item != null && item.parentObject != null && item.itemProperties != null)
        {
            Transform mao = item.parentObject;
            // The item is placed again after the bones move, so it follows the posed hand in this
            // frame.
            item.transform.rotation = mao.rotation;
            item.transform.Rotate(item.itemProperties.rotationOffset);
            item.transform.position = mao.position + mao.rotation * item.itemProperties.positionOffset;
        }

        Vitrais(a);
    }

    /// <summary>
    /// Gira um osso em torno de um eixo no mundo. Ângulos ou eixos desprezíveis não mexem no osso.
    /// </summary>
    private static void Girar(Transform t, Vector3 eixo, float graus)
    {
        if (Mathf.Abs(graus) < 0.01f || eixo.sqrMagnitude < 1e-6f)
        {
            return;
        }
        t.rotation = Quaternion.AngleAxis(graus, eixo) * t.rotation;
    }

    private readonly Vector3[] pe0 = new Vector3[6];

    /// <summary>
    /// Faz o emissivo dos materiais pulsar no ritmo do estado Dancar, proporcional ao peso da dança.
    /// As cores originais são guardadas na primeira chamada e voltam no Restaurar.
    /// </summary>
    private void Vitrais(Animator a)
    {
        AnimatorStateInfo st = a.GetCurrentAnimatorStateInfo(0);
        // Outside the Dancar state the pulse stays at 0.5, which gives a gain of exactly 1.
        float pulso = 0.5f;
        if (st.IsName("Dancar"))
        {
            // normalizedTime also counts whole loops, so only the fraction sets the phase.
            float fase = (st.normalizedTime * 4f) % 1f;       // quatro pulsos por ciclo da animação
            pulso = 0.5f + 0.5f * Mathf.Cos(2f * Mathf.PI * fase);
        }
        // At full weight the gain swings from 0.75 to 1.25, and at half weight from 0.875 to
        // 1.125.
        float ganho = 1f + 0.25f * (2f * pulso - 1f) * peso;

        // This is built once from every slot with _EmissiveColor, taking its shared material's
        // color as the base.
        if (emissivos == null)
        {
            emissivos = new List<(Renderer, int, Color)>();
            mpb = new MaterialPropertyBlock();
            foreach (Renderer r in rends)
            {
                if (r == null)
                {
                    continue;
                }
                Material[] ms = r.sharedMaterials;
                for (int s = 0; s < ms.Length; s++)
                {
                    if (ms[s] != null && ms[s].HasProperty("_EmissiveColor"))
                    {
                        emissivos.Add((r, s, ms[s].GetColor("_EmissiveColor")));
                    }
                }
            }
        }
        foreach ((Renderer r, int s, Color baseCor) in emissivos)
        {
            if (r == null)
            {
                continue;
            }
            // Reading the block first keeps whatever else is already set in it.
            r.GetPropertyBlock(mpb, s);
            mpb.SetColor("_EmissiveColor", baseCor * ganho);
            r.SetPropertyBlock(mpb, s);
        }
        // This lets Restaurar skip the renderers when the glow was never touched.
        brilhoMexido = true;
    }

    /// <summary>
    /// Fim da dança: o modelo volta à posição e rotação originais e os emissivos às cores de antes
    /// </summary>
    private void Restaurar()
    {
        aplicou = false;
        // Clearing the gestures and the reader makes the next dance start from rest with a fresh
        // reference.
        atual = default;
        leitor.Zerar();
        if (modelo != null)
        {
            modelo.localPosition = modeloPos0;
            modelo.localRotation = modeloRot0;
        }
        if (brilhoMexido && emissivos != null)
        {
            brilhoMexido = false;
            foreach ((Renderer r, int s, Color baseCor) in emissivos)
            {
                if (r == null)
                {
                    continue;
                }
                r.GetPropertyBlock(mpb, s);
                mpb.SetColor("_EmissiveColor", baseCor);
                r.SetPropertyBlock(mpb, s);
            }
        }
    }


    private readonly LeitorGestos leitor = new LeitorGestos();
    private DinguAI ai;
    private DinguVoz voz;
    private Transform modelo, corpo, pronoto, cabeca;
    private Vector3 modeloPos0;
    private Quaternion modeloRot0;
    private Transform[] coxas, pontas, femures, tibias, pes;
    private float peso;
    private Gestos atual;
    private int alvo = -1;
    private bool aplicou, temDancando, conferiuAnimator;
    /// <summary>
    /// It is static, so every Dingu shares the five-error limit.
    /// </summary>
    private static int erros;                       // quebras na imitação desde que o jogo abriu

    /// <summary>Lado de cada pata: as da esquerda giram ao contrário das da direita.</summary>
    private static readonly float[] LadoPata = { 1f, -1f, 1f, -1f };
    private static readonly int pDancando = Animator.StringToHash("Dancando");
    private Renderer[] rends;
    private List<(Renderer r, int ranhura, Color baseCor)> emissivos;
    private MaterialPropertyBlock mpb;
    private bool brilhoMexido;
    private bool mandado;
    /// <summary>
    /// It starts at negative infinity, so the first Update reads right away.
    /// </summary>
    private float proximaLeitura = float.NegativeInfinity;
    private float mudouEm = -1f;                    // quando o estado de dança local mudou pela última vez
}
