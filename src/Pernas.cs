using UnityEngine;

namespace DinguPet;

/// <summary>
/// Mantém as pernas do Dingu plantadas num ponto dado, com IK de dois ossos.
/// </summary>
public static class Pernas
{
    /// <summary>
    /// Gira o fêmur e a tíbia pra ponta da perna acabar onde <paramref name="alvo"/> está: primeiro
    /// dobra a articulação até a distância fêmur→pé bater com a do alvo (dentro do que a perna
    /// alcança), e aí vira o fêmur pro rumo do alvo.
    /// </summary>
    public static void Plantar(Transform femur, Transform tibia, Transform pe, Vector3 alvo)
    {
        Vector3 p0 = femur.position, p1 = tibia.position, p2 = pe.position;
        float l1 = (p1 - p0).magnitude, l2 = (p2 - p1).magnitude;
        // A bone of near-zero length can't be solved, so the leg is left as it is instead of
        // dividing by zero below.
        if (l1 < 1e-4f || l2 < 1e-4f)
        {
            return;
        }

        Vector3 antes = p0 - p1, depois = p2 - p1;
        Vector3 normal = Vector3.Cross(antes, depois);
        // A straight leg has no bend axis, so only the femur aim below runs.
        if (normal.sqrMagnitude > 1e-12f)
        {
            // O alcance fica entre o mínimo e o máximo que os dois ossos conseguem cobrir.
            float alcance = Mathf.Clamp((alvo - p0).magnitude, Mathf.Abs(l1 - l2) + 0.001f, l1 + l2 - 0.001f);
            float atual = Vector3.Angle(antes, depois);
            // This is the law of cosines for the knee: with l1 = l2 = 1 and a reach of 1, cos is
            // 0.5, which gives 60°.
            float alvoAng = Mathf.Acos(Mathf.Clamp((l1 * l1 + l2 * l2 - alcance * alcance) / (2f * l1 * l2), -1f, 1f)) * Mathf.Rad2Deg;
            if (Mathf.Abs(alvoAng - atual) > 0.01f)
            {
                tibia.rotation = Quaternion.AngleAxis(alvoAng - atual, normal.normalized) * tibia.rotation;
            }
        }

        Vector3 agora = pe.position - p0;             // o pé pode ter andado se o joelho girou
        Vector3 querer = alvo - p0;
        if (agora.sqrMagnitude > 1e-8f && querer.sqrMagnitude > 1e-8f)
        {
            // Turning the femur carries the whole chain, so the foot ends on the line toward alvo.
            femur.rotation = Quaternion.FromToRotation(agora, querer) * femur.rotation;
        }
    }
}
