using UnityEngine;

namespace DinguPet;

/// <summary>
/// O emote que um jogador faz agora, como <see cref="Emotes.Ler"/> o leu. default = não dança.
/// </summary>
public struct EmoteInfo
{
    public bool dancando;
    /// <summary>De onde veio: TooManyEmotes, LethalEmotesAPI ou o próprio jogo.</summary>
    public string fonte;
    /// <summary>Nome do emote, quando a fonte diz; senão null.</summary>
    public string nome;
    /// <summary>Pose parada de propósito: a leitura dos gestos não congela.</summary>
    public bool pose;
    /// <summary>O emote deixa o jogador andar.</summary>
    public bool anda;
    /// <summary>O esqueleto humanoide que o mod anima, ou null.</summary>
    public Animator humanoide;
}
