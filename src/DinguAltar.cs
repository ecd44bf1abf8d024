using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace DinguPet
{
    /*
     * Prefab "Altar":
     *
     *   Altar
     *   +-- Visual/DinguDormindo  <- o modelo dormindo (com o AudioSource do ronco)
     *   +-- Botao                 <- chama o Dingu de volta (+som do botão)
     *         +-- Cabeca          <- o contorno de cima; afunda ao apertar
     *   +-- Topo                  <- ponto de referência pro spawn do Dingu acordado
     *
     * O Dingu é spawnado como objeto da REDE, só no servidor. A chamada pelo botão usa o
     * ServerRpc do DinguAI.
     */
    public class DinguAltar : MonoBehaviour
    {
        /// <summary>
        /// Start of the latest altar overwrites this, and OnDestroy clears it only if it still
        /// points at that altar, so destroying an older altar never clears a newer one.
        /// </summary>
        public static DinguAltar Instancia; // a mais recente

        public const string DicaBotao = "Call Dingu back to his altar : [E]";

        private GameObject dormindo; // DinguDormindo (visual + ronco)
        private Transform botao;
        private Transform cabeca;    // o contorno, que afunda ao apertar
        private AudioSource somBotao;
        private InteractTrigger gatilho;
        private Vector3 cabecaRepouso;
        private float aperto;        // seg restantes da afundada
        private AudioSource ronco;
        private Transform topo;
        private AutoParentToShip ap;
        private float timer, proximaTentativa, portasDesde = -1f;
        private bool avisouSemNavMesh;

        // Nave parada: a posição do elevador não muda desde naveParadaDesde.
        private static Vector3 naveAnt;
        private static float naveParadaDesde;
        public static float NaveYNasPortas = 0f; // Y da nave quando as portas foram liberadas
        public static float PortasEm = -1f;      // quando as portas foram liberadas nesta noite; -1 = ainda não
        /// <summary>
        /// True once the elevator has stayed within the motion threshold in LateUpdate for the
        /// given seconds. The fields are static, so every altar's LateUpdate feeds the same
        /// timestamp.
        /// </summary>
        public static bool NaveParada(float segundos) => Time.time - naveParadaDesde >= segundos;

        void Start()
        {
            // o ronco só toca com o Dingu no altar (Update, mais abaixo)
            dormindo = transform.Find("Visual/DinguDormindo")?.gameObject;
            ronco = dormindo != null ? dormindo.GetComponent<AudioSource>() : null;
            topo = transform.Find("Topo");
            ap = GetComponent<AutoParentToShip>();

            botao = transform.Find("Botao");
            if (botao != null)
            {
                cabeca = botao.Find("Cabeca");
                if (cabeca != null) cabecaRepouso = cabeca.localPosition;
                somBotao = botao.GetComponent<AudioSource>();
                gatilho = botao.GetComponent<InteractTrigger>();
                if (gatilho != null) gatilho.onInteract.AddListener(Apertou);
            }
            Instancia = this;
        }

        void OnDestroy() { if (Instancia == this) Instancia = null; }

        private void Apertou(PlayerControllerB p)
        {
            var ai = DinguAI.Current;
            if (ai == null)
            {
                // While asleep the press only sinks the button and shows the tip locally; nothing
                // goes to the server.
                Afundar();
                HUDManager.Instance?.DisplayTip("Dingu", "Dingu is asleep on his altar.", false, false, "LC_Tip1");
                return;
            }
            // The server RPC takes the player's index in allPlayerScripts. A player missing from
            // that array makes the press do nothing at all, not even the sink or the sound.
            int idx = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, p);
            if (idx >= 0) ai.VoltarAoAltarServerRpc(idx);
        }

        /// <summary>Cabeça afunda + sininho (o som do botão é OneShot no próprio botão).</summary>
        public void Afundar()
        {
            aperto = 0.35f;
            var sino = Plugin.Som("sino", -1);
            // The sound is skipped at zero effects volume, but the button still sinks.
            if (somBotao != null && sino != null && Plugin.effectsVolume.Value > 0f)
            {
                somBotao.pitch = 1.25f;
                somBotao.PlayOneShot(sino, Plugin.effectsVolume.Value);
                WalkieTalkie.TransmitOneShotAudio(somBotao, sino, Plugin.effectsVolume.Value);
            }
        }

        /// <summary>Ponto navegável perto do altar, pro lado do botão ou no Topo. FALSE = sem chão navegável por perto.</summary>
        public bool PontoDeVolta(out Vector3 pos)
        {
            pos = default;
            Vector3 dir = botao != null ? botao.position - transform.position : transform.forward;
            dir.y = 0f;
            // If the button sits straight above the altar, the flattened direction is near zero,
            // so forward is used instead.
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : transform.forward;
            // Every radius (1, 2.5, 6) is tried on the button side before Topo is tried at all. So
            // navmesh up to 6 units off the button side wins over navmesh right at Topo.
            var candidatos = new[] { transform.position + dir * 1.2f, topo != null ? topo.position : transform.position };
            foreach (var alvo in candidatos)
            foreach (float raio in new[] { 1f, 2.5f, 6f })
                if (NavMesh.SamplePosition(alvo, out var s, raio, -1))
                { pos = s.position; return true; }
            return false;
        }

        void Update()
        {
            // cabeçadinha: o contorno de cima do botão afunda e volta (só visual, roda em todos os clientes)
            if (cabeca != null)
            {
                aperto = Mathf.Max(0f, aperto - Time.deltaTime);
                // The offset follows a half sine over the 0.35 s: 0 at the press, a peak of 0.014
                // at 0.175 s, and 0 again at the end, so the head returns to its rest position.
                float f = aperto > 0f ? Mathf.Sin(Mathf.Clamp01(aperto / 0.35f) * Mathf.PI) * 0.014f : 0f;
                cabeca.localPosition = cabecaRepouso - Vector3.forward * f;
            }
            // dica do botão: chamar de volta com ele acordado
            if (gatilho != null)
            {
                string dica = DinguAI.Current != null ? DicaBotao : "Dingu is asleep";
                if (gatilho.hoverTip != dica) gatilho.hoverTip = dica;
            }
            // DinguDormindo só aparece com o Dingu no altar
            if (dormindo != null)
            {
                bool onAltar = DinguAI.Current == null;
                if (dormindo.activeSelf != onAltar) dormindo.SetActive(onAltar);
                // ronco: só no altar, com o altar fora do depósito e "snoreOnAltar"
                if (ronco != null && ronco.clip != null)
                {
                    // A null Unlockable counts as out of storage.
                    bool snore = onAltar && Plugin.snoreOnAltar.Value && (Plugin.Unlockable == null || !Plugin.Unlockable.inStorage);
                    ronco.volume = Plugin.effectsVolume.Value * 0.5f;
                    if (snore && !ronco.isPlaying) ronco.Play();
                    else if (!snore && ronco.isPlaying) ronco.Stop();
                }
            }
            var nm = NetworkManager.Singleton;
            // Waking and recalling run only on the server. The spawned network object replicates
            // to the clients.
            if (nm == null || !nm.IsServer) return; // acorda no servidor; replica pra todo mundo
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // Polls every 0.2 s while asleep and every 0.5 s while awake.
            timer = DinguAI.Current == null ? 0.2f : 0.5f;
            var sor = StartOfRound.Instance;
            if (sor == null) return;
            var desbloqueavel = Plugin.Unlockable;
            // Stored means either the unlockable's storage flag or AutoParentToShip.disableObject.
            // Then, or with the ship off the ground, an awake Dingu is recalled to 1 unit right of
            // the altar.
            bool guardada = (desbloqueavel != null && desbloqueavel.inStorage) || (ap != null && ap.disableObject);
            if (!NaveNoChao(sor) || guardada)
            {
                // Reset so the "no NavMesh" message can be logged again on the next landing.
                avisouSemNavMesh = false;
                if (DinguAI.Current != null)
                    DinguAI.Current.Recolher(guardada ? "altar guardado" : "a nave vai decolar", transform.position + transform.right * 1f);
                return;
            }
            if (DinguAI.Current == null && Time.time >= proximaTentativa)
                Acordar(sor, sor.shipHasLanded ? "nave pousada" : $"porta abrindo, {Time.time - portasDesde:F1} s depois de liberar as portas");
        }

        private void LateUpdate()
        {
            var sor = StartOfRound.Instance;
            var et = sor != null ? sor.elevatorTransform : null;
            if (et == null) return;
            Vector3 p = et.position;
            // The threshold is 0.02 units per second scaled by the frame time. At 60 fps it is
            // about 0.00033 per frame. The 1e-3 floor keeps it above zero when deltaTime is 0.
            if ((p - naveAnt).magnitude > 0.02f * Mathf.Max(Time.deltaTime, 1e-3f))
                naveParadaDesde = Time.time; // ela está se mexendo agora
            naveAnt = p;
        }

        private static bool EhCompany(StartOfRound sor) => sor.currentLevel != null
            && (sor.currentLevel.levelID == 3 || sor.currentLevel.sceneName == "CompanyBuilding");

        /// <summary>Ponto de entrada A BORDO, no espaço local da nave: o primeiro lado livre com chão, a partir do lado do botão.</summary>
        private bool PontoABordo(StartOfRound sor, out Vector3 local, out Vector3 dirSaida)
        {
            local = default; dirSaida = transform.forward;
            var nave = sor.elevatorTransform;
            if (nave == null) return false;
            Vector3 lado = botao != null ? botao.position - transform.position : transform.forward;
            lado.y = 0f;
            lado = lado.sqrMagnitude > 1e-4f ? lado.normalized : transform.forward;
            // Order tried: button side, its two perpendiculars, then the opposite side.
            var dirs = new[] { lado, Vector3.Cross(Vector3.up, lado), -Vector3.Cross(Vector3.up, lado), -lado };
            int solidoMask = sor.collidersAndRoomMaskAndDefault;
            var caixa = sor.shipInnerRoomBounds != null ? sor.shipInnerRoomBounds.bounds : new Bounds(transform.position, Vector3.one * 100f);
            Vector3 mundoDe = transform.position;
            foreach (var d in dirs)
            {
                var ponto = mundoDe + d * 1.1f;
                // The point, raised 0.5, must be inside the ship's inner room. Without those
                // bounds, a 100-unit box around the altar stands in.
                if (!caixa.Contains(ponto + Vector3.up * 0.5f))
                    continue;
                // obstáculo entre o altar e esse ponto
                if (Physics.Raycast(mundoDe + Vector3.up * 0.35f, d, 1.5f, solidoMask, QueryTriggerInteraction.Ignore))
                    continue;
                // Floor must lie within 1.5 below a point 0.6 above the candidate, so within 0.9
                // under it.
                if (!Physics.Raycast(ponto + Vector3.up * 0.6f, Vector3.down, out var chao, 1.5f, solidoMask, QueryTriggerInteraction.Ignore))
                    continue;
                // Returned in ship-local space because the ship is still moving when this is used.
                local = nave.InverseTransformPoint(chao.point); dirSaida = d;
                return true;
            }
            // If no side qualifies, the unchecked button-side point is used. So this returns false
            // only when there is no elevator transform.
            local = nave.InverseTransformPoint(mundoDe + lado * 1.1f); dirSaida = lado;
            return true;
        }

        /// <summary>Nave no chão: pousada, ou portas liberadas há Wake delay (nunca na Company).</summary>
        private bool NaveNoChao(StartOfRound sor)
        {
            // In orbit or while leaving, both door timestamps reset, so each night starts counting
            // anew.
            if (sor.inShipPhase || sor.shipIsLeaving)
            {
                portasDesde = -1f;
                PortasEm = -1f;
                return false;
            }
            // Recorded once per night, at the first tick the doors are enabled. The wake log
            // compares the ship's height against this Y.
            if (sor.shipDoorsEnabled && PortasEm < 0f)
            {
                PortasEm = Time.time;
                NaveYNasPortas = sor.elevatorTransform != null ? sor.elevatorTransform.position.y : 0f;
            }
            if (sor.shipHasLanded) return true;
            // A negative wakeDelay disables waking before landing. The Company level never wakes
            // early.
            if (!sor.shipDoorsEnabled || Plugin.wakeDelay.Value < 0f || EhCompany(sor))
            {
                if (!sor.shipDoorsEnabled) portasDesde = -1f;
                return false;
            }
            if (portasDesde < 0f) portasDesde = Time.time;
            // The delay counts from the first server tick with the doors enabled. With wakeDelay 4
            // it wakes on the first poll at 4 s or later.
            return Time.time - portasDesde >= Plugin.wakeDelay.Value;
        }

        private void Acordar(StartOfRound sor, string quando)
        {
            var topoPos = topo != null ? topo.position : transform.position;
            NavMeshHit hit = default;
            bool ok = false;
            // com a nave parada, só vale navmesh na altura do altar
            if (sor.shipHasLanded || NaveParada(0.5f))
                ok = NavMesh.SamplePosition(topoPos, out hit, 2.5f, -1)
                  && Mathf.Abs(hit.position.y - transform.position.y) < 0.8f;
            // Once landed, the search widens to 2.5, 6 and 14 with no height check.
            if (!ok && sor.shipHasLanded)
            {
                foreach (float raio in new[] { 2.5f, 6f, 14f })
                    if (NavMesh.SamplePosition(topoPos, out hit, raio, -1)) { ok = true; break; }
            }
            // a nave ainda desce: acorda A BORDO, fora da Company
            else if (!ok && !sor.shipHasLanded && !EhCompany(sor) && PontoABordo(sor, out var local, out var dir))
            {
                var nave = sor.elevatorTransform;
                var posMundo = nave.TransformPoint(local);
                var proto = Plugin.DinguPrefab.GetComponent<NavMeshAgent>();
                bool antes = proto != null && proto.enabled;
                // The prefab's agent is switched off just for this Instantiate so the clone starts
                // with the agent off. The finally restores the prefab's flag even if Instantiate
                // throws, so the spawn at the altar keeps the prefab's setting.
                if (proto != null) proto.enabled = false; // o clone nasce com o agente desligado
                GameObject go;
                try { go = Object.Instantiate(Plugin.DinguPrefab, posMundo, Quaternion.LookRotation(dir)); }
                finally { if (proto != null) proto.enabled = antes; }
                go.GetComponent<DinguAI>().PrepararBordo(local);
                go.GetComponent<NetworkObject>().Spawn(true);
                // The next wake attempt comes no sooner than 3 s after a spawn.
                proximaTentativa = Time.time + 3f;
                Plugin.Log.LogInfo($"[Dingu] o altar acordou o Dingu A BORDO em {posMundo} (a nave ainda desce, {nave.position.y - NaveYNasPortas:F1} m " +
                    $"desde as portas; {quando})");
                return;
            }
            if (!ok)
            {
                // Landed without navmesh: log once and retry every 5 s. While descending, retry
                // every 0.5 s.
                if (sor.shipHasLanded)
                {
                    if (!avisouSemNavMesh) Plugin.Log.LogInfo("[Dingu] sem NavMesh perto do altar (Company?): continua dormindo");
                    avisouSemNavMesh = true;
                    proximaTentativa = Time.time + 5f;
                }
                else proximaTentativa = Time.time + 0.5f;
                return;
            }
            var go2 = Object.Instantiate(Plugin.DinguPrefab, hit.position, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
            go2.GetComponent<NetworkObject>().Spawn(true);
            proximaTentativa = Time.time + 3f;
            Plugin.Log.LogInfo($"[Dingu] o altar acordou o Dingu em {hit.position} (altar em {topoPos}; {quando})");
        }
    }
}
