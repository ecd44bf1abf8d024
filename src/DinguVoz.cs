using UnityEngine;

namespace DinguPet
{
    /// <summary>
    /// Host picks the line and the take; every client plays it and moves both jaw bones from the
    /// output loudness.
    /// </summary>
    public class DinguVoz : MonoBehaviour
    {
        public AudioSource fonte;

        // ----- grupos: pasta = nome do evento, com vários takes (aleatórios, sem repetir).
        private static readonly string[] Grupo = {
        "voz_acordar","voz_seguir","voz_ficar","voz_vindo","voz_pegar",
        "voz_largar","voz_recusar","voz_tombo","voz_ajudado","voz_sozinho",
        "voz_sino","voz_luto","voz_altar","voz_danca","voz_murmurio","voz_sermao"
    };

        // ----- boca no grito
        private static readonly Vector3 EixoE = new Vector3(0, 0, -1);
        private static readonly Vector3 EixoD = new Vector3(0, 0, 1);
        private const float AberturaMax = 15f;
        /// <summary>
        /// 256 output samples per frame for the RMS; keep the length a power of two for
        /// GetOutputData.
        /// </summary>
        private readonly float[] amostras = new float[256];
        /// <summary>
        /// -1 so the first request is never blocked by an empty busy window.
        /// </summary>
        private int prioOcupado = -1;
        private DinguAI ai;
        private Transform mandE, mandD;
        private Quaternion postaE, postaD, baseE, baseD;
        private float abertura, estalo;
        private float ocupadoAte, fimLocal;
        private int prioLocal = -1;

        /// <summary>
        /// Per category: the last time it spoke and the last take used.
        /// </summary>
        private readonly float[] ultimaVez = new float[Grupo.Length];
        private readonly int[] ultimoIndice = new int[Grupo.Length];

        // ----- sermão: gesto no Animator enquanto a fala toca
        private bool pregando;
        private static readonly int pPregando = Animator.StringToHash("Pregando");
        private static readonly int pSermao = Animator.StringToHash("Sermao");
        public const int Silencio = -1;   // aviso de silêncio: RPC sem som

        public void Estalo()              // soco recebido
        {
            estalo = 1f;
        }

        /// <summary>Chegou ao menos uma fala pelo RPC do host.</summary>
        public bool HostTemVoz { get; private set; }

        /// <summary>
        /// A request cuts into the host's busy window only with a strictly higher number, so Tombo
        /// and Luto cut anything but each other.
        /// </summary>
        public static int Prioridade(VozCategoria c)
        {
            switch (c)
            {
                case VozCategoria.Murmurio: return 0;     // cochicho: só se nada falar
                case VozCategoria.Sermao: return 1;       // pregação longa
                case VozCategoria.Tombo:
                case VozCategoria.Luto: return 3;
                default: return 2;
            }
        }

        // Só uma vez por assunto — senão, parado, fica latindo. Espera por assunto.
        private static float Espera(VozCategoria c)
        {
            if (c == VozCategoria.Sino) return 6f;             // sino não toca tantas vezes
            if (Prioridade(c) > 1) return 1.5f;                // o resto não repete em rajada
            return 0;
        }

        private void Awake()
        {
            ai = GetComponent<DinguAI>();
            // -999 lets the first request of each category pass any wait; -1 means there is no
            // previous take yet.
            for (int i = 0; i < ultimaVez.Length; i++) { ultimaVez[i] = -999; ultimoIndice[i] = -1; }
            mandE = Plugin.AcharFundo(transform, "mandibula.E");
            mandD = Plugin.AcharFundo(transform, "mandibula.D");
        }

        /// <summary>O host decide a fala (take sem repetir seguido) e manda por RPC a todos.</summary>
        public bool Pedir(VozCategoria c, bool avisarSilencio = false)
        {
            if (ai == null || !ai.IsServer) return false;     // voz é em rede: manda no host
            float agora = Time.time;
            int ic = (int)c;
            int prioM = Prioridade(c);
            // Algo já falando e o pedido não vence, ou assunto cedo demais: morre.
            if ((agora < ocupadoAte && prioM <= prioOcupado) || agora - ultimaVez[ic] < Espera(c))
            {
                // A silent RPC still reaches Tocar, which marks HostTemVoz and returns.
                if (avisarSilencio) ai.VozClientRpc(Silencio, 0);     // aviso: sem toca
                return false;
            }
            int n = Plugin.QuantosSons(Grupo[ic]);
            int k = 0;
            if (n > 1)
            {
                // Draw from n-1 slots and step over the last take. With n=4 and last=2 the draw is
                // 0..2, 2 becomes 3, so the result is 0, 1 or 3.
                k = Random.Range(0, n - 1);                           // sem repetir seguido
                if (k >= ultimoIndice[ic] && ultimoIndice[ic] >= 0) k++;
            }
            AudioClip cl = Plugin.Som(Grupo[ic], k);
            ultimaVez[ic] = agora; ultimoIndice[ic] = k;
            // Busy for the clip plus 0.25 s, or 2.5 s when the host has no clip of its own.
            ocupadoAte = agora + (cl != null ? cl.length : 2.5f) + 0.25f;
            prioOcupado = prioM;
            ai.VozClientRpc(ic, k);
            return true;
        }

        /// <summary>Toca a fala escolhida pelo host (chamado pelo RPC em todos os lados).</summary>
        public void Tocar(int categoria, int indice)
        {
            // Set before the checks, so a Silencio RPC (-1) counts too.
            HostTemVoz = true;                   // chegou pelo RPC = o host tem voz carregada
            if (categoria < 0 || categoria >= Grupo.Length || fonte == null) return;
            var cat = (VozCategoria)categoria;
            // Organ style skips the category folders and goes straight to the generic clip.
            AudioClip cl = Plugin.voiceStyle.Value == VoiceStyle.Organ ? null
                : Plugin.Som(Grupo[categoria], indice);      // sotaque (pasta) com takes
            if (cl == null) cl = Plugin.Som("fala", indice);           // fala genérica
            float volume = Plugin.voiceVolume.Value;
            if (cl == null || volume <= 0) return;
            int prioM = Prioridade(cat);
            // Fala local mais importante ainda tocando: não atropela.
            if (fonte.isPlaying && Time.time < fimLocal && prioM < prioLocal) return;
            // Stop first so a new line restarts the source instead of continuing the old clip.
            fonte.Stop(); fonte.clip = cl; fonte.volume = volume; fonte.pitch = 1; fonte.Play();
            // o mesmo som sai no walkie
            WalkieTalkie.TransmitOneShotAudio(fonte, cl, volume);
            // Local end time, read by the priority check above and by Update to end the gesture.
            fimLocal = Time.time + cl.length;
            prioLocal = prioM;
            // Sermão: gesto no Animator
            var an = ai != null ? ai.creatureAnimator : null;
            if (cat == VozCategoria.Sermao && an != null)
            {
                pregando = true;
                an.SetBool(pPregando, true);
                an.SetTrigger(pSermao);
            }
            else if (pregando)
                PararSermao();
        }

        private void PararSermao()
        {
            pregando = false;
            var an = ai != null ? ai.creatureAnimator : null;
            if (an != null) an.SetBool(pPregando, false);
        }

        private void Update()
        {
            // fala acabou: para o gesto
            if (pregando && (Time.time >= fimLocal || fonte == null || !fonte.isPlaying))
                PararSermao();
        }

        private void LateUpdate()
        {
            if (mandE == null && mandD == null) return;
            // Animator desligado: não escreve no osso.
            if (ai != null && ai.creatureAnimator != null && !ai.creatureAnimator.enabled) return;

            float alvo = 0;
            if (fonte != null && fonte.isPlaying && fonte.volume > 0.01f)
            {
                fonte.GetOutputData(amostras, 0);
                float soma = 0; for (int i = 0; i < amostras.Length; i++) soma += amostras[i] * amostras[i];
                // Divided by volume so the volume setting doesn't change how wide the jaw opens;
                // the check above keeps the divisor over 0.01.
                float rms = Mathf.Sqrt(soma / amostras.Length) / fonte.volume;   // amostras saem com o volume já aplicado
                // 1e-6 keeps Log10 off zero, so silence gives -120 dB and clamps to 0. Below, -18
                // dB gives 1 and -29 dB gives 0.5.
                float db = 20f * Mathf.Log10(rms + 1e-6f);
                // -40 dB é silêncio: pico abre, sussurro vale metade.
                alvo = Mathf.Clamp01((db + 40f) / 22f);
            }

            // A punch forces the jaw open, fading from 1 to 0 over 0.15 s.
            if (estalo > 0) { alvo = Mathf.Max(alvo, estalo); estalo = Mathf.Max(0, estalo - Time.deltaTime / 0.15f); }
            // 1-exp: abre rápido, fecha devagar, igual em qualquer taxa de quadros
            abertura = Mathf.Lerp(abertura, alvo, 1f - Mathf.Exp(-(alvo > abertura ? 30f : 12f) * Time.deltaTime));

            // Full open is 15°: 5.25° while holding an item, 9° while preaching, 3.15° with both.
            float ang = abertura * AberturaMax;
            // Leve no segurado. No sermão nem tanto.
            if (ai != null && ai.heldItem != null) ang *= 0.35f;
            if (pregando) ang *= 0.6f;
            Aplicar(mandE, EixoE, ang, ref postaE, ref baseE);
            Aplicar(mandD, EixoD, ang, ref postaD, ref baseD);
        }

        // A base acompanha a animação; a gente só resseta quando outro script empurrou
        private static void Aplicar(Transform osso, Vector3 eixo, float ang, ref Quaternion posta, ref Quaternion pose)
        {
            if (osso == null) return;
            Quaternion atual = osso.localRotation;
            // The bone no longer holds what was written last frame, so the animation or another
            // script moved it and that becomes the new base.
            if (atual != posta) pose = atual;
            // Below 0.05° the base is written as is, so a closed jaw returns exactly to the pose.
            posta = ang > 0.05f ? pose * Quaternion.AngleAxis(ang, eixo) : pose;
            osso.localRotation = posta;
        }
    }
}
