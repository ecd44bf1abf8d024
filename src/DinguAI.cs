/*
 * Runs a companion dog as a game enemy that never fights, so it can follow one chosen player,
 * called the guide, carry an item in its mouth and react to commands. The server does the
 * thinking. DoAIInterval calls Pensar, or PensarABordo while the dog rides the ship, and these
 * call Seguir, IrPelaPorta or DancaPensar to pick a destination. Each change of guide, stay mode
 * or fall goes through EnviarEstado to every client. Items move through ServerRpcs
 * (DarItemServerRpc, LargarServerRpc) and matching ClientRpcs, so each peer parents or releases
 * the same item locally. The per-frame Update measures speed, plays footsteps, animates and keeps
 * the item's ship flag in step on every peer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace DinguPet
{
    // O cachorro "Dingu". Anda atrás de quem o guia e, quando o guia muda de
    // lado (dentro/fora), vai pela porta mais próxima.
    public class DinguAI : EnemyAI
    {
        /// <summary>
        /// Set in Awake, so it points to the most recently woken dog. It is cleared on destroy only
        /// if it still points to this instance.
        /// </summary>
        public static DinguAI Current;
        public Transform itemHolder;
        public InteractTrigger interact;
        public DinguVoz voz;
        public DinguDanca danca;

        /// <summary>
        /// Each client sends this in VersaoServerRpc, and the host compares it with its own value
        /// to warn about mismatched installs.
        /// </summary>
        public const int VersaoProtocolo = 80;
        // Trote acima de 7 m, corrida acima de 14 m.
        const float DistTrote = 7f;
        /// <summary>
        /// With these thresholds, Andar walks at 7 m or less, trots above 7 m and runs above 14 m.
        /// For example, a target 10 m away gives trotSpeed.
        /// </summary>
        const float DistCorrida = 14f;
        const float VisaoAlcance = 25f;
        const float VisaoMeioAngulo = 70f;   // 140° de abertura
        /// <summary>
        /// Within 4 m, PrimeiroAvistado accepts a player at any angle, as long as the line of sight
        /// is clear.
        /// </summary>
        const float VisaoPerto = 4f;         // detecção próxima não olha ângulo
        /// <summary>
        /// AtravessarPorta fires once the dog is closer than this to the entrance point.
        /// </summary>
        const float PortaPerto = 2.2f;
        const float PesoLento = 1.5f;        // itens acima desse peso deixam o cachorro mais lento
        /// <summary>
        /// Height of the roll pivot built in Start. Passos also uses it as the speed below which no
        /// footsteps play, and IrPelaPorta uses it as the stopping distance at a door.
        /// </summary>
        const float PivoVirar = 0.4f;
        /// <summary>
        /// A call from farther than this, or from the other side of a building door, makes
        /// ChamarServerRpc teleport the dog behind the caller.
        /// </summary>
        const float ChamadoLonge = 25f;      // o chamado de longe teleporta
        const float OlharEmVoltaSegundos = 5f;
        const float GiroProcurando = 120f;
        /// <summary>
        /// Layer masks for the wall raycast and the floor raycast in PontoValidoNaNave.
        /// </summary>
        const int MascaraParede = 1342179585;
        const int MascaraChao = 268437761;
        /// <summary>
        /// Read from config on every use, so a changed setting applies on the next AI step.
        /// </summary>
        static float Perto => Plugin.stopDistance.Value;

        /// <summary>
        /// Set on every peer by PegarItemClientRpc and cleared by LargarLocal or
        /// SoltarPorqueTiraram. The server and clients each keep their own copy.
        /// </summary>
        public GrabbableObject heldItem;

        bool ficar;
        bool caido;
        bool caidoAvisado;  // caido como o último EstadoClientRpc o trouxe
        Transform ancora;   // ponto do item
        Transform virar;    // pivô da rolagem do tombo
        /// <summary>
        /// Eased toward its target in AnimarQueda, at 540°/s when falling and 360°/s when getting
        /// up.
        /// </summary>
        float rolagem;      // ângulo já aplicado de costas (0 em pé, 180 de costas)
        Vector3 posAnterior;
        float velSuave;     // velocidade medida, em m/s, suavizada
        float passoTimer;
        /// <summary>
        /// The item's own grabbableToEnemies value, saved at pickup and put back when the item is
        /// released.
        /// </summary>
        bool itemPodiaInimigos;
        bool ancoraVirada;  // já girou o item uma vez
        bool itemNaNave;    // cópia do último valor que o jogo pôs na flag do item
        /// <summary>
        /// Counts down once per Update. When it reaches zero, AjustarAncora runs. 0 means no
        /// adjustment is pending.
        /// </summary>
        int ajustarAncora;  // quadros até acertar a âncora do item

        /// <summary>
        /// Only MudarEstado writes this. Pensar reads it to spin in place while searching.
        /// </summary>
        Estado estado;

        /// <summary>
        /// Server-side reference to the guide. Clients know the guide only as guiaIndice.
        /// </summary>
        PlayerControllerB guia;
        bool jaTeveGuia;
        bool guiaEstavaDentro;
        EntranceTeleport porta;
        /// <summary>
        /// Cached list of every door, refreshed by PortaMaisProxima when it is empty or holds a
        /// destroyed entry.
        /// </summary>
        EntranceTeleport[] portas;
        Vector3 posMarcada;
        /// <summary>
        /// Seconds of AI steps without moving 0.6 m. Preso compares it with the stuckSeconds config
        /// value.
        /// </summary>
        float tempoSemProgresso;
        /// <summary>
        /// Cooldown that blocks repeated teleports. It drops by AIIntervalTime each step, and
        /// Teletransportar sets it to 5 s.
        /// </summary>
        float esperaTeleporte;
        float tempoCaido;
        float tempoDesdeLevantou;
        /// <summary>
        /// Time before which another altar-button press is ignored. Each accepted press sets it 2 s
        /// ahead.
        /// </summary>
        float proximaVolta;
        float acordouEm;
        bool bocejou;
        /// <summary>
        /// The running PegarQuandoSolto coroutine, so a new handover or the altar button can stop
        /// it.
        /// </summary>
        Coroutine esperaItem;
        bool dancando;
        bool temAlvoDanca;
        float tempoDancando;
        float ultimoReposicionar;
        float yawGuiaNoAlvo;
        float velGuia;
        Vector3 alvoDanca;
        Vector3 posGuiaAnt;
        /// <summary>
        /// First version check happens 10 s after waking. Later checks come every 60 s.
        /// </summary>
        float proximaVersao;
        bool aBordo;          // viaja na nave: o agente fica desligado
        /// <summary>
        /// Stored in the ship's local space, so LateUpdate can turn it back into a world position
        /// while the ship moves.
        /// </summary>
        Vector3 bordoLocal;   // posição no espaço local da nave
        float bordoTimer;
        float bordoDesde;     // quando começou a viajar a bordo
        bool estavaNaNave;
        bool largarNaNave;   // entrou na nave com um item: larga na nave
        float entrouNaNaveEm; // quando entrou na nave pela última vez
        float pegouEm;       // quando o item que carrega apareceu na mão
        bool avisouSemLugar; // já avisou no log que não achou lugar para largar o item na nave
        /// <summary>
        /// Index of the guide in allPlayerScripts, synced to every client through EstadoClientRpc.
        /// -1 means there is no guide.
        /// </summary>
        int guiaIndice = -1;
        /// <summary>
        /// First chant comes after 12 s counted in AI-interval steps. After that TalvezCantar
        /// redraws the delay from config.
        /// </summary>
        float cantoTimer = 12f;
        /// <summary>
        /// Server-side map from player index to the emote description that player reports. Removing
        /// a key means that player stopped the emote.
        /// </summary>
        readonly Dictionary<int, string> emotes = new Dictionary<int, string>();
        /// <summary>
        /// Player indices that have sent VersaoServerRpc. ConferirVersoes warns about controlled
        /// players not in this set.
        /// </summary>
        readonly HashSet<int> comVersao = new HashSet<int>();

        static readonly int pVel = Animator.StringToHash("Velocidade");
        static readonly int pRitmo = Animator.StringToHash("Ritmo");
        static readonly int pCaido = Animator.StringToHash("Caido");
        static readonly int pPegar = Animator.StringToHash("Pegar");
        static readonly int pEntregar = Animator.StringToHash("Entregar");
        static readonly int pSermao = Animator.StringToHash("Sermao");
        /// <summary>
        /// Static, so each player name is warned about at most once per game session, across all
        /// dogs.
        /// </summary>
        static readonly HashSet<string> avisadosVersao = new HashSet<string>();

        public bool Caido => caido;
        public float VelocidadeVista => velSuave;
        /// <summary>
        /// Player slots indexed by number. Every RPC here identifies players by their index in this
        /// array.
        /// </summary>
        static PlayerControllerB[] Jogadores => StartOfRound.Instance.allPlayerScripts;

        public override void Awake()
        {
            base.Awake();
            Current = this;
        }

        public override void Start()
        {
            base.Start();
            // Keeps the dog out of the round's enemy power count and the scene enemy tally, so
            // spawning it does not change how many real enemies the round allows.
            removedPowerLevel = true;
            RoundManager.Instance.SpawnedEnemies.Remove(this);
            if (RoundManager.Instance.numberOfEnemiesInScene > 0)
                RoundManager.Instance.numberOfEnemiesInScene--;
            // The dog starts as an outdoor creature. Teleports through doors later flip this with
            // SetEnemyOutside.
            SetEnemyOutside(true);
            EnableEnemyMesh(true, false, false);

            if (interact != null)
            {
                interact.onInteract.AddListener(OnInteract);
                interact.timeToHold = Mathf.Max(0.1f, Plugin.helpUpSeconds.Value);
            }

            // Without an Animator, the fall is drawn by rolling a pivot 0.4 m above the feet. The
            // model and the item holder are reparented under it so both roll together.
            if (creatureAnimator == null)
            {
                // Sem Animator, o tombo é feito por código girando o modelo em volta de um pivô.
                virar = new GameObject("Virar").transform;
                virar.SetParent(transform, false);
                virar.localPosition = new Vector3(0f, PivoVirar, 0f);
                var modelo = transform.Find("Modelo");
                if (modelo != null) modelo.SetParent(virar, true);
                if (itemHolder != null) itemHolder.SetParent(virar, true);
            }

            posAnterior = transform.position;

            ancora = new GameObject("ItemAncora").transform;
            // The anchor hangs from itemHolder, or from the root when there is none. Moving it
            // repositions a carried item without touching itemHolder.
            ancora.SetParent(itemHolder != null ? itemHolder : transform, false);

            posMarcada = transform.position;
            acordouEm = Time.time;
            proximaVersao = Time.time + 10f;
            Plugin.Log.LogInfo($"[Dingu] acordou em {transform.position} (host={IsServer}" +
                               $"{(aBordo ? "; a bordo" : "")}; {Emotes.Integracoes})");
            // aBordo is already true here only if PrepararBordo ran before Start. The server then
            // starts the boarding timer and tells clients to follow the ship.
            if (IsServer && aBordo)
            {
                bordoDesde = Time.time;
                BordoClientRpc(true, bordoLocal);
            }

            // A client joining mid-session asks the host to replay guide, item, dance and boarding
            // state. It also reports its own protocol version by player index.
            if (!IsServer)
            {
                PedirEstadoServerRpc(); // entrou no meio da sessão: sincroniza com o host
                int meu = Array.IndexOf(Jogadores, GameNetworkManager.Instance?.localPlayerController);
                if (meu >= 0) VersaoServerRpc(meu, VersaoProtocolo);
            }
        }

        // Solta o item que carrega antes de sumir, por qualquer caminho de destroy.
        public override void OnDestroy()
        {
            // Drops locally at the item's current spot, keeping the ship flag it had, so the item
            // is not left parented to a vanishing anchor.
            if (heldItem != null)
                LargarLocal(heldItem.transform.position, isInsidePlayerShip, false);
            base.OnDestroy();
            if (Current == this) Current = null;
        }

        // Recolhe o cachorro para o altar; o item que carrega é largado antes.
        public void Recolher(string motivo, Vector3? chaoDoAltar = null)
        {
            // Only the server may despawn, and only while the network object is still spawned.
            // Otherwise the call is ignored.
            if (!IsServer || NetworkObject == null || !NetworkObject.IsSpawned) return;

            if (heldItem != null)
            {
                // Outside the ship, with lost items disabled and an altar floor given, the item is
                // carried to that floor and parented to the ship (naNaveForcado). In every other
                // case it falls where the dog stands.
                if (!isInsidePlayerShip && !Plugin.itemLostAtTakeoff.Value && chaoDoAltar.HasValue)
                    LargarDoServidor("volta ao altar e leva o item", chaoDoAltar.Value, true);
                else
                    LargarDoServidor("volta ao altar");
            }

            Plugin.Log.LogInfo($"[Dingu] volta ao altar ({motivo})");
            NetworkObject.Despawn();
        }

        public override void Update()
        {
            base.Update();
            var sor = StartOfRound.Instance;
            if (sor == null) return;

            // While aboard, the server drives DoAIInterval from its own countdown, once every
            // AIIntervalTime.
            if (aBordo && IsServer && !isEnemyDead)
            {
                bordoTimer -= Time.deltaTime;
                if (bordoTimer <= 0f) { bordoTimer = AIIntervalTime; DoAIInterval(); }
            }

            var sala = sor.shipInnerRoomBounds;
            // Recomputed each frame from the ship room's collider bounds, on every peer.
            isInsidePlayerShip = sala != null && sala.bounds.Contains(transform.position);
            // On the server, each crossing of the ship boundary rearms the in-ship drop. It
            // triggers only when entering with an item and not riding aboard. The entry time and
            // the one-time log flag are reset too.
            if (IsServer && isInsidePlayerShip != estavaNaNave)
            {
                estavaNaNave = isInsidePlayerShip;
                largarNaNave = isInsidePlayerShip && heldItem != null && !aBordo;
                entrouNaNaveEm = Time.time;
                avisouSemLugar = false;
            }

            if (heldItem != null)
            {
                // A player picking the item up, pocketing it, or reparenting it away from the
                // anchor means it was taken. The dog then lets go without a drop position.
                if (heldItem.isHeld || heldItem.isPocketed || heldItem.parentObject != ancora)
                {
                    SoltarPorqueTiraram();
                }
                else
                {
                    // Calls SetItemInElevatorNonPlayer only when the ship flag actually changes,
                    // not every frame.
                    if (itemNaNave != isInsidePlayerShip)
                    {
                        itemNaNave = isInsidePlayerShip;
                        SetItemInElevatorNonPlayer(itemNaNave, itemNaNave, heldItem);
                    }
                    // Pre-decrement: with ajustarAncora = 2, the adjustment runs on the second
                    // Update after it was set.
                    if (ajustarAncora > 0 && --ajustarAncora == 0)
                        AjustarAncora();
                }
            }

            MedirVelocidade();
            Passos();
            if (creatureAnimator != null)
                AtualizarAnimator();
            else
                AnimarQueda();
            AtualizarDica();
        }

        // A bordo, a posição segue a nave e o cachorro olha para o guia.
        void LateUpdate()
        {
            // Runs after Update, so while aboard the dog's position always comes from the ship
            // transform and not from the agent.
            if (!aBordo) return;
            var sor = StartOfRound.Instance;
            var nave = sor != null ? sor.elevatorTransform : null;
            if (nave == null) return;
            transform.position = nave.TransformPoint(bordoLocal);
            PlayerControllerB alvo = guiaIndice >= 0 && guiaIndice < Jogadores.Length
                                     ? Jogadores[guiaIndice] : null;
            if (alvo != null)
            {
                Vector3 d = alvo.transform.position - transform.position;
                d.y = 0f;
                // 0.04 squared means the dog turns toward the guide only when the guide is more
                // than 0.2 m away horizontally, at 120°/s. Without a guide, it spins during its
                // first 5 s awake.
                if (d.sqrMagnitude > 0.04f)
                    transform.rotation = Quaternion.RotateTowards(
                        transform.rotation,
                        Quaternion.LookRotation(d),
                        GiroProcurando * Time.deltaTime);
            }
            else if (Time.time - acordouEm < OlharEmVoltaSegundos)
                transform.Rotate(0f, GiroProcurando * Time.deltaTime, 0f);
        }

        /// <summary>
        /// Must run before Start for Start to announce the boarding to clients. inSpecialAnimation
        /// is set together with aBordo.
        /// </summary>
        public void PrepararBordo(Vector3 local)
        {
            aBordo = true;
            bordoLocal = local;
            inSpecialAnimation = true;
        }

        [ClientRpc]
        public void BordoClientRpc(bool bordo, Vector3 pos)
        {
            // The host already holds these values. Clients either store the ship-local point or,
            // on leaving, snap to the world position given.
            if (IsServer) return;
            aBordo = bordo;
            inSpecialAnimation = bordo;
            if (bordo) bordoLocal = pos; // a transformação fica no LateUpdate
            else
            {
                transform.position = pos;
                serverPosition = pos;
            }
        }

        void PensarABordo()
        {
            var sor = StartOfRound.Instance;
            // A dead or disconnected guide is dropped before a new one is chosen.
            if (guia != null && !Vivo(guia)) guia = null;

            if (guia == null)
            {
                // Aboard, players in any direction count (emVolta true). After the first 5 s the
                // nearest living player in the ship room is accepted as a fallback.
                bool olhandoEmVolta = Time.time - acordouEm < OlharEmVoltaSegundos;
                var visto = PrimeiroAvistado(emVolta: true);
                string por = "avistou ao acordar";
                if (visto == null && !olhandoEmVolta)
                {
                    visto = MaisProximoNaNave();
                    por = "ninguém à vista: o mais perto na nave";
                }
                if (visto != null) DefinirGuia(visto, $"{por}, {Time.time - acordouEm:F1} s depois de acordar, a bordo");
            }
            MudarEstado(guia == null ? Estado.Procurando : Estado.Parado);

            // Espera a nave pousar ou parar antes de desembarcar.
            bool pousou = sor.shipHasLanded;
            // Disembarks only once the ship has landed or DinguAltar.NaveParada(0.5f) holds. Until
            // then the dog keeps riding.
            if (!pousou && !DinguAltar.NaveParada(0.5f)) return;

            Vector3 aqui = transform.position;
            // Steps off only if NavMesh lies within 1.5 m and within 0.8 m of its height.
            // Otherwise it would land on a floor level it is not standing on.
            if (NavMesh.SamplePosition(aqui, out var navNave, 1.5f, NavMesh.AllAreas)
                && Mathf.Abs(navNave.position.y - aqui.y) < 0.8f)
            {
                Desembarcar(navNave.position);
                return;
            }
            // A stopped ship that has not landed gives only that one chance. After landing, the
            // altar's return point is tried, and after 30 s aboard without either, the dog is
            // despawned.
            if (!pousou) return;

            if (DinguAltar.Instancia != null && DinguAltar.Instancia.PontoDeVolta(out var navSolo))
            { Desembarcar(navSolo); return; }
            if (Time.time - bordoDesde > 30f)
                Recolher("pousou e não há NavMesh perto do altar");
        }

        void Desembarcar(Vector3 pos)
        {
            // aBordo is cleared first so LateUpdate stops pinning the dog to the ship. The agent
            // is re-enabled before Teletransportar warps it.
            aBordo = false;
            transform.position = pos;
            inSpecialAnimation = false;
            agent.enabled = true;
            Teletransportar(pos, true, "a nave tocou o chão");
            BordoClientRpc(false, pos);

            // -1 when DinguAltar.PortasEm has never been set. The value is only used in the log
            // line.
            float portas = DinguAltar.PortasEm >= 0f ? Time.time - DinguAltar.PortasEm : -1f;
            var nave = StartOfRound.Instance.elevatorTransform;
            Plugin.Log.LogInfo($"[Dingu] desceu da nave para o NavMesh em {pos}: a nave parou {portas:F1} s depois de liberar as portas " +
                               $"(desceu {(nave != null ? DinguAltar.NaveYNasPortas - nave.position.y : 0f):F1} m; shipHasLanded={StartOfRound.Instance.shipHasLanded})");
        }

        void AnimarQueda()
        {
            if (virar == null) return;
            // When down, the target is 180° with a ±9° sine wobble. At 540°/s the roll from 0
            // reaches 180° in about 0.33 s.
            float alvo = caido ? 180f + Mathf.Sin(Time.time * 9f) * 9f : 0f;
            rolagem = Mathf.MoveTowards(rolagem, alvo, (caido ? 540f : 360f) * Time.deltaTime);
            virar.localRotation = Quaternion.Euler(0f, 0f, rolagem);
        }

        void MedirVelocidade()
        {
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float v;
            // Aboard, speed reads 0 so the ship's motion does not trigger footsteps or walk
            // animation.
            if (aBordo)
                v = 0f; // a bordo a posição segue a nave, não o cachorro
            else if (IsServer && agent != null && agent.enabled)
                v = agent.velocity.magnitude;
            else
            {
                // Cliente: mede pelo deslocamento horizontal.
                Vector3 d = transform.position - posAnterior;
                d.y = 0f;
                v = d.magnitude / dt;
            }
            posAnterior = transform.position;
            // Exponential smoothing with about a 1/8 s time constant. At 60 fps the blend factor
            // is 1 - e^(-8/60) ≈ 0.125. A fallen dog eases toward 0.
            velSuave = Mathf.Lerp(velSuave, caido ? 0f : v, 1f - Mathf.Exp(-8f * dt));
        }

        void AtualizarAnimator()
        {
            // Maps 0–4.5 m/s linearly onto 0–1.11 and saturates above that. Ritmo divides speed by
            // that value, clamps it to 1–5, and stays 1 when almost still.
            float vel = Mathf.Clamp(velSuave / 4.5f * 1.11f, 0f, 1.11f);
            float ritmo = vel > 0.05f ? Mathf.Clamp(velSuave / vel, 1f, 5f) : 1f;
            creatureAnimator.SetFloat(pVel, vel);
            creatureAnimator.SetFloat(pRitmo, ritmo);
            creatureAnimator.SetBool(pCaido, caido);
        }

        void Tocar(AudioSource fonte, string grupo, float volume, bool walkie = false, int indice = -1, float variarTom = 0f)
        {
            var clipe = Plugin.Som(grupo, indice);
            // Does nothing if there is no source, no clip for the group, or the volume is zero or
            // below.
            if (fonte == null || clipe == null || volume <= 0f) return;
            // variarTom 0.08 gives a pitch between 0.92 and 1.08. Walkie-talkies also relay the
            // clip when walkie is set.
            fonte.pitch = variarTom > 0f ? Random.Range(1f - variarTom, 1f + variarTom) : 1f;
            fonte.PlayOneShot(clipe, volume);
            if (walkie) WalkieTalkie.TransmitOneShotAudio(fonte, clipe, volume);
        }

        void Passos()
        {
            // Below 0.4 m/s, or while fallen, the timer is held at 0.1 s, so the first step sounds
            // soon after moving starts.
            if (caido || velSuave < PivoVirar) { passoTimer = 0.1f; return; }
            passoTimer -= Time.deltaTime;
            if (passoTimer > 0f) return;
            Tocar(creatureSFX, "passo", Plugin.footstepsVolume.Value, false, -1, 0.08f);
            // Step spacing is 1.2 / speed, clamped to 0.13–0.55 s, with ±15% jitter. At 3 m/s that
            // gives 0.4 s, between 0.34 and 0.46 s.
            passoTimer = Mathf.Clamp(1.2f / velSuave, 0.13f, 0.55f) * Random.Range(0.85f, 1.15f);
        }

        // Fala em intervalos aleatórios dentro da faixa do config; parado, às vezes faz um sermão.
        void TalvezCantar()
        {
            float min = Plugin.chantMinSeconds.Value;
            float max = Plugin.chantMaxSeconds.Value;
            // A maximum of 0 or below turns chanting off. Falls and dances also suppress it.
            if (max <= 0f || caido || dancando) return;
            cantoTimer -= AIIntervalTime;
            if (cantoTimer > 0f) return;
            // Min and max are ordered here, so a config with them swapped still works.
            cantoTimer = Random.Range(Mathf.Min(min, max), Mathf.Max(min, max));
            // The lecture variant is possible only while the dog is not moving, and then with a
            // 50% chance.
            bool sermao = !moveTowardsDestination && Random.value < 0.5f;
            // When the voice component refuses the request, nothing is broadcast. The random index
            // is for clients without the newer voice.
            if (voz != null && !voz.Pedir(sermao ? VozCategoria.Sermao : VozCategoria.Passeio, false)) return;
            FalarClientRpc(Random.Range(0, Mathf.Max(1, Plugin.QuantosSons("fala"))), sermao);
        }

        /// <summary>
        /// True when the newer voice exists here and either this peer is the host or the host
        /// reports having it. In that case the plain "fala" clips are skipped.
        /// </summary>
        bool VozNova => voz != null && (IsServer || voz.HostTemVoz);

        [ClientRpc]
        public void FalarClientRpc(int fala, bool sermao)
        {
            if (VozNova) return;
            Tocar(creatureVoice, "fala", Plugin.voiceVolume.Value, true, fala);
            if (sermao && creatureAnimator != null) creatureAnimator.SetTrigger(pSermao);
        }

        [ClientRpc]
        public void VozClientRpc(int categoria, int indice)
        {
            if (voz != null) voz.Tocar(categoria, indice);
        }

        void AtualizarDica()
        {
            if (interact == null) return;
            var eu = GameNetworkManager.Instance?.localPlayerController;
            if (eu == null) return;
            // The local player's slot, compared with guiaIndice to decide which command the prompt
            // offers.
            int meu = Array.IndexOf(Jogadores, eu);
            bool segurando = eu.isHoldingObject && eu.currentlyHeldObjectServer != null;

            // Priority: help up while fallen, then give when the player holds something and the
            // dog's mouth is empty, then drop, stay/follow and lead. It mirrors the branch order
            // in OnInteract.
            string dica;
            if (caido)
                dica = "Help Dingu up : [E]";
            else if (segurando && heldItem == null)
                dica = Plugin.ItemBloqueado(eu.currentlyHeldObjectServer) ? "Dingu won't carry this" : "Give to Dingu : [E]";
            else if (meu >= 0 && meu == guiaIndice && !segurando && heldItem != null)
                dica = "Dingu, drop it : [E]";
            else if (meu >= 0 && meu == guiaIndice && !segurando)
                dica = ficar ? "Dingu, follow me : [E]" : "Dingu, stay : [E]";
            else if (meu >= 0 && meu == guiaIndice)
                dica = "Dingu follows you";
            else
                dica = "Lead Dingu : [E]";
            if (interact.hoverTip != dica) interact.hoverTip = dica;
            // Only the help-up action needs holding. Every other prompt is a single press.
            if (interact.holdInteraction != caido) interact.holdInteraction = caido;
            interact.holdTip = "[Helping Dingu up]";
        }

        // O cachorro não leva dano, não morre e não fica atordoado.
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null,
                                      bool playHitSFX = false, int hitID = -1)
        {
            // Hits only ring a bell sound and voice line. No health is touched and the base
            // behaviour is not called.
            Tocar(creatureSFX, "sino", Plugin.effectsVolume.Value, true);
            if (IsServer && voz != null) voz.Pedir(VozCategoria.Sino, false);
        }

        public override void KillEnemy(bool destroy = false) { }
        public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f,
                                             PlayerControllerB setStunnedByPlayer = null) { }
        public override void HitFromExplosion(float distance) { }

        // ---------------------------------------------------------------- IA
        public override void DoAIInterval()
        {
            if (isEnemyDead || StartOfRound.Instance == null) return;
            // The cooldown ticks down even while aboard or off the NavMesh.
            esperaTeleporte -= AIIntervalTime;

            // The wake-up voice line is requested once, on the first AI step that has a voice
            // component.
            if (!bocejou && voz != null)
            {
                bocejou = true;
                voz.Pedir(VozCategoria.Acordar, false);
            }

            ConferirVersoes();

            if (aBordo)
            {
                // Exceptions are logged rather than thrown, so positions still sync afterwards.
                try { PensarABordo(); } catch (Exception e) { Plugin.Log.LogError($"[Dingu] IA a bordo: {e}"); }
                if (aBordo) SyncPositionToClients();
                return;
            }

            // With the agent disabled or off the mesh, pathing is impossible. A standing dog with
            // a guide tries a cooldown-limited teleport behind them.
            if (!agent.enabled || !agent.isOnNavMesh)
            {
                moveTowardsDestination = false;
                if (guia != null && !caido) TeleportarAtrasDoGuia("fora do NavMesh", ignorarEspera: false);
                SyncPositionToClients();
                return;
            }

            // Pensar, chanting and ship drops are wrapped together so one exception does not skip
            // base.DoAIInterval.
            try
            {
                Pensar();
                TalvezCantar();
                TalvezLargarNaNave();
            }
            catch (Exception e) { Plugin.Log.LogError($"[Dingu] IA: {e}"); }
            base.DoAIInterval();
        }

        void Pensar()
        {
            if (caido)
            {
                if (dancando) PararDanca("caiu de costas");
                Parar();
                MudarEstado(Estado.Caido);
                tempoCaido += AIIntervalTime;
                // A value of 0 or below disables getting up alone, so only a player's help can end
                // the fall.
                float autoLevantar = Plugin.getUpAloneSeconds.Value;
                if (autoLevantar > 0f && tempoCaido > autoLevantar)
                    Levantar("conseguiu se virar sozinho", VozCategoria.Sozinho);
                return;
            }
            // Counts time since the last get-up. TalvezTropecar needs 60 s of it before another
            // trip.
            tempoDesdeLevantou += AIIntervalTime;

            if (guia != null && !Vivo(guia))
            {
                string nome = guia.playerUsername;
                // The mourning line plays only for a guide who died, not one who disconnected.
                if (guia.isPlayerDead && voz != null) voz.Pedir(VozCategoria.Luto, false);
                guia = null;
                // O mais próximo vivo assume.
                var substituto = MaisProximoVivo();
                if (substituto != null)
                    DefinirGuia(substituto, $"{nome} morreu/saiu: vai até o mais próximo");
            }

            if (guia == null)
            {
                bool olhandoEmVolta = Time.time - acordouEm < OlharEmVoltaSegundos;
                PlayerControllerB escolhido;
                string por;
                // Once the dog has had a guide, it simply takes the nearest living player. Before
                // that it must see someone, in any direction during the first 5 s and in the
                // forward cone after. The ship fallback applies only when the dog is in the ship.
                if (jaTeveGuia)
                {
                    escolhido = MaisProximoVivo();
                    por = "mais próximo vivo";
                }
                else
                {
                    escolhido = PrimeiroAvistado(emVolta: olhandoEmVolta);
                    por = olhandoEmVolta ? "avistou ao acordar" : "avistou primeiro";
                    if (escolhido == null && !olhandoEmVolta && isInsidePlayerShip)
                    {
                        escolhido = MaisProximoNaNave();
                        por = "ninguém à vista: o mais perto na nave";
                    }
                }
                if (escolhido != null)
                    DefinirGuia(escolhido, jaTeveGuia ? por : $"{por}, {Time.time - acordouEm:F1} s depois de acordar");
            }

            if (guia == null)
            {
                Parar();
                MudarEstado(jaTeveGuia ? Estado.Parado : Estado.Procurando);
                // Spins in place at 120°/s, counted in AI-step time, to sweep the view cone while
                // searching.
                if (estado == Estado.Procurando) transform.Rotate(0f, GiroProcurando * AIIntervalTime, 0f);
                return;
            }

            bool dentro = guia.isInsideFactory;
            // When the guide changes side, the door on the guide's new side nearest to them is
            // looked up. Its exitScript, the paired door, is stored as the one for the dog to walk
            // to.
            if (dentro != guiaEstavaDentro)
            {
                guiaEstavaDentro = dentro;
                EntranceTeleport usada = PortaMaisProxima(guia.transform.position, dentro);
                porta = usada != null && (usada.exitScript != null || usada.FindExitPoint()) ? usada.exitScript : null;
                Plugin.Log.LogInfo($"[Dingu] {guia.playerUsername} foi para {(dentro ? "dentro" : "fora")} pela porta #{(usada != null ? usada.entranceId : (int?)null)}");
            }

            // An active dance takes over the whole step, including stay mode handled inside
            // DancaPensar.
            if (DancaPensar()) return;

            if (ficar)
            {
                Parar();
                MudarEstado(Estado.Ficando);
                // The dog turns to the guide only on the same side and within 15 m.
                if (dentro == !isOutside && Vector3.Distance(transform.position, guia.transform.position) < 15f)
                    OlharPara(guia.transform.position);
                return;
            }

            // dentro != !isOutside means the guide and dog are on different sides, so the dog
            // heads for a door.
            if (dentro != !isOutside) IrPelaPorta();
            else Seguir();
            TalvezTropecar();
        }

        void Seguir()
        {
            float dist = Vector3.Distance(transform.position, guia.transform.position);

            // Longe demais ou preso há um tempo: volta para trás do guia.
            if (dist > Plugin.teleportDistance.Value && TeleportarAtrasDoGuia(
                    $"longe ({dist:F0} m)", ignorarEspera: false)) return;
            if (dist <= Perto)
            {
                Parar();
                OlharPara(guia.transform.position);
                MudarEstado(Estado.Seguindo);
                return;
            }
            MudarEstado(Estado.Seguindo);
            // Stopping 0.3 m short of Perto leaves a margin, so the dog does not halt just outside
            // the distance where it switches to standing.
            Andar(guia.transform.position, dist, stoppingDistance: Perto - 0.3f);
            // Stuck detection teleports only when the guide is more than Perto + 3 m away. Getting
            // stuck close to the guide is tolerated.
            if (Preso() && dist > Perto + 3f) TeleportarAtrasDoGuia("preso", ignorarEspera: false);
        }

        void IrPelaPorta()
        {
            // laFora is true when the dog is inside. PortaMaisProxima keeps only doors whose
            // isEntranceToBuilding differs from it, which are doors on the dog's own side.
            bool laFora = !isOutside;
            if (porta == null || porta.isEntranceToBuilding == laFora)
                porta = PortaMaisProxima(transform.position, laFora);

            if (porta == null)
            {
                TeleportarAtrasDoGuia("sem porta", ignorarEspera: false);
                return;
            }

            MudarEstado(Estado.IndoParaPorta);
            float dist = Vector3.Distance(transform.position, porta.entrancePoint.position);
            if (dist < PortaPerto)
            {
                AtravessarPorta(porta);
                return;
            }
            // Passing at least 7.1 m forces at least trot speed (above the 7 m threshold), even
            // right next to the door.
            Andar(porta.entrancePoint.position, Mathf.Max(dist, 7.1f), PivoVirar);
            if (Preso()) TeleportarAtrasDoGuia("preso indo para a porta", ignorarEspera: false);
        }

        void AtravessarPorta(EntranceTeleport p)
        {
            if (p.exitScript == null && !p.FindExitPoint() || p.exitScript.entrancePoint == null)
            {
                TeleportarAtrasDoGuia("porta sem saída");
                return;
            }
            Vector3 saida = p.exitScript.entrancePoint.position;
            // The exit point is snapped to NavMesh within 3 m if possible. The new side follows
            // from the door type: through an entrance the dog ends inside.
            if (NavMesh.SamplePosition(saida, out var nav, 3f, NavMesh.AllAreas)) saida = nav.position;
            Teletransportar(saida, !p.isEntranceToBuilding, $"atravessou a porta #{p.entranceId}");
            porta = null;
        }

        bool TeleportarAtrasDoGuia(string motivo, bool ignorarEspera = false)
        {
            // Returns false without moving during the cooldown, unless ignorarEspera is set. It
            // also returns false with no guide or while aboard.
            if (guia == null || aBordo || esperaTeleporte > 0f && !ignorarEspera) return false;

            // Tries a point 1.8 m behind the guide within 4 m, then anywhere within 8 m of the
            // guide. If both fail, it waits 2 s before trying again.
            if (!NavMesh.SamplePosition(guia.transform.position - guia.transform.forward * 1.8f,
                                        out var nav, 4f, NavMesh.AllAreas)
                && !NavMesh.SamplePosition(guia.transform.position, out nav, 8f, NavMesh.AllAreas))
            { esperaTeleporte = 2f; return false; }

            bool fora = !guia.isInsideFactory;
            // Já está perto do ponto, do mesmo lado: não teleporta.
            if (fora == isOutside && Vector3.Distance(nav.position, transform.position) < 3f)
            {
                esperaTeleporte = 4f;
                tempoSemProgresso = 0f;
                return false;
            }

            Teletransportar(nav.position, fora, $"atrás do guia: {motivo}");
            return true;
        }

        // O server passa a posição autoritativa e avisa os clientes.
        void Teletransportar(Vector3 pos, bool fora, string motivo)
        {
            // Agent warp, transform and serverPosition are all set, so the server's NavMesh state
            // and the synced position agree.
            agent.Warp(pos);
            transform.position = pos;
            serverPosition = pos;
            if (fora != isOutside) SetEnemyOutside(fora);
            // A carried item's inside/outside flag follows the dog across doors.
            if (heldItem != null) heldItem.isInFactory = !fora;
            posMarcada = pos;
            tempoSemProgresso = 0f;
            // A 5 s cooldown follows every teleport. The old destination is cleared so the next
            // step sets a fresh path.
            esperaTeleporte = 5f;
            moveTowardsDestination = false;
            prevDestination = Vector3.zero;
            TeleportarClientRpc(pos, fora);
            Plugin.Log.LogInfo($"[Dingu] teleporte ({motivo}) para {pos} {(fora ? "fora" : "dentro")}");
        }

        [ClientRpc]
        public void TeleportarClientRpc(Vector3 pos, bool fora)
        {
            // The host already moved itself in Teletransportar. Clients copy the position, side
            // and item flag.
            if (IsServer) return;
            transform.position = pos;
            serverPosition = pos;
            if (fora != isOutside) SetEnemyOutside(fora);
            if (heldItem != null) heldItem.isInFactory = !fora;
        }

        void Andar(Vector3 alvo, float distancia, float stoppingDistance)
        {
            agent.speed = distancia > DistCorrida ? Plugin.runSpeed.Value
                        : distancia > DistTrote ? Plugin.trotSpeed.Value
                        : Plugin.walkSpeed.Value;
            // Items heavier than 1.5 slow the dog by heavyMultiplier, but only when heavySlowdown
            // is on.
            if (Plugin.heavySlowdown.Value && heldItem != null && heldItem.itemProperties != null && heldItem.itemProperties.weight > PesoLento)
                agent.speed *= Plugin.heavyMultiplier.Value;
            agent.stoppingDistance = stoppingDistance;
            SetDestinationToPosition(alvo, false);
        }

        void Parar()
        {
            // ResetPath is called only when a path is active and the agent is on a mesh, since
            // resetting off-mesh is not valid. The progress marker restarts at the current spot.
            if (moveTowardsDestination && agent.isOnNavMesh) agent.ResetPath();
            moveTowardsDestination = false;
            prevDestination = Vector3.zero;
            tempoSemProgresso = 0f;
            posMarcada = transform.position;
        }

        bool Preso()
        {
            // Moving more than 0.6 m from the marker counts as progress. Otherwise each AI step
            // adds AIIntervalTime until stuckSeconds is exceeded.
            if (Vector3.Distance(transform.position, posMarcada) > 0.6f)
            {
                posMarcada = transform.position;
                tempoSemProgresso = 0f;
                return false;
            }
            tempoSemProgresso += AIIntervalTime;
            return tempoSemProgresso > Plugin.stuckSeconds.Value;
        }

        void OlharPara(Vector3 alvo)
        {
            Vector3 d = alvo - transform.position;
            d.y = 0f;
            // Targets closer than 0.1 m horizontally are ignored, since they give no usable
            // direction. The turn rate is 140°/s counted in AI steps.
            if (d.sqrMagnitude < 0.01f) return;
            transform.rotation = Quaternion.RotateTowards(
                transform.rotation, Quaternion.LookRotation(d), 140f * AIIntervalTime);
        }

        void MudarEstado(Estado e)
        {
            // Logs only real transitions, so repeated calls with the same state stay quiet.
            if (e == estado) return;
            Plugin.Log.LogInfo($"[Dingu] {estado} -> {e}");
            estado = e;
        }

        void TalvezTropecar()
        {
            float minutos = Plugin.tripMinutes.Value;
            // Trips are off at 0 minutes, and also within 60 s of getting up, while not pathing,
            // or below 0.5 m/s.
            if (minutos <= 0f || tempoDesdeLevantou < 60f || !moveTowardsDestination
                || agent.velocity.magnitude < 0.5f) return;

            float peso = 1f;
            if (agent.speed > Plugin.walkSpeed.Value + 0.1f) peso *= 2f; // trote e corrida tropeçam ×2
            if (agent.velocity.y < -0.5f) peso *= 3f;                    // descendo

            // Probabilidade por intervalo que dá, em média, um tombo a cada "minutos".
            float p = peso / (minutos * 60f) * AIIntervalTime;
            if (Random.value < p) Cair();
        }

        void Cair()
        {
            Parar();
            caido = true;
            tempoCaido = 0f;
            Plugin.Log.LogInfo("[Dingu] tropeçou e caiu de costas");
            EnviarEstado(Aviso.Caiu);
        }

        void Levantar(string motivo, VozCategoria fala)
        {
            // Getting up twice is harmless: only the first call resets the timer and notifies
            // clients.
            if (!caido) return;
            caido = false;
            tempoDesdeLevantou = 0f;
            posMarcada = transform.position;
            Plugin.Log.LogInfo($"[Dingu] levantou ({motivo})");
            if (voz != null) voz.Pedir(fala, false);
            EnviarEstado(Aviso.Nenhum);
        }

        [ServerRpc(RequireOwnership = false)]
        public void LevantarServerRpc(int jogador)
        {
            // The index only names the helper in the log. An out-of-range index still lifts the
            // dog and logs "?".
            string nome = jogador >= 0 && jogador < Jogadores.Length
                          ? Jogadores[jogador].playerUsername : "?";
            Levantar(nome + " ajudou", VozCategoria.Ajudado);
        }

        void EnviarEstado(Aviso aviso)
        {
            VozDoAviso(aviso);
            // Sends the guide's index (-1 when there is none), stay mode and the fall flag, so
            // every client rebuilds the same state from one message.
            EstadoClientRpc(guia != null ? Array.IndexOf(Jogadores, guia) : -1, ficar, caido, (int)aviso);
        }

        void VozDoAviso(Aviso aviso)
        {
            if (voz == null) return;
            // The second argument to voz.Pedir is true for command acknowledgements and false for
            // spontaneous reactions. Nenhum requests nothing.
            switch (aviso)
            {
                case Aviso.Seguindo: voz.Pedir(VozCategoria.Seguir, true); break;
                case Aviso.Ficando: voz.Pedir(VozCategoria.Ficar, true); break;
                case Aviso.Vindo: voz.Pedir(VozCategoria.Vindo, true); break;
                case Aviso.CaidoChamado: voz.Pedir(VozCategoria.Tombo, true); break;
                case Aviso.Voltou: voz.Pedir(VozCategoria.Altar, true); break;
                case Aviso.Caiu: voz.Pedir(VozCategoria.Tombo, false); break;
                case Aviso.Recusou: voz.Pedir(VozCategoria.Recusar, false); break;
            }
        }

        [ClientRpc]
        public void EstadoClientRpc(int jogadorGuia, bool ficando, bool deCostas, int aviso)
        {
            // Runs on the host too, so guiaIndice and ficar stay consistent there.
            guiaIndice = jogadorGuia;
            ficar = ficando;
            // Compared with the last message, not with caido: on the host the server has already
            // cleared caido.
            bool estavaCaido = caidoAvisado;
            caido = caidoAvisado = deCostas;
            // The get-up sound plays only on the transition from fallen to standing, not on
            // repeated state messages.
            if (estavaCaido && !caido)
                Tocar(creatureVoice, "levantar", Plugin.effectsVolume.Value, true);

            switch ((Aviso)aviso)
            {
                case Aviso.Seguindo:
                case Aviso.Ficando:
                case Aviso.Vindo:
                case Aviso.CaidoChamado:
                case Aviso.Voltou:
                    // Acknowledgements fall back to the plain "fala" clip only where the newer
                    // voice is not active.
                    if (!VozNova) Tocar(creatureVoice, "fala", Plugin.voiceVolume.Value * 0.85f, true);
                    break;
                case Aviso.Caiu:
                    Tocar(creatureSFX, "tombo", Plugin.effectsVolume.Value, true);
                    break;
                case Aviso.Recusou:
                    Tocar(creatureSFX, "mandibula", Plugin.effectsVolume.Value);
                    break;
            }

            var eu = GameNetworkManager.Instance?.localPlayerController;
            // State-only messages (Nenhum) show no tip. Most tips go only to the guide, while the
            // fall tip also reaches anyone within 15 m.
            if (eu == null || aviso == (int)Aviso.Nenhum) return;
            bool souGuia = jogadorGuia >= 0 && jogadorGuia < Jogadores.Length && Jogadores[jogadorGuia] == eu;
            bool perto = Vector3.Distance(eu.transform.position, transform.position) < 15f;
            string texto = null;
            switch ((Aviso)aviso)
            {
                case Aviso.Seguindo:
                    if (souGuia) texto = "Dingu is following you.";
                    break;
                case Aviso.Ficando:
                    if (souGuia) texto = "Dingu will wait here.";
                    break;
                case Aviso.Vindo:
                    if (souGuia) texto = "Dingu is coming.";
                    break;
                case Aviso.Caiu:
                    if (souGuia || perto) texto = "Dingu fell on his back! Hold [E] on him to help him up.";
                    break;
                case Aviso.CaidoChamado:
                    if (souGuia) texto = "Dingu is on his back! Help him up first.";
                    break;
                case Aviso.Recusou:
                    if (souGuia) texto = "Dingu refuses to carry that.";
                    break;
                case Aviso.Voltou:
                    if (souGuia) texto = "Dingu is back at his altar and waits there. [E] on him: follow me.";
                    break;
            }
            if (texto != null)
                HUDManager.Instance?.DisplayTip("Dingu", texto, false, false, "LC_Tip1");
        }

        [ServerRpc(RequireOwnership = false)]
        public void PedirEstadoServerRpc()
        {
            // Replays to all clients, not just the requester. PegarItemClientRpc returns early on
            // peers already holding that item, so repeats do nothing there.
            EnviarEstado(Aviso.Nenhum);
            if (heldItem != null) PegarItemClientRpc(heldItem.NetworkObject);
            if (dancando && guia != null) DancarClientRpc(Array.IndexOf(Jogadores, guia));
            if (aBordo) BordoClientRpc(true, bordoLocal);
        }

        [ServerRpc(RequireOwnership = false)]
        public void DancaServerRpc(int jogador, bool dancandoEmote, string desc)
        {
            if (jogador < 0 || jogador >= Jogadores.Length) return;
            // An empty description is stored as "?", so the key still marks the player as emoting.
            if (dancandoEmote) emotes[jogador] = string.IsNullOrEmpty(desc) ? "?" : desc;
            else emotes.Remove(jogador);
            if (Jogadores[jogador] == guia)
                Plugin.Log.LogInfo($"[Dingu] o guia {guia.playerUsername} {(dancandoEmote ? "começou um emote: " + desc : "parou o emote")}");
        }

        [ClientRpc]
        public void DancarClientRpc(int jogador)
        {
            if (danca != null) danca.Definir(jogador);
        }

        [ServerRpc(RequireOwnership = false)]
        public void VersaoServerRpc(int jogador, int versao)
        {
            // The player is recorded even on mismatch, so ConferirVersoes does not also report
            // them as outdated.
            comVersao.Add(jogador);
            if (versao != VersaoProtocolo && jogador >= 0 && jogador < Jogadores.Length)
                Plugin.Log.LogWarning($"[Dingu] {Jogadores[jogador].playerUsername} está com outro DinguPet (protocolo {versao}, o host tem {VersaoProtocolo})");
        }

        void ConferirVersoes()
        {
            if (Time.time < proximaVersao) return;
            proximaVersao = Time.time + 60f;
            var eu = GameNetworkManager.Instance?.localPlayerController;
            for (int i = 0; i < Jogadores.Length; i++)
            {
                var p = Jogadores[i];
                // Skips empty or uncontrolled slots, the host's own player, and anyone who
                // reported a version.
                if (p == null || !p.isPlayerControlled || p == eu || comVersao.Contains(i)) continue;
                string nome = p.playerUsername;
                if (!avisadosVersao.Add(nome)) continue;
                Plugin.Log.LogWarning($"[Dingu] {nome} parece estar com um DinguPet antigo (sem a voz nova e a dança)");
                HUDManager.Instance?.DisplayTip("Dingu", nome + " seems to have an older DinguPet (no new voice or dance). Everyone should use the same version.", true, false, "LC_Tip1");
            }
        }

        // Dança na frente do guia enquanto ele faz um emote parado, do mesmo lado.
        bool DancaPensar()
        {
            Vector3 posGuia = guia.transform.position;
            // The guide's speed is estimated from horizontal movement per AI step and blended 50%
            // with the previous estimate.
            Vector3 passo = posGuia - posGuiaAnt;
            passo.y = 0f;
            posGuiaAnt = posGuia;
            velGuia = Mathf.Lerp(velGuia, passo.magnitude / AIIntervalTime, 0.5f);

            int gi = Array.IndexOf(Jogadores, guia);
            bool emEmote = emotes.ContainsKey(gi);
            bool mesmoLado = guia.isInsideFactory == !isOutside;
            // Hysteresis: a dance starts only below 0.6 m/s of guide speed but ends only above 1.2
            // m/s, so small emote drift does not stop it.
            bool andando = velGuia > (dancando ? 1.2f : 0.6f);
            if (!Plugin.danceEnabled.Value || !emEmote || !mesmoLado || andando || caido || !Vivo(guia))
            {
                // The logged reason takes the first failing condition in order. The config case is
                // the fallback wording.
                if (dancando)
                    PararDanca(!emEmote ? "o guia parou o emote"
                             : !mesmoLado ? "o guia mudou de lado"
                             : andando ? "o guia saiu andando"
                             : "desligado no config");
                return false;
            }

            if (!dancando) ComecarDanca(gi);
            tempoDancando += AIIntervalTime;
            MudarEstado(Estado.Dancando);

            float minutos = Plugin.tripMinutes.Value;
            // After 45 s of dancing, the per-step trip chance is three times the walking base
            // rate, so the dog falls over mid-dance.
            if (tempoDancando > 45f && minutos > 0f && Random.value < 3f / (minutos * 60f) * AIIntervalTime)
            {
                PararDanca("dançou demais e caiu de costas");
                Cair();
                return true;
            }

            float dist = Vector3.Distance(transform.position, guia.transform.position);
            // In stay mode the dog dances in place, only turning to a guide closer than 10 m.
            if (ficar)
            {
                Parar();
                if (dist < 10f) OlharPara(guia.transform.position);
                return true;
            }

            Vector3 frente = PontoNaFrenteDoGuia();
            bool podeReposicionar = Time.time - ultimoReposicionar > 1.5f;
            // The spot in front is recomputed the first time and then at most every 1.5 s. That
            // happens when the guide has turned more than 45° since the last choice or the ideal
            // spot has drifted more than 1.2 m.
            if (!temAlvoDanca
                || podeReposicionar && Mathf.Abs(Mathf.DeltaAngle(guia.transform.eulerAngles.y, yawGuiaNoAlvo)) > 45f
                || podeReposicionar && Vector3.Distance(alvoDanca, frente) > 1.2f)
            {
                temAlvoDanca = true;
                ultimoReposicionar = Time.time;
                yawGuiaNoAlvo = guia.transform.eulerAngles.y;
                // If no NavMesh lies within 1.5 m of the ideal spot, the dog keeps its own
                // position as the target.
                alvoDanca = NavMesh.SamplePosition(frente, out var nav, 1.5f, NavMesh.AllAreas) ? nav.position : transform.position;
            }

            Vector3 falta = alvoDanca - transform.position;
            falta.y = 0f;
            // Beyond 0.45 m it walks there. If stuck, it adopts its current position as the
            // target, which stops it on the next step.
            if (falta.magnitude > 0.45f)
            {
                Andar(alvoDanca, falta.magnitude, 0.2f);
                if (Preso()) alvoDanca = transform.position;
            }
            else
            {
                Parar();
                OlharPara(guia.transform.position);
            }
            return true;
        }

        Vector3 PontoNaFrenteDoGuia()
        {
            Vector3 frente = guia.transform.forward;
            frente.y = 0f;
            // When the guide looks straight up or down, the forward vector flattens to nearly
            // zero. The direction from the guide to the dog is used instead.
            if (frente.sqrMagnitude < 0.0001f) frente = transform.position - guia.transform.position;
            frente.y = 0f;
            // The configured distance is floored at 1 m, so the dog never stands inside the guide.
            return guia.transform.position + frente.normalized * Mathf.Max(1f, Plugin.danceFrontDistance.Value);
        }

        void ComecarDanca(int gi)
        {
            dancando = true;
            tempoDancando = 0f;
            temAlvoDanca = false;
            emotes.TryGetValue(gi, out var desc);
            Plugin.Log.LogInfo($"[Dingu] dança com {guia.playerUsername} via {desc}");
            if (voz != null) voz.Pedir(VozCategoria.Danca, false);
            // Tells every client which player's dance to follow. PararDanca sends -1 for none.
            DancarClientRpc(gi);
        }

        void PararDanca(string motivo)
        {
            if (!dancando) return;
            dancando = false;
            temAlvoDanca = false;
            Plugin.Log.LogInfo($"[Dingu] parou de dançar ({motivo})");
            DancarClientRpc(-1);
        }

        /// <summary>
        /// Counts a player as alive only if controlled by someone and not dead. Null slots count as
        /// not alive.
        /// </summary>
        static bool Vivo(PlayerControllerB p) => p != null && p.isPlayerControlled && !p.isPlayerDead;

        PlayerControllerB PrimeiroAvistado(bool emVolta = false)
        {
            PlayerControllerB melhor = null;
            float melhorDist = float.MaxValue;
            int mascara = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            foreach (var p in Jogadores)
            {
                // Skips players on the other side of a building door: a player inside the factory
                // while the dog is outdoors, or the reverse.
                if (!Vivo(p) || p.isInsideFactory == isOutside || p.gameplayCamera == null) continue;
                Vector3 cabeca = p.gameplayCamera.transform.position;
                float dist = Vector3.Distance(eye.position, cabeca);
                if (dist > VisaoAlcance) continue;
                // Outside the 4 m near zone, and when not searching all around, a player must lie
                // within 70° of the eye's forward direction.
                if (!emVolta && dist > VisaoPerto && Vector3.Angle(eye.forward, cabeca - eye.position) > VisaoMeioAngulo) continue;
                Vector3 peito = p.transform.position + Vector3.up * 1f;
                // A player is hidden only when both the line to the head and the line to the chest
                // (1 m above the feet) are blocked. Either clear line is enough.
                if (Physics.Linecast(eye.position, cabeca, mascara, QueryTriggerInteraction.Ignore)
                    && Physics.Linecast(eye.position, peito, mascara, QueryTriggerInteraction.Ignore)) continue;
                if (dist < melhorDist)
                {
                    melhorDist = dist;
                    melhor = p;
                }
            }
            return melhor;
        }

        PlayerControllerB MaisProximoNaNave()
        {
            PlayerControllerB melhor = null;
            float melhorDist = float.MaxValue;
            foreach (var p in Jogadores)
            {
                // Only living players inside the ship room are considered. Returns null when none
                // are there.
                if (!Vivo(p) || !p.isInHangarShipRoom) continue;
                float dist = Vector3.Distance(transform.position, p.transform.position);
                if (dist < melhorDist)
                {
                    melhorDist = dist;
                    melhor = p;
                }
            }
            return melhor;
        }

        PlayerControllerB MaisProximoVivo()
        {
            PlayerControllerB melhor = null;
            float melhorDist = float.MaxValue;
            foreach (var p in Jogadores)
            {
                if (!Vivo(p)) continue;
                float dist = Vector3.Distance(transform.position, p.transform.position);
                if (dist < melhorDist)
                {
                    melhorDist = dist;
                    melhor = p;
                }
            }
            return melhor;
        }

        void DefinirGuia(PlayerControllerB p, string motivo, Aviso aviso = Aviso.Seguindo)
        {
            // Re-selecting the current guide changes nothing and sends no notice.
            if (p == guia) return;
            if (dancando) PararDanca("o guia mudou");
            guia = p;
            posGuiaAnt = p.transform.position;
            velGuia = 0f;
            jaTeveGuia = true;
            ficar = false;
            // Records the new guide's current side, so Pensar does not treat it as a door crossing
            // on the next step.
            guiaEstavaDentro = p.isInsideFactory;
            porta = null;
            tempoSemProgresso = 0f;
            Plugin.Log.LogInfo($"[Dingu] guia = {p.playerUsername} (#{Array.IndexOf(Jogadores, p)}, {motivo})");
            EnviarEstado(aviso);
        }

        void OnInteract(PlayerControllerB p)
        {
            int jogador = Array.IndexOf(Jogadores, p);
            // Runs on the interacting player's peer. Players not found in the slot array are
            // ignored.
            if (jogador < 0) return;
            GrabbableObject naMao = p.currentlyHeldObjectServer;
            bool segurando = p.isHoldingObject && naMao != null;

            if (caido)
            {
                LevantarServerRpc(jogador);
                return;
            }
            // Blocked items are refused locally without any RPC. The player drops the item first
            // and the server then takes it over.
            if (segurando && heldItem == null)
            {
                if (Plugin.ItemBloqueado(naMao)) return;
                p.DiscardHeldObject(false, null, default, true);
                DarItemServerRpc(naMao.NetworkObject, jogador);
                return;
            }
            // Only the current guide may order a drop or toggle stay. Anyone else becomes the
            // guide instead.
            if (!segurando && jogador == guiaIndice && heldItem != null)
            {
                LargarServerRpc(jogador);
                return;
            }
            if (!segurando && jogador == guiaIndice)
            {
                FicarServerRpc(jogador, !ficar);
                return;
            }
            GuiarServerRpc(jogador);
        }

        [ServerRpc(RequireOwnership = false)]
        public void GuiarServerRpc(int jogador)
        {
            if (jogador < 0 || jogador >= Jogadores.Length) return;
            var p = Jogadores[jogador];
            if (Vivo(p)) DefinirGuia(p, "[E]");
        }

        [ServerRpc(RequireOwnership = false)]
        public void FicarServerRpc(int jogador, bool ficando)
        {
            // Ignored unless the sender is the current guide and the dog is standing.
            if (guia == null || Array.IndexOf(Jogadores, guia) != jogador || caido) return;
            ficar = ficando;
            Plugin.Log.LogInfo($"[Dingu] {(ficar ? "fica aqui" : "volta a seguir")} ({guia.playerUsername})");
            EnviarEstado(ficar ? Aviso.Ficando : Aviso.Seguindo);
        }

        public void ChamarDoLocal(PlayerControllerB local)
        {
            int jogador = Array.IndexOf(Jogadores, local);
            if (jogador >= 0) ChamarServerRpc(jogador);
        }

        [ServerRpc(RequireOwnership = false)]
        public void ChamarServerRpc(int jogador)
        {
            if (jogador < 0 || jogador >= Jogadores.Length) return;
            var p = Jogadores[jogador];
            if (!Vivo(p)) return;
            // The caller becomes guide without the usual "following" notice, since the "coming"
            // notice is sent at the end.
            if (guia != p) DefinirGuia(p, "chamou", Aviso.Nenhum);
            ficar = false;
            // A fallen dog cannot come: the caller is told to help it up first. Stay mode is still
            // cleared.
            if (caido)
            {
                EnviarEstado(Aviso.CaidoChamado);
                return;
            }
            bool outroLado = p.isInsideFactory == isOutside;
            // Ignoring the cooldown lets a call teleport right after another teleport. The
            // teleport can still fail when no NavMesh is near the caller.
            if (!aBordo && (outroLado || Vector3.Distance(transform.position, p.transform.position) > ChamadoLonge))
                TeleportarAtrasDoGuia("chamado", ignorarEspera: true);
            Plugin.Log.LogInfo($"[Dingu] {p.playerUsername} chamou");
            EnviarEstado(Aviso.Vindo);
        }

        [ServerRpc(RequireOwnership = false)]
        public void VoltarAoAltarServerRpc(int jogador)
        {
            var altar = DinguAltar.Instancia;
            // Presses within 2 s of the last accepted one are dropped, and so is every press when
            // there is no altar.
            if (altar == null || Time.time < proximaVolta) return;
            proximaVolta = Time.time + 2f;
            BotaoClientRpc();

            // Aboard, the dog is already near the altar, so it only takes the presser as guide and
            // enters stay mode.
            if (aBordo)
            {
                if (jogador >= 0 && jogador < Jogadores.Length && Vivo(Jogadores[jogador]))
                    DefinirGuia(Jogadores[jogador], "apertou o botão do altar (a bordo)", Aviso.Nenhum);
                ficar = true;
                EnviarEstado(Aviso.Voltou);
                return;
            }

            if (!altar.PontoDeVolta(out var volta))
            {
                Plugin.Log.LogInfo("[Dingu] botão do altar: sem NavMesh perto do altar, não dá para voltar");
                return;
            }

            // A pending pickup is cancelled so the dog does not grab the item after being sent
            // home.
            if (esperaItem != null)
            {
                StopCoroutine(esperaItem);
                esperaItem = null;
            }
            if (heldItem != null)
                LargarDoServidor("botão do altar: cai onde ele estava", transform.position + Vector3.up * 0.3f);

            caido = false;
            tempoCaido = 0f;
            tempoDesdeLevantou = 0f;
            Parar();
            porta = null;
            // The altar point counts as outdoors. Stay mode is set after DefinirGuia, because
            // DefinirGuia clears it.
            Teletransportar(volta, true, "botão do altar");
            if (jogador >= 0 && jogador < Jogadores.Length && Vivo(Jogadores[jogador]))
                DefinirGuia(Jogadores[jogador], "apertou o botão do altar", Aviso.Nenhum);
            ficar = true;
            EnviarEstado(Aviso.Voltou);
        }

        [ClientRpc]
        public void BotaoClientRpc()
        {
            DinguAltar.Instancia?.Afundar();
        }

        [ServerRpc(RequireOwnership = false)]
        public void DarItemServerRpc(NetworkObjectReference itemRef, int jogador)
        {
            if (!itemRef.TryGet(out var netObj)) return;
            var item = netObj.GetComponent<GrabbableObject>();
            if (item == null) return;

            // The giver becomes guide even when the item is refused or the mouth is full.
            if (jogador >= 0 && jogador < Jogadores.Length && Vivo(Jogadores[jogador]))
                DefinirGuia(Jogadores[jogador], "deu um item", Aviso.Nenhum);

            if (Plugin.ItemBloqueado(item))
            {
                Plugin.Log.LogInfo($"[Dingu] recusou {item.itemProperties?.itemName} (Blocked items)");
                EnviarEstado(Aviso.Recusou);
                return;
            }
            if (heldItem != null || caido)
            { Plugin.Log.LogInfo($"[Dingu] não pegou {item.itemProperties?.itemName} (boca cheia ou de costas)"); return; }

            // A newer handover replaces any pickup still waiting.
            if (esperaItem != null) StopCoroutine(esperaItem);
            esperaItem = StartCoroutine(PegarQuandoSolto(item));
        }

        // Espera o jogador soltar o item de fato antes de pegá-lo.
        IEnumerator PegarQuandoSolto(GrabbableObject item)
        {
            float t = 0f;
            // Waits up to 1.5 s of frames for the giver's client to release the item. After that
            // it checks whether the item is really free.
            while (item != null && (item.isHeld || item.isPocketed) && t < 1.5f)
            { t += Time.deltaTime; yield return null; }
            esperaItem = null;

            // Gives up if the item is gone, still held, held by an enemy, deactivated, or if the
            // dog got another item or died meanwhile.
            if (item == null || item.isHeld || item.isPocketed || item.isHeldByEnemy
                || item.deactivated || heldItem != null || isEnemyDead)
            {
                Plugin.Log.LogInfo($"[Dingu] não deu para pegar o item (segurado={item?.isHeld}, inimigo={item?.isHeldByEnemy})");
                yield break;
            }
            if (voz != null) voz.Pedir(VozCategoria.Pegar, false);
            PegarItemClientRpc(item.NetworkObject);
        }

        [ClientRpc]
        public void PegarItemClientRpc(NetworkObjectReference itemRef)
        {
            if (!itemRef.TryGet(out var netObj)) return;
            var item = netObj.GetComponent<GrabbableObject>();
            // Skips repeats of the same item, which makes replaying this RPC from
            // PedirEstadoServerRpc harmless.
            if (item == null || heldItem == item || ancora == null) return;

            // A different item already in the mouth is dropped in place first.
            if (heldItem != null) LargarLocal(heldItem.transform.position, isInsidePlayerShip, false);

            heldItem = item;
            itemPodiaInimigos = item.grabbableToEnemies;

            ancora.localPosition = Vector3.zero;
            ancora.localRotation = Quaternion.identity;
            ancoraVirada = false;
            // The anchor is reset and the fit delayed by two Update calls, so AjustarAncora
            // measures the new item's renderers.
            ajustarAncora = 2;

            item.parentObject = ancora;
            item.hasHitGround = false;
            item.isHeldByEnemy = true;
            item.grabbableToEnemies = false;
            // Extension ladders skip GrabItemFromEnemy and, in the release paths,
            // DiscardItemFromEnemy. They only get the flag and parent changes.
            if (!(item is ExtensionLadderItem))
                item.GrabItemFromEnemy(this);

            item.isInFactory = !isOutside;
            // Starts from the item's own ship flag, so Update calls SetItemInElevatorNonPlayer
            // only when the dog's ship state differs.
            itemNaNave = item.isInShipRoom;
            pegouEm = Time.time;
            // A fresh pickup never drops itself in the ship. largarNaNave is rearmed only when the
            // dog next enters the ship carrying it.
            largarNaNave = false;

            item.EnablePhysics(true);

            if (creatureAnimator != null) creatureAnimator.SetTrigger(pPegar);
            Tocar(creatureSFX, "mandibula", Plugin.effectsVolume.Value);

            if (IsServer)
                Plugin.Log.LogInfo($"[Dingu] pegou {item.itemProperties?.itemName} (peso {item.itemProperties?.weight:F2}, duas mãos {item.itemProperties?.twoHanded})");
        }

        [ServerRpc(RequireOwnership = false)]
        public void LargarServerRpc(int jogador)
        {
            // Only the current guide can ask for a drop.
            if (heldItem == null || guia == null
                || Array.IndexOf(Jogadores, guia) != jogador) return;
            LargarDoServidor("o guia pediu");
            if (voz != null) voz.Pedir(VozCategoria.Largar, false);
        }

        void LargarDoServidor(string motivo, Vector3? ponto = null, bool naNaveForcado = false)
        {
            if (heldItem == null) return;

            // naNave is forced when the item is carried to an explicit spot such as the altar
            // floor. Otherwise it follows the dog's own ship state.
            bool naNave = naNaveForcado || isInsidePlayerShip;
            Vector3 chao;
            string onde = "";
            // Inside the ship with no explicit point, a safe floor spot is searched. If none is
            // found, the item falls under the dog.
            if (ponto == null && isInsidePlayerShip)
            {
                if (!PontoSeguroNaNave(out chao, out onde))
                {
                    chao = heldItem.GetItemFloorPosition(transform.position + Vector3.up * 0.5f);
                    onde = "embaixo dele, sem lugar melhor";
                }
                var portaNave = StartOfRound.Instance.shipDoorNode;
                float distPorta = portaNave != null
                    ? Vector2.Distance(new Vector2(chao.x, chao.z),
                                       new Vector2(portaNave.position.x, portaNave.position.z))
                    : -1f;
                onde = $" ({onde}, a {distPorta:F1} m da porta; {DescreverNave()})";
            }
            else
            {
                // An explicit point is raised 0.5 m before the floor search. The default spot is
                // 0.9 m ahead of the dog and 0.5 m up.
                Vector3 origem = ponto ?? transform.position + transform.forward * 0.9f + Vector3.up * 0.5f;
                chao = heldItem.GetItemFloorPosition(origem + (ponto.HasValue ? Vector3.up * 0.5f : Vector3.zero));
            }

            Plugin.Log.LogInfo($"[Dingu] larga {heldItem.itemProperties?.itemName} ({motivo}) em {chao} {(naNave ? "na nave" : "")}{onde}");
            // The network reference is taken before LargarLocal clears heldItem. On the host the
            // following ClientRpc then finds no held item and skips a second drop.
            var networkObjHold = heldItem.NetworkObject;
            LargarLocal(chao, naNave, naNaveForcado);
            LargarItemClientRpc(networkObjHold, chao, naNave, naNaveForcado);
        }

        void TalvezLargarNaNave()
        {
            if (!largarNaNave) return;
            if (heldItem == null) { largarNaNave = false; return; }
            // Waits at least 1 s after the pickup, so an item picked up inside the ship is not
            // dropped at once.
            if (!Plugin.dropItemsInShip.Value || !isInsidePlayerShip || caido || aBordo
                || Time.time - pegouEm < 1f) return;

            var sala = StartOfRound.Instance.shipInnerRoomBounds;
            if (sala == null) return;
            // For the first 2 s after entering, the dog must be at least 1 m inside the room
            // horizontally. After 2 s it may drop near the edge too.
            if (!DentroXZ(sala.bounds, transform.position, 1f)
                && Time.time - entrouNaNaveEm < 2f) return; // ainda na borda da sala: espera entrar mais

            if (!PontoSeguroNaNave(out var chao, out var onde))
            {
                // Logs the missing spot only once per ship entry, while still retrying on every AI
                // step.
                if (!avisouSemLugar)
                {
                    avisouSemLugar = true;
                    Plugin.Log.LogInfo($"[Dingu] na nave com {heldItem.itemProperties?.itemName}, mas ainda sem lugar seguro para largar (tenta de novo; {DescreverNave()})");
                }
                return;
            }
            largarNaNave = false;
            LargarDoServidor("entrou na nave");
            if (voz != null) voz.Pedir(VozCategoria.Largar, false);
        }

        // Procura um ponto no chão da nave, sem parede no caminho e longe da porta.
        bool PontoSeguroNaNave(out Vector3 chao, out string onde)
        {
            chao = default;
            onde = null;
            var sor = StartOfRound.Instance;
            if (sor == null || sor.shipInnerRoomBounds == null || heldItem == null) return false;

            var bounds = sor.shipInnerRoomBounds.bounds;
            var estrita = sor.shipStrictInnerRoomBounds != null
                          ? (Bounds?)sor.shipStrictInnerRoomBounds.bounds : null;

            Vector3 pes = transform.position;
            Vector3 boca = pes + Vector3.up * 0.5f;
            Vector3 frente = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            Vector3 meio = (sor.middleOfShipNode != null ? sor.middleOfShipNode.position : bounds.center) - pes;
            meio.y = 0f;
            float distMeio = meio.magnitude;

            // Candidates in order: 0.6 m ahead of the mouth, under the mouth, then up to 1 m
            // toward the ship's middle. The middle option falls back to the mouth when already
            // within 0.2 m of the middle.
            var passes = new (Vector3 pos, string onde)[]
            {
                (boca + frente * 0.6f, "na frente da boca"),
                (boca, "embaixo dele"),
                (distMeio > 0.2f ? boca + meio / distMeio * Mathf.Min(1f, distMeio) : boca, "1 m para o meio da nave"),
            };
            Vector3 altar = default;
            bool temAltar = DinguAltar.Instancia != null && DinguAltar.Instancia.PontoDeVolta(out altar);

            // A first pass also requires the strict inner room bounds, if the game has them. A
            // second pass accepts anywhere in the room. Each pass ends by trying the altar's
            // return point.
            for (int i = 0; i < (estrita.HasValue ? 2 : 1); i++)
            {
                var lugar = i == 0 ? estrita : null;
                foreach (var passe in passes)
                {
                    if (PontoValidoNaNave(boca, passe.pos, pes.y, bounds, lugar, out chao))
                    {
                        onde = passe.onde + (i == 1 ? ", fora da sala estrita" : "");
                        return true;
                    }
                }
                if (temAltar && PontoValidoNaNave(altar + Vector3.up * 0.5f, altar + Vector3.up * 0.5f, altar.y, bounds, lugar, out chao))
                {
                    onde = "na frente do altar" + (i == 1 ? ", fora da sala estrita" : "");
                    return true;
                }
            }
            return false;
        }

        string DescreverNave()
        {
            // Formats a collider's bounds for the log, or "nenhuma" when the collider is missing.
            string B(Collider e) => e == null ? "nenhuma" : $"{e.bounds.min:F1}..{e.bounds.max:F1}";
            var sor = StartOfRound.Instance;
            var portaNave = sor.shipDoorNode;
            return $"Dingu {transform.position:F1}, sala {B(sor.shipInnerRoomBounds)}, estrita {B(sor.shipStrictInnerRoomBounds)}, "
                   + "porta " + (portaNave != null ? portaNave.position.ToString("F1") : "?");
        }

        bool PontoValidoNaNave(Vector3 de, Vector3 alvo, float pisoY, Bounds sala, Bounds? estrita, out Vector3 chao)
        {
            chao = default;
            Vector3 caminho = alvo - de;
            // Paths shorter than 5 cm skip the wall test. Longer ones must be clear for their full
            // length plus 0.3 m.
            if (caminho.sqrMagnitude > 0.0025f
                && Physics.Raycast(de, caminho.normalized, caminho.magnitude + 0.3f, MascaraParede, QueryTriggerInteraction.Ignore))
                return false;
            // The floor must lie within 2 m below the candidate and within 0.4 m of the dog's
            // floor height, so a shelf or lower level is rejected.
            if (!Physics.Raycast(alvo, Vector3.down, out var hit, 2f, MascaraChao, QueryTriggerInteraction.Ignore))
                return false;
            Vector3 ponto = hit.point;
            if (Mathf.Abs(ponto.y - pisoY) > 0.4f) return false;
            // The hit must be 0.5 m inside the room horizontally and within its height. With
            // strict bounds it must also be 0.1 m inside those.
            if (!DentroXZ(sala, ponto, 0.5f) || ponto.y < sala.min.y || ponto.y > sala.max.y) return false;
            if (estrita.HasValue && !DentroXZ(estrita.Value, ponto, 0.1f)) return false;
            var portaNave = StartOfRound.Instance.shipDoorNode;
            if (portaNave != null)
            {
                Vector3 ate = ponto - portaNave.position;
                ate.y = 0f;
                // Spots within 2 m of the ship door, measured horizontally, are rejected.
                if (ate.magnitude < 2f) return false;
            }
            chao = heldItem.GetItemFloorPosition(ponto + Vector3.up * 0.3f);
            return true;
        }

        static bool DentroXZ(Bounds b, Vector3 p, float margem) =>
            p.x > b.min.x + margem && p.x < b.max.x - margem && p.z > b.min.z + margem && p.z < b.max.z - margem;

        [ClientRpc]
        public void LargarItemClientRpc(NetworkObjectReference itemRef, Vector3 chao, bool naNave, bool levarAte)
        {
            // A client applies the drop only if it holds that same item. This also stops the host
            // from dropping twice.
            if (!itemRef.TryGet(out var netObj) || heldItem == null || heldItem.gameObject != netObj.gameObject) return;
            LargarLocal(chao, naNave, levarAte);
        }

        void LargarLocal(Vector3 chao, bool naNave, bool levarAte)
        {
            var item = heldItem;
            // heldItem is cleared before any work, so an exception below still leaves the dog
            // empty-mouthed.
            heldItem = null;
            ajustarAncora = 0;
            if (item == null) return;
            try
            {
                var sor = StartOfRound.Instance;
                item.parentObject = null;
                // Only a forced carry moves the item to 0.3 m above the target. A normal drop
                // falls from wherever the mouth is.
                if (levarAte) item.transform.position = chao + Vector3.up * 0.3f;
                item.transform.SetParent(naNave ? sor.elevatorTransform : sor.propsContainer, true);
                SetItemInElevatorNonPlayer(naNave, naNave, item);
                item.EnablePhysics(true);
                item.isHeldByEnemy = false;
                item.grabbableToEnemies = itemPodiaInimigos;
                item.fallTime = 0f;
                item.hasHitGround = false;
                // Both fall points are stored in the new parent's local space, so they stay right
                // when that parent is the moving ship.
                item.startFallingPosition = item.transform.parent.InverseTransformPoint(item.transform.position);
                item.targetFloorPosition = item.transform.parent.InverseTransformPoint(chao);
                item.floorYRot = -1;
                if (!(item is ExtensionLadderItem)) item.DiscardItemFromEnemy();
                // The hand-over animation and jaw sound play only for a normal drop, not for a
                // forced carry.
                if (creatureAnimator != null && !levarAte) creatureAnimator.SetTrigger(pEntregar);
                if (!levarAte) Tocar(creatureSFX, "mandibula", Plugin.effectsVolume.Value);
            }
            catch (Exception e) { Plugin.Log.LogError($"[Dingu] largar: {e}"); }
        }

        /// <summary>
        /// Used when a player took the item. Ownership and position already belong to that player,
        /// so only the enemy-held flags are undone.
        /// </summary>
        void SoltarPorqueTiraram()
        {
            var item = heldItem;
            heldItem = null;
            ajustarAncora = 0;
            if (item == null) return;
            item.isHeldByEnemy = false;
            item.grabbableToEnemies = itemPodiaInimigos;
            if (!(item is ExtensionLadderItem)) item.DiscardItemFromEnemy();
            if (IsServer)
            {
                Plugin.Log.LogInfo($"[Dingu] alguém pegou {item.itemProperties?.itemName} da boca dele");
                if (voz != null) voz.Pedir(VozCategoria.Largar, false);
            }
        }

        // Centraliza o item na boca pelos renderers e gira itens compridos para o lado.
        void AjustarAncora()
        {
            if (heldItem == null || caido) return;
            bool achou = false;
            Bounds b = default;
            // Ext gives the extent of the bounds along a direction. For the dog's forward axis,
            // that is the item's length pointing ahead.
            float Ext(Vector3 eixo) =>
                Mathf.Abs(eixo.x) * b.size.x + Mathf.Abs(eixo.y) * b.size.y + Mathf.Abs(eixo.z) * b.size.z;

            foreach (var r in heldItem.GetComponentsInChildren<Renderer>())
            {
                // Only enabled mesh and skinned-mesh renderers count toward the item's visual
                // bounds.
                if (!r.enabled || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (!achou) { b = r.bounds; achou = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!achou) return;

            // An item longer than 0.7 m along the forward axis, and longer there than sideways, is
            // turned 90° around the vertical, once per pickup. The fit is then redone two frames
            // later with the new bounds.
            if (!ancoraVirada && Ext(transform.forward) > 0.7f && Ext(transform.forward) > Ext(transform.right))
            {
                ancoraVirada = true;
                ancora.Rotate(0f, 90f, 0f, Space.World);
                ajustarAncora = 2;
                return;
            }

            // Moves the anchor so the bounds' centre meets itemHolder. If that would put the
            // bottom below 3 cm above the feet, it is lifted by the difference. Example: a bottom
            // landing 0.1 m below the feet is raised 0.13 m.
            Vector3 desvio = itemHolder.position - b.center;
            float piso = transform.position.y + 0.03f;
            if (b.min.y + desvio.y < piso) desvio.y += piso - (b.min.y + desvio.y);
            ancora.position += desvio;
        }

        EntranceTeleport PortaMaisProxima(Vector3 pos, bool ladoDentro)
        {
            // The door list is rebuilt when empty or when any cached door was destroyed.
            if (portas == null || portas.Length == 0 || Array.Exists(portas, x => x == null))
                portas = FindObjectsOfType<EntranceTeleport>();
            EntranceTeleport melhor = null;
            float melhorDist = float.MaxValue;
            foreach (var p in portas)
            {
                // Keeps only doors whose isEntranceToBuilding differs from ladoDentro. Returns
                // null when none remain.
                if (p == null || p.entrancePoint == null || p.isEntranceToBuilding == ladoDentro) continue;
                float dist = Vector3.Distance(pos, p.entrancePoint.position);
                if (dist < melhorDist)
                {
                    melhorDist = dist;
                    melhor = p;
                }
            }
            return melhor;
        }

        /// <summary>
        /// Sent as an int through EstadoClientRpc, so the numeric values must match on every peer.
        /// </summary>
        enum Aviso
        {
            Nenhum = 0,
            Seguindo = 1,
            Ficando = 2,
            Vindo = 3,
            Caiu = 4,
            CaidoChamado = 5,
            Recusou = 6,
            Voltou = 7,
        }

        /// <summary>
        /// Used only by MudarEstado for logging and by Pensar's search rotation. Movement decisions
        /// do not read it.
        /// </summary>
        enum Estado
        {
            Procurando = 0,
            Seguindo = 1,
            IndoParaPorta = 2,
            Parado = 3,
            Ficando = 4,
            Caido = 5,
            Dancando = 6,
        }
    }
}
