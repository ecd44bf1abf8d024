/*
 * Holds one float per gesture channel of Dingu's body, head and arms, and blends two such sets
 * field by field.
 */
using UnityEngine;

namespace DinguPet;

/// <summary>
/// Os gestos do Dingu: corpo, pronoto, cabeça (sim/não/lado), giro, pulo e braços.
/// </summary>
public struct Gestos
{
    public float corpoY, corpoRolar, pronotoTorcer, pronotoIncl, pronotoLado, cabSim, cabLado, cabNao, giro, pulo;
    public float bracoE, bracoD;
    public float frenteE, frenteD, meioE, meioD;

    /// <summary>Interpolação linear de cada gesto entre a e b</summary>
    public static Gestos Lerp(Gestos a, Gestos b, float t)
    {
        // t is not clamped. Between 0 and 8, t = 0.25 gives 2, while t = 1.5 goes past b and gives
        // 12.
        float L(float x, float y) => x + (y - x) * t;
        return new Gestos
        {
            corpoY = L(a.corpoY, b.corpoY), corpoRolar = L(a.corpoRolar, b.corpoRolar),
            pronotoTorcer = L(a.pronotoTorcer, b.pronotoTorcer), pronotoIncl = L(a.pronotoIncl, b.pronotoIncl),
            pronotoLado = L(a.pronotoLado, b.pronotoLado), cabSim = L(a.cabSim, b.cabSim),
            cabLado = L(a.cabLado, b.cabLado), cabNao = L(a.cabNao, b.cabNao), giro = L(a.giro, b.giro),
            pulo = L(a.pulo, b.pulo),
            bracoE = L(a.bracoE, b.bracoE), bracoD = L(a.bracoD, b.bracoD),
            frenteE = L(a.frenteE, b.frenteE), frenteD = L(a.frenteD, b.frenteD),
            meioE = L(a.meioE, b.meioE), meioD = L(a.meioD, b.meioD)
        };
    }
}
