using UnityEngine;

namespace DinguPet;

/// <summary>
/// Lê o gesto do jogador (@emote Lethal Company) e guarda num Gestos que DinguDanca aplica no membro
/// de mesmo nome do Dingu
/// </summary>
public class LeitorGestos
{
    public bool Congelado { get; private set; } // a pose ficou parada por mais de meio segundo

    /// <summary>Recomeça a leitura do zero: o próximo quadro vira a nova referência</summary>
    public void Zerar()
    {
        iniciado = false;
        giro = 0f;
        Congelado = false;
        paradoDesde = -1f;
        distMaosAnt = 1f;
    }

    private static float Graus(float y, float x)
    {
        return Mathf.Atan2(y, x) * Mathf.Rad2Deg;
    }

    private static Vector3 Desgirar(Vector3 v, float yaw)
    {
        return Quaternion.AngleAxis(-yaw, Vector3.up) * v;
    }

    /// <summary>
    /// Lê o gesto a partir dos ossos do humanoide, no espaço do jogador. Os lados saem espelhados
    /// (o braço direito do jogador move a pata esquerda do Dingu). Devolve false quando a pose
    /// está congelada; <paramref name="palma"/> avisa quando as mãos acabaram de se encontrar.
    /// </summary>
    public bool Ler(Transform raiz, PoseJogador p, bool ehPose, float dt, out Gestos g, out bool palma)
    {
        // Positions are taken in the player root's space, so walking or turning the whole player
        // doesn't read as a gesture.
        Vector3 L(Transform osso) => raiz.InverseTransformPoint(osso.position);

        g = default;
        palma = false;
        Vector3 quadril = L(p.quadril);
        Vector3 peito = L(p.peito);
        Vector3 cabeca = L(p.cabeca);
        Vector3 ombroE = L(p.ombroE);
        Vector3 ombroD = L(p.ombroD);
        Vector3 maoE = L(p.maoE);
        Vector3 maoD = L(p.maoD);
        Vector3 coxaE = L(p.coxaE);
        Vector3 coxaD = L(p.coxaD);
        Vector3 peE = L(p.peE);
        Vector3 peD = L(p.peD);
        Vector3 quadris = coxaD - coxaE;
        Vector3 ombros = ombroD - ombroE;
        // This is the yaw of the hip line: hips lying along +x give 0°.
        float yawQuadril = Graus(-quadris.z, quadris.x);
        float yawOmbros = Graus(-ombros.z, ombros.x);
        if (!iniciado)
        {
            iniciado = true;
            baseY = quadril.y;
            baseX = quadril.x;
            yawAnt = yawQuadril;
            // The first frame is the reference, so rise and sway start at zero and the turn counts
            // from here.
            assinaturaAnt = quadril + maoE + maoD;
        }

        // Uma animação que parou de tocar deixa os ossos imóveis: depois de meio segundo assim, congela.
        Vector3 assinatura = quadril + maoE + maoD;
        // Held poses are still on purpose, so they never freeze.
        if ((assinatura - assinaturaAnt).sqrMagnitude < 1e-8f && !ehPose)
        {
            if (paradoDesde < 0f)
            {
                paradoDesde = Time.time;
            }
            Congelado = Time.time - paradoDesde > 0.5f;
        }
        else
        {
            paradoDesde = -1f;
            Congelado = false;
        }
        assinaturaAnt = assinatura;
        if (Congelado)
        {
            return false;
        }

        // A base do quadril segue devagar, pra sobrar só o balanço e o pulo
        float suave = 1f - Mathf.Exp(-dt / 1.5f);
        baseY += (quadril.y - baseY) * suave;
        baseX += (quadril.x - baseX) * suave;
        float subida = quadril.y - baseY;
        float balanco = quadril.x - baseX;

        // The turn is summed with DeltaAngle, so crossing ±180° doesn't jump and several full
        // turns add up.
        giro += Mathf.DeltaAngle(yawAnt, yawQuadril);
        yawAnt = yawQuadril;
        // Shoulders measured against hips give the upper body's twist.
        float torcao = Mathf.DeltaAngle(yawQuadril, yawOmbros);

        Vector3 tronco = Desgirar(peito - quadril, yawQuadril);
        Vector3 pescoco = Desgirar(cabeca - peito, yawOmbros);
        float troncoFrente = Graus(tronco.z, tronco.y);
        float troncoLado = Graus(tronco.x, tronco.y);
        float cabecaFrente = Graus(pescoco.z, pescoco.y) - troncoFrente;
        float cabecaLado = Graus(pescoco.x, pescoco.y) - troncoLado;

        Vector3 bracoEsq = Desgirar(maoE - ombroE, yawOmbros);
        Vector3 bracoDir = Desgirar(maoD - ombroD, yawOmbros);
        // The raise goes from 0 with the hand 0.35 below the shoulder to 1 with it 0.45 above.
        float ergueE = Mathf.SmoothStep(0f, 1f, (bracoEsq.y + 0.35f) / 0.8f);
        float ergueD = Mathf.SmoothStep(0f, 1f, (bracoDir.y + 0.35f) / 0.8f);
        // It is scaled by the raise, so hanging arms don't push the paws forward.
        float avancoE = Mathf.Clamp(bracoEsq.z / 0.45f, -1f, 1f) * ergueE;
        float avancoD = Mathf.Clamp(bracoDir.z / 0.45f, -1f, 1f) * ergueD;
        // A kick starts when one foot is 0.08 above the other and is full at 0.33.
        float chuteE = Mathf.SmoothStep(0f, 1f, (peE.y - peD.y - 0.08f) / 0.25f);
        float chuteD = Mathf.SmoothStep(0f, 1f, (peD.y - peE.y - 0.08f) / 0.25f);
        // A jump starts 0.1 above the base and is full at 0.35.
        float salto = Mathf.Clamp01((subida - 0.1f) / 0.25f);

        float distMaos = (maoE - maoD).magnitude;
        // A clap fires when the hands drop under 0.2 apart from above, at most once every 0.25 s.
        if (distMaos < 0.2f && distMaosAnt >= 0.2f && Time.time - ultimaPalma > 0.25f)
        {
            palma = true;
            ultimaPalma = Time.time;
        }
        distMaosAnt = distMaos;

        // Tronco muito inclinado (deitado, de cabeça pra baixo) só passa um pouco
        float amortece = Mathf.Abs(troncoFrente) > 70f || Mathf.Abs(troncoLado) > 70f ? 0.3f : 1f;
        // The sides swap, so the player's right arm and leg drive the left paws, and the turn is
        // negated.
        g = new Gestos
        {
            corpoY = Mathf.Clamp(subida * 0.5f, -0.03f, 0.03f) * amortece,
            pulo = salto * 0.08f * amortece,
            corpoRolar = Mathf.Clamp(balanco / 0.12f, -1f, 1f) * 8f * amortece,
            giro = -giro,
            pronotoTorcer = Mathf.Clamp(-torcao * 0.6f, -20f, 20f) * amortece,
            pronotoIncl = Mathf.Clamp(troncoFrente * 0.7f, -18f, 18f) * amortece,
            pronotoLado = Mathf.Clamp(troncoLado * 0.7f, -12f, 12f) * amortece,
            cabSim = Mathf.Clamp(cabecaFrente * 0.8f, -25f, 25f) * amortece,
            cabLado = Mathf.Clamp(cabecaLado * 0.8f, -25f, 25f) * amortece,
            cabNao = Mathf.Clamp(-torcao * 0.4f, -25f, 25f) * amortece,
            bracoE = ergueD * 70f * amortece,
            frenteE = avancoD * 25f * amortece,
            bracoD = ergueE * 70f * amortece,
            frenteD = avancoE * 25f * amortece,
            meioE = chuteD * 25f * amortece,
            meioD = chuteE * 25f * amortece
        };
        return true;
    }

    private bool iniciado;
    private float baseY, baseX, yawAnt;

    private float giro;                             // acerto do humanoide inteiro, graus acumulados
    private float ultimaPalma;                      // hora da última palma
    private float distMaosAnt = 1f;                 // distância entre as mãos no quadro anterior
    private float paradoDesde = -1f;                // primeiro quadro da pose sem movimento nenhum
    private Vector3 assinaturaAnt;
}
